/*
 * Checks Logic's pure rules without any windows: alarm parsing and storage, pulling notes onto
 * screens, search, trash limits, backup pruning, loading and repairing data, titles, colour
 * cycling and grid snapping. Every time-based check is measured from one fixed Now, so times that
 * have already passed land on a known day.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DraroBex;
using Xunit;

/* Logic の決まりごと */
public class LogicTests {
    /// <summary>
    /// At 10:00, "11:05" is still to come today, while 9:30 has already passed and moves to
    /// tomorrow.
    /// </summary>
    static readonly DateTime Now = new DateTime(2026, 12, 13, 10, 0, 0);

    [Fact] public void Alarm_reads_clock_times_and_spans_and_refuses_the_rest() {
        Assert.Equal(Now.Date.AddHours(11).AddMinutes(5), Logic.Alarm("11:05", Now));
        Assert.Equal(Now.Date.AddDays(1).AddHours(9).AddMinutes(30), Logic.Alarm("9時30分", Now));   /* 過ぎた時刻は明日 */
        Assert.Equal(Now.Date.AddDays(1).AddHours(11), Logic.Alarm("明日１１時", Now));
        Assert.Equal(Now.AddMinutes(90), Logic.Alarm("1時間半", Now));
        Assert.Equal(Now.AddHours(2), Logic.Alarm("2時間", Now));                                  /* 2:00 ではない */
        Assert.Equal(Now.AddMinutes(150), Logic.Alarm("2.5時間", Now));
        Assert.Equal(Now.AddMinutes(10), Logic.Alarm("あと10分", Now));
        // Refused inputs: an hour of 24, "tomorrow" combined with a span, 721 hours, a zero span,
        // words and the empty string.
        foreach (var bad in new[] { "24:00", "明日90分", "721時間", "0分", "ねこ", "" }) Assert.Null(Logic.Alarm(bad, Now));
    }

    [Fact] public void Alarm_is_stored_and_shown_in_one_layout() {
        var s = Logic.AlarmSave(Now.AddMinutes(5));
        Assert.Equal(Now.AddMinutes(5), Logic.AlarmAt(s));
        // The stored form reads back to the same instant, and AlarmText shows it as month/day
        // hour:minute.
        Assert.Equal("12/13 10:05", Logic.AlarmText(s));
        // An empty stored value gives no time, and text that cannot be read shows as empty.
        Assert.Null(Logic.AlarmAt("")); Assert.Equal("", Logic.AlarmText("あした"));
    }

    [Fact] public void Fit_keeps_a_grabbable_strip_and_pulls_the_rest_to_the_nearest_screen() {
        var screens = new[] { new Rectangle(0, 0, 1000, 800), new Rectangle(1000, 0, 1000, 800) };
        Assert.Equal(new Point(-100, 10), Logic.Fit(new Rectangle(-100, 10, 240, 200), screens));
        Assert.Equal(new Point(0, 100), Logic.Fit(new Rectangle(-6000, 100, 240, 200), screens));
        // The strip is only 10 px on screen, so the note is pulled fully in: 2000 − 240 = 1760 and
        // 800 − 200 = 600.
        Assert.Equal(new Point(1760, 600), Logic.Fit(new Rectangle(1900, 790, 240, 200), screens));   /* 帯が 10 px だけ見えても寄せる */
        // With no screens at all, the position is returned unchanged.
        Assert.Equal(new Point(5, 5), Logic.Fit(new Rectangle(5, 5, 10, 10), new Rectangle[0]));
    }

    [Fact] public void Search_folds_width_and_case_and_gives_the_matching_line() {
        var a = new Note { text = "買い物\n  ＡＢＣ商事に電話 " }; var b = new Note { text = "たまご" };
        var hits = Logic.Search(new[] { a, b }, "abc");
        Assert.Same(a, hits.Single().Item1); Assert.Equal("ＡＢＣ商事に電話", hits[0].Item2);
        // A query of only spaces matches nothing, even though every note has text.
        Assert.Empty(Logic.Search(new[] { a, b }, "  "));
    }

    [Fact] public void Trash_drops_blank_notes_puts_new_ones_first_and_keeps_30() {
        var d = new Data();
        for (int i = 0; i < 31; i++) { var n = new Note { text = "n" + i }; d.notes.Add(n); Logic.Trash(d, n); }
        var blank = new Note { text = " \n" }; d.notes.Add(blank); Logic.Trash(d, blank);
        // Thirty-one filled notes leave the newest 30 with n30 first, so n0 is the one dropped;
        // the blank note never enters the trash.
        Assert.Empty(d.notes); Assert.Equal(30, d.trash.Count); Assert.Equal("n30", d.trash[0].text); Assert.Equal("n1", d.trash[29].text);
        Assert.Null(Logic.Restore(d, "none"));
    }

    [Fact] public void OldBackups_keeps_the_newest_and_ignores_other_files() {
        var names = Enumerable.Range(1, 9).Select(i => Logic.BackupName(Now.AddDays(-i))).Concat(new[] { "notes.json", "notes_backup_x.json" });
        // With nine dated backups and 7 to keep, only the two oldest are returned, newest first;
        // names that are not backups, or whose date cannot be read, are ignored.
        Assert.Equal(new[] { Logic.BackupName(Now.AddDays(-8)), Logic.BackupName(Now.AddDays(-9)) }, Logic.OldBackups(names, 7));
    }

    [Fact] public void Load_repairs_notes_and_refuses_bad_data() {
        var d = Logic.Load("{\"notes\":[{\"id\":\"\",\"text\":null,\"FontSize\":99,\"w\":50,\"h\":10}]}");
        var n = d.notes[0];
        // Repair gives an empty id a fresh 32-character id, null text an empty string, size 99 the
        // default 11, a size too small to use 240, and a missing trash an empty list.
        Assert.Equal(32, n.id.Length); Assert.Equal("", n.text); Assert.Equal(11, n.FontSize); Assert.Equal(240, n.Width); Assert.Equal(240, n.Height); Assert.Empty(d.trash);
        Assert.Null(Logic.Load("{\"notes\":null}")); Assert.Null(Logic.Load("{broken")); Assert.Null(Logic.Load(null));
    }

    [Fact] public void Note_place_and_size_load_from_x_y_w_h_and_save_back() {
        var d = Logic.Load("{\"notes\":[{\"id\":\"a\",\"text\":\"t\",\"x\":-6000,\"y\":100,\"w\":240,\"h\":200}],\"trash\":[]}");
        var n = d.notes[0];
        // Loading does not pull the note back on screen; x, y, w and h map straight to Left, Top,
        // Width and Height.
        Assert.Equal(new[] { -6000, 100, 240, 200 }, new[] { n.Left, n.Top, n.Width, n.Height });
        var back = Logic.Load(Logic.Save(d)).notes[0];
        Assert.Equal(new[] { -6000, 100, 240, 200 }, new[] { back.Left, back.Top, back.Width, back.Height });
    }

    [Fact] public void Title_is_the_first_line_with_text_cut_at_30() {
        Assert.Equal("買い物", Logic.Title(new Note { text = "\n  買い物 \nたまご" }));
        // 31 characters are cut to 30 with "…" added.
        Assert.Equal(new string('あ', 30) + "…", Logic.Title(new Note { text = new string('あ', 31) }));
        Assert.Equal("（空の付箋）", Logic.Title(new Note { text = " " }));
    }

    [Fact] public void NextColor_steps_and_wraps() {
        // Upper-case input still matches the lower-case table entry.
        Assert.Equal(Logic.COLORS[1], Logic.NextColor(Logic.COLORS[0].ToUpperInvariant()));
        Assert.Equal(Logic.COLORS[0], Logic.NextColor(Logic.COLORS.Last()));
        Assert.Equal(Logic.COLORS[0], Logic.NextColor(null));
    }

    [Fact] public void Snap_rounds_to_the_grid_and_size_keeps_one_step() {
        // 38 is past half of 75 and rounds up, and −38 rounds down to −75; a grid of 0 leaves the
        // value unchanged.
        Assert.Equal(75, Logic.Snap(38, 75)); Assert.Equal(-75, Logic.Snap(-38, 75)); Assert.Equal(37, Logic.Snap(37, 0));
        // Sizes never snap below one step: 0 becomes 10, and 120 ÷ 75 = 1.6 rounds to 2 steps,
        // giving 150.
        Assert.Equal(10, Logic.SnapSize(0, 10)); Assert.Equal(150, Logic.SnapSize(120, 75)); Assert.Equal(33, Logic.SnapSize(33, 0));
    }
}
