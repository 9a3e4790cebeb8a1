/*
 * Drives a real App in TestMode against a fresh temporary folder, reaching protected mouse
 * handlers and the private Menu method through reflection, so the tests go through the same paths
 * as user clicks. Start points App's static DataDir and DataFile at the folder before building the
 * App, which is why the assembly attribute turns off parallel runs. Modal dialogs are answered
 * from Application.Idle by Answer, and Pump runs the message loop so the delayed save and the
 * alarm timer can fire. A few tests start the built assembly under mono as a separate process and
 * inspect its files, output or exit code. Dispose stops the App's timers and disposes its windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DraroBex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/* App と付箋の窓の仕事。プログラムと同じつなぎ方で、TestMode の App を一時フォルダで動かす */
public class AppTests : IDisposable {
    /// <summary>
    /// Wide enough to find protected handlers such as OnMouseDown, private members such as Menu,
    /// and static fields in Mono's own types.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Note a has text, a colour and an on-screen place; note b is blank and lies 6000 px to the
    /// left of any screen; the trash holds one note whose text is "捨てた".
    /// </summary>
    const string Two = "{\"notes\":[{\"id\":\"a\",\"text\":\"買い物\\nＡＢＣ商事\",\"x\":150,\"y\":75,\"w\":240,\"h\":200,\"color\":\"#c5e1a5\"},{\"id\":\"b\",\"text\":\"\",\"x\":-6000,\"y\":100,\"w\":240,\"h\":200}],\"trash\":[{\"id\":\"t\",\"text\":\"捨てた\"}]}";
    /// <summary>
    /// A new folder for each test, since xUnit creates a new instance of the class for every test.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "fusen_test_" + Guid.NewGuid().ToString("N"));
    readonly List<string> dialogs = new List<string>();
    string answer;
    App app;

    App Start(string json) {
        Directory.CreateDirectory(dir); App.DataDir = dir; App.DataFile = Path.Combine(dir, "notes.json"); App.TestMode = true;
        if (json != null) File.WriteAllText(App.DataFile, json);
        // CreateControl and Show make the App's window handle exist so its timers and menu work
        // without Application.Run.
        app = new App(new EventWaitHandle(false, EventResetMode.AutoReset)); app.CreateControl(); app.Show(); return app;
    }
    public void Dispose() {
        Application.Idle -= Answer; if (app == null) return;
        foreach (var t in typeof(App).GetFields(Any).Select(x => x.GetValue(app)).OfType<System.Windows.Forms.Timer>()) t.Stop();   /* 次のテストのファイルへ書かない */
        // The list is copied before disposing because the forms are disposed while it is being
        // walked.
        foreach (var f in app.Forms.ToList()) f.Dispose(); app.Dispose();
    }
    /// <summary>
    /// Keeps handling messages for ms milliseconds so WinForms timers fire, sleeping 10 ms between
    /// rounds instead of spinning.
    /// </summary>
    static void Pump(int ms) { var sw = Stopwatch.StartNew(); while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); } }
    /// <summary>
    /// Reads what is on disk, not the in-memory model, so a test proves that the save really
    /// happened.
    /// </summary>
    Data Saved() { return Logic.Load(File.ReadAllText(App.DataFile)); }
    /* 付箋の上のマウス。x, y は窓の中の位置 */
    static void Mouse(Control c, string ev, int x, int y, int delta = 0) { typeof(Control).GetMethod("On" + ev, Any).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, delta) }); }
    /// <summary>
    /// Btn(i) spans Width − 30(i+1) for 28 px, so its centre is Width − 30i − 16; on a 240 px note
    /// button 1 gives x = 194, inside 180–208. Press and release at the same spot keep mode 0, so
    /// OnMouseUp runs the button.
    /// </summary>
    static void Click(NoteForm f, int button) { int x = f.Width - 30 * button - 16; Mouse(f, "MouseDown", x, 16); Mouse(f, "MouseUp", x, 16); }
    /// <summary>
    /// Finds the first menu item whose text matches; later items with the same text are never
    /// returned.
    /// </summary>
    ToolStripItem Item(string text) { return ((ContextMenuStrip)typeof(App).GetMethod("Menu", Any).Invoke(app, null)).Items.Cast<ToolStripItem>().First(i => i.Text == text); }
    /* 開いた対話の窓に answer を書いて OK で閉じる */
    void Answer(object s, EventArgs e) {
        // Only modal dialogs still without a result are taken, so one that is already closing is
        // not counted again. With an unreadable time, both the alarm dialog and the message after
        // it pass through here.
        foreach (var d in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.DialogResult == DialogResult.None).ToList()) {
            dialogs.Add(d.Text); foreach (var t in d.Controls.OfType<TextBox>()) t.Text = answer;
            d.DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// Note a must keep its saved bounds exactly, while note b only has to meet some screen's
    /// working area.
    /// </summary>
    [Fact] public void Start_opens_saved_notes_in_place_and_pulls_off_screen_ones_back() {
        Start(Two);
        Assert.Equal(new Rectangle(150, 75, 240, 200), app.Forms[0].Bounds);
        Assert.Contains(Screen.AllScreens, s => s.WorkingArea.IntersectsWith(app.Forms[1].Bounds));
        Assert.Equal("買い物\nＡＢＣ商事", app.Forms[0].Controls.OfType<TextBox>().Single().Lines.Aggregate((a, b) => a + "\n" + b));
    }

    [Fact] public void A_first_start_opens_one_new_note_top_right_and_saves_it() {
        // Pointing XDG_CONFIG_HOME at the test folder makes the program keep its data under
        // fusen/notes.json there; the loop waits up to 10 s for that file before the process is
        // killed.
        var p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(App).Assembly.Location + "\"") { UseShellExecute = false, EnvironmentVariables = { { "XDG_CONFIG_HOME", dir } } });
        var file = Path.Combine(dir, "fusen", "notes.json");
        try { for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100); } finally { p.Kill(); }
        var n = Logic.Load(File.ReadAllText(file)).notes.Single();
        // The single new note must sit within 400 px of the primary working area's right edge
        // without running past it.
        Assert.InRange(n.Left, Screen.PrimaryScreen.WorkingArea.Right - 400, Screen.PrimaryScreen.WorkingArea.Right - n.Width);
    }

    [Fact] public void A_broken_file_is_renamed_aside_and_the_program_starts_empty() {
        Start("{broken");
        Assert.Empty(app.Forms); Assert.False(File.Exists(App.DataFile));
        Assert.Equal("{broken", File.ReadAllText(Directory.GetFiles(dir, "notes_broken_*.json").Single()));
    }

    [Fact] public void Typing_follows_at_once_and_saves_after_800ms_with_7_daily_backups() {
        Start(Two);
        // Seven backups for the previous seven days, so today's backup makes eight and the oldest
        // one must go.
        for (int i = 1; i <= 7; i++) File.WriteAllText(Path.Combine(dir, Logic.BackupName(DateTime.Now.AddDays(-i))), "{}");
        app.Forms[0].Controls.OfType<TextBox>().Single().AppendText("\r\nパン");
        Assert.Equal("買い物\nＡＢＣ商事\nパン", app.Forms[0].NoteData.text);
        // After 300 ms the file still lacks the edit, and after a further 900 ms it has it;
        // together they bracket the 800 ms delay.
        Pump(300); Assert.DoesNotContain("パン", File.ReadAllText(App.DataFile));
        Pump(900); Assert.Equal("買い物\nＡＢＣ商事\nパン", Saved().notes[0].text);
        var backups = Directory.GetFiles(dir, "notes_backup_*.json").Select(Path.GetFileName).ToList();
        Assert.Equal(7, backups.Count); Assert.Contains(Logic.BackupName(DateTime.Now), backups); Assert.DoesNotContain(Logic.BackupName(DateTime.Now.AddDays(-7)), backups);
        // A directory at the .tmp path takes the place of a file, so the next save cannot write
        // there and should open an error window.
        Directory.CreateDirectory(App.DataFile + ".tmp"); app.Forms[0].Controls.OfType<TextBox>().Single().AppendText("!");   /* 書けない時は伝える */
        Pump(1000); Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text.StartsWith("付箋を保存できませんでした"));
    }

    [Fact] public void New_note_snaps_to_the_grid_three_cells_wide_in_the_last_colour() {
        // Reversing puts note a last, so the expected colour is a's, the last note's colour.
        Start(Two); app.Model.notes.Reverse();
        Item("新しい付箋").PerformClick();
        var n = app.Forms.Last().NoteData; var g = app.Grid;
        Assert.Equal(3, app.Forms.Count); Assert.Equal("#c5e1a5", n.color);
        Assert.Equal(new[] { 0, 0, g.Width * 3, g.Height * 3 }, new[] { n.Left % g.Width, n.Top % g.Height, n.Width, n.Height });
    }

    [Fact] public void Dragging_the_strip_and_the_corner_moves_resizes_snaps_and_saves() {
        var f = Start(Two).Forms[0]; var g = app.Grid;
        Mouse(f, "MouseDown", 60, 10); Mouse(f, "MouseMove", 100, 50);
        // The strip drag goes from (60, 10) to (100, 50), +40 on both axes: 150 + 40 = 190 and 75
        // + 40 = 115, before the release snaps it.
        Assert.Equal(new Point(190, 115), f.Location);
        Mouse(f, "MouseUp", 100, 50);
        Assert.Equal(new Point(Logic.Snap(190, g.Width), Logic.Snap(115, g.Height)), f.Location);
        int w = f.Width, h = f.Height;
        // The corner drag adds 40 to the width and 10 to the height, then the release snaps both.
        Mouse(f, "MouseDown", w - 5, h - 5); Mouse(f, "MouseMove", w + 35, h + 5); Mouse(f, "MouseUp", w + 35, h + 5);
        Assert.Equal(new Size(Logic.SnapSize(w + 40, g.Width), Logic.SnapSize(h + 10, g.Height)), f.Size);
        Pump(1000); var n = Saved().notes[0];
        Assert.Equal(f.Bounds, new Rectangle(n.Left, n.Top, n.Width, n.Height));
    }

    [Fact] public void The_colour_control_steps_the_colour_and_saves() {
        var f = Start(Two).Forms[0];
        Click(f, 1);
        // The background must follow the new colour, which shows that Redraw ran.
        Assert.Equal(Logic.NextColor("#c5e1a5"), f.NoteData.color); Assert.Equal(ColorTranslator.FromHtml(f.NoteData.color), f.BackColor);
        Pump(1000); Assert.Equal(f.NoteData.color, Saved().notes[0].color);
    }

    [Fact] public void The_pin_control_toggles_keep_on_top_and_saves() {
        var f = Start(Two).Forms[0];
        Click(f, 2);
        Assert.True(f.TopMost); Assert.True(f.NoteData.topmost);
        Pump(1000); Assert.True(Saved().notes[0].topmost);
    }

    [Fact] public void Ctrl_and_the_wheel_size_the_text_within_7_to_40() {
        var box = Start(Two).Forms[0].Controls.OfType<TextBox>().Single();
        // Note a has no font size in the JSON, so it loads with 11, and a wheel notch without Ctrl
        // leaves it there.
        Mouse(box, "MouseWheel", 5, 5, 120); Assert.Equal(11, app.Forms[0].NoteData.FontSize);   /* Ctrl なしは変えない */
        // Mono's X11 keyboard state is changed through reflection so that ModifierKeys reports
        // Control while the wheel events run.
        var keys = (byte[])Type.GetType("System.Windows.Forms.X11Keyboard, System.Windows.Forms").GetField("key_state_table", Any)
            .GetValue(Type.GetType("System.Windows.Forms.XplatUIX11, System.Windows.Forms").GetField("Keyboard", Any).GetValue(null));
        keys[17] = 0x80;   /* Ctrl を押したまま */
        // The key is released in finally so later tests do not see Control held; 40 notches from
        // 11 would reach 51, but the clamp stops at 40.
        try { for (int i = 0; i < 40; i++) Mouse(box, "MouseWheel", 5, 5, 120); } finally { keys[17] = 0; }
        Assert.Equal(40, app.Forms[0].NoteData.FontSize); Assert.Equal(40, box.Font.Size);
        Pump(1000); Assert.Equal(40, Saved().notes[0].FontSize);
    }

    [Fact] public void The_bell_sets_refuses_and_clears_an_alarm_that_rings_once() {
        var f = Start(Two).Forms[0]; Application.Idle += Answer;
        answer = "ねこ"; Click(f, 3);
        Assert.Equal(2, dialogs.Count); Assert.Equal("", f.NoteData.alarm);   /* 読めない時刻は伝えて何も変えない */
        answer = "明日9:30"; Click(f, 3);
        Assert.Equal(Logic.AlarmSave(DateTime.Today.AddDays(1).AddHours(9.5)), f.NoteData.alarm);
        answer = ""; Click(f, 3); Assert.Equal("", f.NoteData.alarm);
        // An alarm one minute in the past, once armed, should ring within the 1.5 s pump, clear
        // itself and be saved empty.
        f.NoteData.alarm = Logic.AlarmSave(DateTime.Now.AddMinutes(-1)); app.ArmAlarm();
        Pump(1500);
        Assert.Equal("", f.NoteData.alarm); Assert.Equal("", Saved().notes[0].alarm);
    }

    [Fact] public void The_cross_trashes_a_note_with_text_and_drops_a_blank_one() {
        Start(Two);
        // Blank note b is dropped and note a is trashed; since new trash goes first, a comes
        // before the older t.
        Click(app.Forms[1], 0); Click(app.Forms[0], 0);
        Assert.Empty(app.Forms); Assert.Empty(app.Model.notes);
        Assert.Equal(new[] { "a", "t" }, app.Model.trash.Select(n => n.id));
    }

    [Fact] public void Restore_from_the_trash_opens_the_note_and_saves() {
        Start(Two);
        ((ToolStripMenuItem)Item("ごみ箱から戻す")).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "捨てた").PerformClick();
        Assert.Equal("t", app.Forms.Last().NoteData.id); Assert.Empty(app.Model.trash);
        Pump(1000); Assert.Empty(Saved().trash);
    }

    [Fact] public void Find_lists_matching_notes_and_brings_the_chosen_one_forward() {
        Start(Two); app.Forms[0].Hide();
        Item("さがす…").PerformClick();
        var find = Application.OpenForms.Cast<Form>().Single(f => f.Text == "付箋をさがす");
        find.Controls.OfType<TextBox>().Single().Text = "abc";
        var list = find.Controls.OfType<ListBox>().Single();
        // A half-width lower-case query finds the full-width "ＡＢＣ" line; the entry is the note's
        // title, a full-width space, "…" and the matching line.
        Assert.Equal("買い物　…ＡＢＣ商事", list.Items.Cast<object>().Single().ToString());
        list.SelectedIndex = 0; typeof(Control).GetMethod("OnDoubleClick", Any).Invoke(list, new object[] { EventArgs.Empty });
        Assert.True(app.Forms[0].Visible);
        find.Dispose();
    }

    [Fact] public void Hide_all_show_all_and_bring_all_forward() {
        Start(Two);
        Item("全部を隠す").PerformClick(); Assert.All(app.Forms, f => Assert.False(f.Visible));
        Item("全部を出す").PerformClick(); Assert.All(app.Forms, f => Assert.True(f.Visible));
        app.Forms[1].Hide(); Item("全部を手前に出す").PerformClick(); Assert.True(app.Forms[1].Visible);
        foreach (var f in app.Forms.ToList()) app.Trash(f);
        Item("全部を手前に出す").PerformClick(); Assert.Single(app.Forms);   /* 1枚もなければ新しい付箋 */
    }

    [Fact] public void The_backup_folder_is_opened_with_explorer() {
        Start(Two);
        var bin = Path.Combine(dir, "bin"); Directory.CreateDirectory(bin); var got = Path.Combine(dir, "opened");
        // A shell script named explorer.exe, put first on PATH, records its first argument, so the
        // test sees which folder the program asked to open.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" > " + got + "\n");
        Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH"); Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        // PATH is restored in finally so a failed click cannot leave the fake explorer in place;
        // the loop waits up to 5 s.
        try { Item("控えのフォルダを開く").PerformClick(); for (int i = 0; i < 50 && !File.Exists(got); i++) Thread.Sleep(100); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.Equal(dir, File.ReadAllText(got).Trim());
    }

    [Fact] public void Quit_saves_and_closes_the_notes() {
        // The text is set on the Note directly, so no TextChanged runs and only the quit path can
        // save it.
        Start(Two); app.Forms[0].NoteData.text = "終わる前";
        Item("終わる").PerformClick();
        Assert.Equal("終わる前", Saved().notes[0].text); Assert.All(app.Forms, f => Assert.True(f.IsDisposed));
    }

    static string Run(string args, out int code) {
        var p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(App).Assembly.Location + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // child process.
        var output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); code = p.ExitCode; return output;
    }

    [Fact] public void Selftest_passes_every_check() {
        int code; var output = Run("--selftest \"" + dir + "\"", out code);
        // Exit code 0 and the final "OK selftest" line must both appear, along with the check for
        // off-screen notes.
        Assert.Contains("OK 画面の外の付箋は画面の中へ戻した", output); Assert.Contains("OK selftest", output); Assert.Equal(0, code);
    }

    [Fact] public void Sample_draws_both_notes_whole_with_the_bell() {
        int code; var png = Path.Combine(dir, "sample.png"); Run("--sample \"" + dir + "\" \"" + png + "\"", out code);
        using (var pic = new Bitmap(png)) {
            Assert.Equal(new Size(520, 220), pic.Size);
            // A pixel near the bottom edge must have the backdrop colour, as the existing note
            // says.
            Assert.Equal(Color.FromArgb(40, 60, 90).ToArgb(), pic.GetPixel(20, 215).ToArgb());   /* 付箋の下が切れていない */
            Assert.Equal(ColorTranslator.FromHtml("#b3e5fc").ToArgb(), pic.GetPixel(300, 200).ToArgb());
            // The orange fill is searched across x 270–509 and y 10–41, the strip of the
            // right-hand note, which must have an alarm set for its bell to be filled.
            Assert.Contains(Enumerable.Range(270, 240).SelectMany(x => Enumerable.Range(10, 32).Select(y => pic.GetPixel(x, y))), c => c.ToArgb() == Color.DarkOrange.ToArgb());
        }
    }
}
