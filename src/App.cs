/*
 * Runs a sticky-note program as an invisible form that owns the note windows, a tray icon and two
 * timers. The constructor loads the notes model from a JSON file. Each edit calls Changed, which
 * restarts a short timer so a burst of edits ends in one SaveNow; SaveNow syncs the windows into
 * the model, writes a temp file, swaps it in and keeps a dated backup. SetVisibleCore does the
 * first-show setup once: it opens the windows, the tray menu and the alarm timer, and starts a
 * thread that brings notes forward when a second launch signals the shared named event. Main
 * either runs a self-test in a given folder or keeps the program to a single instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DraroBex {
    /* ==== メイン ==== */
    class App : Form {
        /* ==== データ置き場 ==== */
        public static string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "fusen");
        public static string DataFile = Path.Combine(DataDir, "notes.json");
        private readonly EventWaitHandle showEv;
        public  Data Model = new Data();
        public readonly List<NoteForm> Forms = new List<NoteForm>();
        public  static bool TestMode;
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly System.Windows.Forms.Timer saveT = new System.Windows.Forms.Timer { Interval = 800 };
        private readonly System.Windows.Forms.Timer alarmT = new System.Windows.Forms.Timer();
        private bool hidden, ready;
        public App(EventWaitHandle show) {
            showEv = show;
            ShowInTaskbar = false; FormBorderStyle = FormBorderStyle.FixedToolWindow; Opacity = 0;
            Text = "ネコ付箋";
            try {
                // If the file is missing, ReadAllText throws and the catch keeps the empty Data. A
                // file that Load returns null for is renamed with a timestamp, so the next save
                // cannot overwrite it.
                var d = Logic.Load(File.ReadAllText(DataFile));
                if (d != null) Model = d;
                else if (File.Exists(DataFile)) File.Move(DataFile, Path.Combine(DataDir, "notes_broken_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json"));
            } catch { }
            // Stopping first makes the timer one-shot, so it fires once per burst of edits.
            saveT.Tick += (s, e) => { saveT.Stop(); SaveNow(); };
            alarmT.Tick += (s, e) => {
                alarmT.Stop();
                var now = DateTime.Now;
                foreach (var f in Forms.ToList()) {
                    var t = Logic.AlarmAt(f.NoteData.alarm);
                    // The one-second allowance lets an alarm due just after this tick ring now
                    // instead of waiting for another short tick. The loop runs over a copy of
                    // Forms.
                    if (t != null && t.Value <= now.AddSeconds(1)) f.Ring();
                }
                ArmAlarm();
            };
        }
        /// <summary>
        /// Stop then Start resets the 800 ms countdown, so the save happens 800 ms after the last
        /// edit rather than after the first.
        /// </summary>
        public void Changed() { saveT.Stop(); saveT.Start(); }
        public void SaveNow() {
            // Each window is synced before serializing, so the saved JSON matches what is on
            // screen.
            foreach (var f in Forms) f.Sync();
            try {
                Directory.CreateDirectory(DataDir);
                var tmp = DataFile + ".tmp";
                File.WriteAllText(tmp, Logic.Save(Model));
                // If writing the temp file fails, the previous notes.json stays untouched.
                // File.Replace needs an existing destination, so the first save moves the file
                // instead.
                if (File.Exists(DataFile)) File.Replace(tmp, DataFile, null); else File.Move(tmp, DataFile);
                var bk = Path.Combine(DataDir, Logic.BackupName(DateTime.Now));
                // The backup name comes from the current time, so only the first save under a
                // given name makes a copy. Only then is pruning done, passing 7 to OldBackups.
                if (!File.Exists(bk)) {
                    File.Copy(DataFile, bk);
                    foreach (var old in Logic.OldBackups(Directory.GetFiles(DataDir).Select(Path.GetFileName), 7))
                        File.Delete(Path.Combine(DataDir, old));
                }
            } catch (Exception ex) { tray.ShowBalloonTip(10000, "ネコ付箋", "付箋を保存できませんでした：" + ex.Message, ToolTipIcon.Error); }   /* 書けない時は黙らずに伝える */
        }
        public void ArmAlarm() {
            alarmT.Stop();
            // Finds the earliest alarm over all notes. Notes whose alarm gives null drop out, and
            // MaxValue stands for "no alarm at all".
            var next = Model.notes.Select(n => Logic.AlarmAt(n.alarm)).Where(t => t != null).Select(t => t.Value).DefaultIfEmpty(DateTime.MaxValue).Min();
            if (next == DateTime.MaxValue) return;
            var ms = (next - DateTime.Now).TotalMilliseconds;
            // The wait is clamped to between 500 ms and one hour. An alarm 2 s in the past gives a
            // negative wait, so 500 is used. An alarm 90 minutes away gives 5,400,000 ms, which is
            // cut to 3,600,000 and checked again later. The cap also keeps the int cast in range.
            alarmT.Interval = (int)Math.Max(500, Math.Min(ms, 3600000));
            alarmT.Start();
        }
        NoteForm Open(Note n) {
            // A note lying outside every screen's working area is moved back onto one before it is
            // shown; only the position is copied back into the note.
            var fitted = Logic.Fit(new Rectangle(n.Left, n.Top, n.Width, n.Height), Screen.AllScreens.Select(s => s.WorkingArea).ToArray());
            n.Left = fitted.X; n.Top = fitted.Y;
            var f = new NoteForm(this, n); Forms.Add(f); f.Show(); return f;
        }
        public void NewNote(Point at) {
            /* 格子に合わせて、付箋は格子 3 × 3 枚ぶんの大きさで出す */
            var g = Grid;
            // The position is snapped to the icon grid, and the size is three grid cells each way.
            // For example, a 75×100 grid gives a 225×300 note; an empty grid gives 240×240. The
            // colour repeats the last note's colour.
            var n = new Note { Left = Logic.Snap(at.X, g.Width), Top = Logic.Snap(at.Y, g.Height), Width = g.IsEmpty ? 240 : g.Width * 3, Height = g.IsEmpty ? 240 : g.Height * 3,
                color = Model.notes.Count > 0 ? Model.notes.Last().color : Logic.COLORS[0] };
            Model.notes.Add(n); var f = Open(n); f.Activate(); Changed();
        }
        /* 付箋の大きさのもとになる格子の大きさ */
        public Size Grid = WindowHelper.IconGrid();
        public void Trash(NoteForm f) {
            // The self-test expects the trashed note to end up in Model.trash, so a later save
            // keeps it there.
            Logic.Trash(Model, f.NoteData); Forms.Remove(f); f.Dispose(); Changed();
            if (Forms.Count == 0) tray.ShowBalloonTip(3000, "ネコ付箋", "付箋は0枚になりました。トレイのネコを押すと新しい付箋が出ます", ToolTipIcon.None);
        }
        void ShowAll() {
            // With no windows left, a tray click creates a note at a fixed spot instead of doing
            // nothing.
            if (Forms.Count == 0) { NewNote(new Point(160, 160)); return; }
            foreach (var f in Forms) { f.Show(); f.WindowState = FormWindowState.Normal; f.BringToFront(); f.Activate(); }
        }
        ContextMenuStrip Menu() {
            var m = new ContextMenuStrip();
            m.Items.Add("新しい付箋", null, (s, e) => NewNote(new Point(Cursor.Position.X - 120, Cursor.Position.Y - 260)));
            m.Items.Add("全部を手前に出す", null, (s, e) => ShowAll());
            // The label is fixed when the menu is built, and it stays current only because a right
            // press rebuilds the menu.
            m.Items.Add(hidden ? "全部を出す" : "全部を隠す", null, (s, e) => { hidden = !hidden; foreach (var f in Forms) f.Visible = !hidden; });
            m.Items.Add("さがす…", null, (s, e) => Find());
            var trash = new ToolStripMenuItem("ごみ箱から戻す") { Enabled = Model.trash.Count > 0 };
            // The id is copied into a local so each item's handler restores its own note. Only the
            // first 15 trash entries are offered, and a null result from Restore opens nothing.
            foreach (var t in Model.trash.Take(15)) { var id = t.id; trash.DropDownItems.Add(Logic.Title(t), null, (s, e) => { var r = Logic.Restore(Model, id); if (r != null) { Open(r).Activate(); Changed(); } }); }
            m.Items.Add(trash);
            m.Items.Add("控えのフォルダを開く", null, (s, e) => { try { Process.Start("explorer.exe", "\"" + DataDir + "\""); } catch { } });
            m.Items.Add(new ToolStripSeparator());
            // The check mark reflects whether the startup shortcut exists at the moment the menu
            // is built; clicking toggles it.
            m.Items.Add(new ToolStripMenuItem("Windows の起動時に開く", null, (s, e) => SetStartup(!File.Exists(StartupLnk()))) { Checked = File.Exists(StartupLnk()) });
            // Saves at once instead of waiting for the debounce timer, so no pending edit is lost.
            m.Items.Add("終わる", null, (s, e) => { SaveNow(); tray.Visible = false; Application.Exit(); });
            return m;
        }
        /* 付箋さがし */
        void Find() {
            // Builds a non-modal search window. Each keystroke reruns Logic.Search and lists each
            // hit's title followed by the matched snippet.
            var f = new Form { Text = "付箋をさがす", Font = new Font("Yu Gothic UI", 10), ClientSize = new Size(420, 300), StartPosition = FormStartPosition.CenterScreen, TopMost = true };
            var box = new TextBox { Dock = DockStyle.Top };
            var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            box.TextChanged += (s, e) => {
                list.Items.Clear();
                foreach (var h in Logic.Search(Model.notes, box.Text)) { list.Items.Add(new Hit { Target = h.Item1, Text = Logic.Title(h.Item1) + "　…" + h.Item2 }); }
            };
            EventHandler open = (s, e) => {
                var h = list.SelectedItem as Hit; if (h == null) return;
                // The match is by reference, so it finds the window that holds that exact Note
                // object.
                var nf = Forms.FirstOrDefault(x => x.NoteData == h.Target);
                if (nf != null) { nf.Show(); nf.BringToFront(); nf.Activate(); }
            };
            list.DoubleClick += open;
            list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) open(s, e); };
            // The list is added before the box so that the box docks at the top and the list fills
            // the remaining space.
            f.Controls.Add(list); f.Controls.Add(box); f.Show(); box.Focus();
        }
        /// <summary>
        /// ToString supplies the ListBox's display text, while Target keeps the Note for opening.
        /// </summary>
        class Hit { public Note Target; public string Text; public override string ToString() { return Text; } }
        /* 本体は見せず、初めての時だけ付箋を開いてトレイを用意する */
        protected override void SetVisibleCore(bool v) {
            // The main form is kept hidden every time, but a handle is still created so that
            // BeginInvoke works.
            base.SetVisibleCore(false);
            if (!IsHandleCreated) CreateHandle();
            // The ready flag limits the setup below to the first call.
            if (ready) return; ready = true;
            foreach (var n in Model.notes.ToList()) Open(n);
            // Test mode stops here, so there is no tray, alarm timer, listener thread or exit
            // hook.
            if (TestMode) return;
            if (Forms.Count == 0) NewNote(new Point(Screen.PrimaryScreen.WorkingArea.Right - 300, 80));
            tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            tray.Text = "ネコ付箋"; tray.Visible = true;
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowAll(); };
            // The menu is rebuilt on each right press so that its labels and the trash list are
            // current; the old menu is disposed.
            tray.MouseDown += (s, e) => { if (e.Button == MouseButtons.Right) { var old = tray.ContextMenuStrip; tray.ContextMenuStrip = Menu(); old.Dispose(); } };
            tray.ContextMenuStrip = Menu();
            // Mono ticks no timer until the main form has loaded, and this form is never shown.
            OnCreateControl();
            ArmAlarm();
            // The background thread blocks on the auto-reset event. Each Set from another launch
            // wakes it once, and it marshals ShowAll onto the UI thread.
            new Thread(() => { while (showEv.WaitOne()) BeginInvoke(new Action(ShowAll)); }) { IsBackground = true }.Start();
            Application.ApplicationExit += (s, e) => SaveNow();
            BeginInvoke(new Action(WindowHelper.Trim));
        }
        /* 起動時に開く（スタートアップフォルダのショートカット） */
        static string StartupLnk() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "ネコ付箋.lnk"); }
        void SetStartup(bool on) {
            try {
                if (!on) { File.Delete(StartupLnk()); return; }
                // Creates the shortcut by late binding to the shell COM object; any failure is
                // swallowed and the menu state simply stays unchanged.
                var t = Type.GetTypeFromProgID("WScript.Shell");
                object sh = Activator.CreateInstance(t);
                object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { StartupLnk() });
                lnk.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { Application.ExecutablePath });
                lnk.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
            } catch { }
        }
        /* ==== 入口 ==== */
        [STAThread]
        static int Main(string[] args) {
            try { WindowHelper.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            Application.EnableVisualStyles();
            // Usage: --selftest DIR or --sample DIR [PNG]. Both redirect the data folder to DIR
            // and seed it.
            if (args.Length >= 2 && (args[0] == "--selftest" || args[0] == "--sample")) {
                DataDir = args[1]; DataFile = Path.Combine(args[1], "notes.json");
                Directory.CreateDirectory(args[1]);
                TestMode = true;
                // Seeds two notes placed far to the left of any screen so the check below can
                // confirm that Fit pulls them back.
                File.WriteAllText(DataFile, "{\"notes\":[{\"id\":\"a\",\"text\":\"買い物\\nたまご\\n牛乳\",\"x\":-6000,\"y\":100,\"w\":240,\"h\":200,\"color\":\"#fff59d\",\"topmost\":false},{\"id\":\"b\",\"text\":\"15時 ABC商事に電話\",\"x\":-5700,\"y\":100,\"w\":240,\"h\":200,\"color\":\"#b3e5fc\",\"topmost\":true}],\"trash\":[]}");
                var sw = Stopwatch.StartNew();
                var ev = new EventWaitHandle(false, EventResetMode.AutoReset);
                var app = new App(ev);
                // Show runs SetVisibleCore, which opens the seeded notes. TestMode stops it before
                // the tray setup.
                app.CreateControl(); app.Show();
                var start = sw.ElapsedMilliseconds;
                int failures = 0; Action<bool, string> Report = (c, w) => { Console.WriteLine((c ? "OK " : "NG ") + w); if (!c) failures++; };
                Report(app.Forms.Count == 2, "Python 版の付箋 2枚を開いた（" + start + "ms）");
                Report(app.Forms.All(f => Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(f.Bounds))), "画面の外の付箋は画面の中へ戻した");
                Console.WriteLine("icon_grid=" + app.Grid.Width + "x" + app.Grid.Height);
                /* 付箋の見本の絵を撮る */
                if (args[0] == "--sample") {
                    // The windows are moved off screen so that they do not flash while
                    // DrawToBitmap captures them.
                    foreach (var f in app.Forms) f.Left -= 9000;           /* 画面の外へ隠す */
                    app.Forms[1].NoteData.alarm = Logic.AlarmSave(DateTime.Now.AddMinutes(30));   /* 鈴の形も撮る */
                    app.Forms[1].Redraw();
                    Application.DoEvents();
                    var pic = new Bitmap(520, 220); using (var g = Graphics.FromImage(pic)) {
                        g.Clear(Color.FromArgb(40, 60, 90));               /* 写真写りがよいよう濃い地に置く */
                        int x = 10;
                        foreach (var f in app.Forms) {
                            // Each window is drawn side by side with a 20 px gap. A 240-wide first
                            // note places the second at x = 270.
                            var bmp = new Bitmap(f.Width, f.Height);  f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                            g.DrawImage(bmp, x, 10); x += f.Width + 20;
                        }
                    }
                    pic.Save(args.Length > 2 ? args[2] : Path.Combine(DataDir, "sample.png"));   /* 出力先がなければ DIR に置く */
                    Environment.Exit(0);
                }
                // Edits the Note directly, trashes the second note, saves, and then reloads the
                // file to check that both changes were written.
                app.Forms[0].NoteData.text += "\nパン";
                app.Trash(app.Forms[1]);
                app.SaveNow();
                var back = Logic.Load(File.ReadAllText(DataFile));
                Report(back != null && back.notes.Count == 1 && back.notes[0].text.EndsWith("パン") && back.trash.Count == 1, "書いた内容とごみ箱を保存した");
                Report(File.Exists(Path.Combine(DataDir, Logic.BackupName(DateTime.Now))), "今日の控えを作った");
                WindowHelper.Trim();
                Thread.Sleep(300);
                // Refresh is needed, or WorkingSet64 returns the value cached when the process
                // object was created.
                var p = Process.GetCurrentProcess(); p.Refresh();
                Console.WriteLine("mem_mb=" + (p.WorkingSet64 / 1048576.0).ToString("0.0"));
                Console.WriteLine(failures == 0 ? "OK selftest" : "NG selftest " + failures);
                // The failure count becomes the exit code, so zero means that every check passed.
                return failures;
            }
            bool createdNew;
            var show = new EventWaitHandle(false, EventResetMode.AutoReset, "DraroBexShow", out createdNew);
            // An existing event means another instance is running, so this launch only signals it
            // to show its notes and then exits.
            if (!createdNew) { show.Set(); return 0; }
            Application.Run(new App(show));
            return 0;
        }
    }
}
