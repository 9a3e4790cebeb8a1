/*
 * Static helpers for a notes program. They load and save note data as JSON, repairing bad fields
 * on load, and snap positions and sizes to a grid. They also move notes that are off every screen
 * back onto a display and cycle note colours. They turn Japanese alarm phrases into times stored
 * as "yyyy-MM-dd HH:mm" text, which AlarmText and AlarmAt read back. The rest search note text,
 * move notes to and from a capped trash, and prune dated backup files. The Data and Note objects
 * passed in are changed in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Globalization;

namespace DraroBex {
    public static class Logic {
        public static readonly string[] COLORS = { "#fff59d", "#ffcc80", "#f8bbd0", "#c5e1a5", "#b3e5fc", "#e1bee7", "#eeeeee" };
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large note sets are not rejected by the
        /// serializer's default length limit.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // v / g を四捨五入して g 倍。g <= 0 ならそのまま
        public static int Snap(int v, int g) { return g <= 0 ? v : (int)Math.Round(v / (double)g, MidpointRounding.AwayFromZero) * g; }
        /// <summary>
        /// Unlike Snap, the result never rounds down to zero: with g=20 and v=5, Round(0.25) gives
        /// 0, which is clamped to 1, so the result is 20.
        /// </summary>
        public static int SnapSize(int v, int g) { return g <= 0 ? v : Math.Max(1, (int)Math.Round(v / (double)g, MidpointRounding.AwayFromZero)) * g; }
        // 不正データはnull
        public static Data Load(string json) {
            try {
                // Any parse error falls into the catch below and is reported as null, like missing
                // notes.
                var d = Json.Deserialize<Data>(json ?? "");
                if (d == null || d.notes == null) return null;
                if (d.trash == null) d.trash = new List<Note>();
                // Live and trashed notes are both repaired, so a restored note is valid too.
                foreach (var n in d.notes.Concat(d.trash)) {
                    if (string.IsNullOrEmpty(n.id)) n.id = Guid.NewGuid().ToString("N");
                    if (n.text == null) n.text = "";
                    if (n.alarm == null) n.alarm = "";
                    // A font size outside 7..40 resets to 11; a width under 120 or a height under
                    // 80 resets to 240.
                    if (n.FontSize < 7 || n.FontSize > 40) n.FontSize = 11;
                    if (n.Width < 120) n.Width = 240;
                    if (n.Height < 80) n.Height = 240;
                }
                return d;
            } catch (Exception) { return null; }
        }
        public static string Save(Data d) { return Json.Serialize(d); }
        // ヘッダーが付箋の見えているスクリーンを1つでも持っているなら動かさない。
        // 1つも無い（全画面外）なら同じ座標のまま最寄りスクリーン内に寄せる。
        public static Point Fit(Rectangle note, Rectangle[] screens) {
            if (screens.Length == 0) return note.Location;
            foreach (var s in screens) {
                // Only a 32-pixel strip at the note's top is tested, and the note stays put if at
                // least 60×20 of that strip lies on any one screen.
                var h = Rectangle.Intersect(s, new Rectangle(note.X, note.Y, note.Width, 32));
                if (h.Width >= 60 && h.Height >= 20) return note.Location;
            }
            // This picks the screen nearest the note's centre; Dist returns a squared distance,
            // which orders screens the same way.
            var c = screens.OrderBy(s => Dist(s, note)).First();
            // Min runs before Max, so a note wider or taller than the screen is pinned to its left
            // or top edge. For example, with a screen spanning 0..1920 and a note at X=2500 with
            // width 240, the X becomes Min(2500,1680)=1680.
            return new Point(Math.Max(c.Left, Math.Min(note.X, c.Right - note.Width)),
                             Math.Max(c.Top, Math.Min(note.Y, c.Bottom - note.Height)));
        }
        // スクリーンの矩形と付箋の矩形の距離（重なりは0）
        private static double Dist(Rectangle s, Rectangle n) {
            double cx = n.X + n.Width / 2.0, cy = n.Y + n.Height / 2.0;
            double dx = Math.Max(Math.Max(s.Left - cx, 0), cx - s.Right);
            double dy = Math.Max(Math.Max(s.Top - cy, 0), cy - s.Bottom);
            return dx * dx + dy * dy;
        }
        // 既定色を未知の色から始めた時は先頭から
        public static string NextColor(string c) {
            // An unknown or null colour gives index -1, so (−1+1)%7 selects the first colour; the
            // last colour wraps around to the first.
            int i = Array.IndexOf(COLORS, (c ?? "").ToLowerInvariant());
            return COLORS[(i + 1) % COLORS.Length];
        }
        // アラーム時刻。理解できなければnull（＝動かさない）。now=現在時刻（テスト用に注入）
        // 絶対: 9:30 / 9時30分 / 9時 / 明日9:30 相対: 90分 / 1時間半 / 2.5時間
        public static DateTime? Alarm(string text, DateTime now) {
            // NFKC turns full-width digits and colons into ASCII, and dropping spaces, 後 and あと
            // turns "30分後" into "30分".
            string s = (text ?? "").Normalize(NormalizationForm.FormKC).Replace(" ", "").Replace("後", "").Replace("あと", "");
            bool tomorrow = s.StartsWith("明日");
            if (tomorrow) s = s.Substring(2);
            var m = Regex.Match(s, @"^(\d{1,2})(?::|時)(\d{1,2})?分?$");
            if (m.Success && !s.Contains("時間")) {
                int h = int.Parse(m.Groups[1].Value), mi = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
                if (h > 23 || mi > 59) return null;
                var t = now.Date.AddHours(h).AddMinutes(mi);
                if (tomorrow) t = t.AddDays(1);
                else if (t <= now) t = t.AddDays(1);
                return t;
            }
            // 明日 is accepted only with a clock time, so "明日90分" gives null.
            if (tomorrow) return null;
            m = Regex.Match(s, @"^(?:(\d+(?:\.\d+)?)時間(半)?)?(?:(\d+)分)?$");
            if (m.Success && (m.Groups[1].Success || m.Groups[3].Success)) {
                try {
                    // 半 adds half an hour, so 1時間半 is 1.5 hours; the invariant culture makes "2.5"
                    // parse with a dot.
                    double hr = m.Groups[1].Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + (m.Groups[2].Success ? 0.5 : 0) : 0;
                    int mn = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
                    var d = TimeSpan.FromHours(hr) + TimeSpan.FromMinutes(mn);
                    // The offset must be at least one minute and at most 30 days, so "0分" gives
                    // null.
                    return d.TotalMinutes >= 1 && d.TotalDays <= 30 ? now + d : (DateTime?)null;
                } catch (OverflowException) { return null; }   /* 桁が多すぎる数も 30 日を超える */
            }
            return null;
        }
        public static string AlarmText(string alarm) {
            DateTime t;
            // An empty or malformed stored value gives an empty string rather than an exception.
            return DateTime.TryParseExact(alarm ?? "", "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)
                ? t.ToString("M/d H:mm", CultureInfo.InvariantCulture) : "";
        }
        public static DateTime? AlarmAt(string alarm) {
            DateTime t;
            return DateTime.TryParseExact(alarm ?? "", "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t : (DateTime?)null;
        }
        public static string AlarmSave(DateTime t) { return t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture); }
        // 行頭ではなく行内に一致（文中のワードも拾う）。戻り値: (付箋, 一致した行)
        public static List<Tuple<Note, string>> Search(IEnumerable<Note> notes, string q) {
            string key = Norm(q);
            var r = new List<Tuple<Note, string>>();
            // An empty or blank query returns nothing instead of matching every note.
            if (key == "") return r;
            foreach (var n in notes) {
                // Only the first matching line of each note is kept. Matching uses normalized
                // text, but the original line is what gets returned.
                var line = (n.text ?? "").Split('\n').FirstOrDefault(l => Norm(l).Contains(key));
                if (line != null) r.Add(Tuple.Create(n, line.Trim()));
            }
            return r;
        }
        private static string Norm(string s) { return (s ?? "").Normalize(NormalizationForm.FormKC).ToLowerInvariant().Trim(); }
        // ゴミ箱（消しても30件は残る）
        public static void Trash(Data d, Note n) {
            d.notes.Remove(n);
            // A blank note is dropped outright instead of going to the trash.
            if ((n.text ?? "").Trim() != "") {
                d.trash.Insert(0, n);
                // New entries go to the front, so trimming past 30 drops the oldest.
                if (d.trash.Count > 30) d.trash.RemoveRange(30, d.trash.Count - 30);
            }
        }
        public static Note Restore(Data d, string id) {
            // Returns null when the id is not in the trash; a restored note is appended to the end
            // of notes.
            var n = d.trash.FirstOrDefault(x => x.id == id);
            if (n == null) return null;
            d.trash.Remove(n);
            d.notes.Add(n);
            return n;
        }
        // バックアップ: 名前・世代整理
        public static string BackupName(DateTime d) { return "notes_backup_" + d.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".json"; }
        public static List<string> OldBackups(IEnumerable<string> names, int keep) {
            // yyyyMMdd names sort lexically in date order, so Skip(keep) leaves the oldest ones:
            // with keep=7 and 10 backups, the 3 oldest are returned. Other file names are never
            // returned.
            return names.Where(n => Regex.IsMatch(n, @"^notes_backup_\d{8}\.json$")).OrderByDescending(n => n).Skip(keep).ToList();
        }
        // タブ等に出す見出し: 最初の空でない行
        public static string Title(Note n) {
            var s = (n.text ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l != "");
            // Longer titles are cut to 30 characters plus an ellipsis, and a note with only blank
            // lines gets the placeholder.
            return s == null ? "（空の付箋）" : (s.Length > 30 ? s.Substring(0, 30) + "…" : s);
        }
    }
}
