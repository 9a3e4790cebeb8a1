/*
 * Shows one note as a borderless window: a text box fills the area below a 32 px top strip, and
 * OnPaint draws that strip's four buttons plus a resize grip in the bottom-right corner. Edits,
 * Ctrl+wheel font sizing, colour, keep-on-top and alarm changes are written straight into the
 * shared Note and followed by app.Changed(). OnMouseDown picks a mode, OnMouseMove applies it, and
 * OnMouseUp either snaps the dragged bounds to app.Grid or, when nothing was dragged, runs the
 * button under the pointer. AskAlarm parses the typed time with Logic.Alarm, and Ring shows the
 * window and clears the alarm when it is due.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Media;
using System.Windows.Forms;

namespace DraroBex {
    /* ==== 付箋の窓 ==== */
    class NoteForm : Form {
        /// <summary>
        /// The same Note object the app holds in its model; this form changes its text, font size,
        /// colour, keep-on-top flag and alarm in place, and Sync copies the window bounds into it.
        /// </summary>
        public readonly Note NoteData;
        private readonly App app;
        private readonly TextBox box;
        /* 上のつまみの高さ（Logic.Fit が画面に残す帯と同じ） */
        const int Bar = 32;
        /// <summary>
        /// down and was are taken at each press. While moving, the window follows the pointer, so
        /// each move only needs the pointer's offset from down. While resizing, the origin stays
        /// put, so was plus that offset is the total size.
        /// </summary>
        private Point down; private Size was; private int mode;   /* 1 = 動かす, 2 = 大きさを変える */
        public NoteForm(App app, Note n) {
            this.app = app; NoteData = n;
            // With no border there is no system caption, so the form handles dragging itself;
            // Manual start keeps the Bounds set on the next line.
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; DoubleBuffered = true;
            Bounds = new Rectangle(n.Left, n.Top, n.Width, n.Height); TopMost = n.topmost; Text = "ネコ付箋";
            // The top padding of Bar and the bottom padding of 14 keep the docked text box off the
            // strip and the corner grip, so clicks there reach the form's own mouse handlers.
            Font = new Font("Yu Gothic UI", 9); Padding = new Padding(6, Bar, 6, 14);
            // Stored text uses bare \n; the change handler joins Lines back with \n, so a typed
            // "\r\nパン" is stored as "\nパン".
            box = new TextBox { Multiline = true, AcceptsTab = true, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, Font = new Font("Yu Gothic UI", n.FontSize), Lines = n.text.Split('\n') };
            // The note's text follows every edit at once; the file is written 800 ms later.
            box.TextChanged += (s, e) => { n.text = string.Join("\n", box.Lines); app.Changed(); };
            box.MouseWheel += (s, e) => {
                if (ModifierKeys != Keys.Control) return;
                // Math.Sign makes every wheel notch one point whatever its Delta: 11 becomes 12,
                // and 40 stays at 40 because of the clamp.
                n.FontSize = Math.Max(7, Math.Min(40, n.FontSize + Math.Sign(e.Delta))); box.Font = new Font(box.Font.FontFamily, n.FontSize); PerformLayout(); app.Changed();   /* Mono はレイアウトし直さないと 1 行の高さに縮む */
            };
            Controls.Add(box); Redraw();
        }
        /* 画面の位置と大きさを付箋へ */
        public void Sync() { NoteData.Left = Left; NoteData.Top = Top; NoteData.Width = Width; NoteData.Height = Height; }
        /// <summary>
        /// Form and box take the note's colour so no seam shows between them; Invalidate repaints
        /// the strip, whose colour dot and bell depend on the note.
        /// </summary>
        public void Redraw() { BackColor = box.BackColor = ColorTranslator.FromHtml(NoteData.color); Invalidate(); }
        /* 時刻が来た：手前に出て音を鳴らし、アラームは消す */
        public void Ring() {
            // Restores and raises the window even if it was hidden or minimised.
            Show(); WindowState = FormWindowState.Normal; BringToFront(); Activate(); SystemSounds.Exclamation.Play();
            // The alarm is emptied here, so it rings only once and the bell is drawn unfilled
            // again.
            NoteData.alarm = ""; Redraw(); app.Changed();
        }
        // Buttons on the top strip from the right: 0 trash, 1 colour, 2 keep on top, 3 alarm.
        Rectangle Btn(int i) { return new Rectangle(Width - 30 * (i + 1), 2, 28, 28); }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; var n = NoteData; g.SmoothingMode = SmoothingMode.AntiAlias;
            var mid = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // A translucent dark band over the note colour marks the draggable strip.
            using (var b = new SolidBrush(Color.FromArgb(30, 0, 0, 0))) g.FillRectangle(b, 0, 0, Width, Bar);
            g.DrawString("×", new Font(Font.FontFamily, 14), Brushes.DimGray, Btn(0), mid);
            // The dot shows the colour the next click would give; shrinking the 28 px box by 7 on
            // each side leaves a 14 px circle centred in it.
            using (var b = new SolidBrush(ColorTranslator.FromHtml(Logic.NextColor(n.color)))) { var r = Btn(1); r.Inflate(-7, -7); g.FillEllipse(b, r); g.DrawEllipse(Pens.Gray, r); }
            g.DrawString("上", new Font(Font, n.topmost ? FontStyle.Bold : FontStyle.Regular), n.topmost ? Brushes.Black : Brushes.DarkGray, Btn(2), mid);
            /* 鈴の形。アラームがあれば塗って、時刻を横に出す */
            var c = Btn(3); int x = c.X + 14, y = c.Y + 6;
            using (var p = new GraphicsPath()) {
                // The bell is centred at c.X + 14: a half-circle 12 px wide on top, sides flaring
                // 2 px wider down to y + 14, then a 4 px clapper below.
                p.AddArc(x - 6, y, 12, 12, 180, 180); p.AddLine(x + 6, y + 6, x + 8, y + 14); p.AddLine(x - 8, y + 14, x - 6, y + 6); p.CloseFigure();
                if (n.alarm != "") g.FillPath(Brushes.DarkOrange, p);
                g.DrawPath(Pens.DimGray, p); g.FillEllipse(Brushes.DimGray, x - 2, y + 14, 4, 4);
            }
            // The time is written from x = 4 up to the bell button's left edge, vertically centred
            // in the strip.
            if (n.alarm != "") g.DrawString(Logic.AlarmText(n.alarm), Font, Brushes.Black, new Rectangle(4, 0, c.X - 4, Bar), new StringFormat { LineAlignment = StringAlignment.Center });
            // Mono's DrawToBitmap leaves out the text box, so the text is drawn under it too.
            g.DrawString(n.text, box.Font, Brushes.Black, box.Bounds);
            // Three diagonal strokes at 4, 8 and 12 px from the corner sit inside the 16 px area
            // OnMouseDown treats as the resize grip.
            for (int i = 4; i <= 12; i += 4) g.DrawLine(Pens.Gray, Width - i, Height - 2, Width - 2, Height - i);   /* 右下のつまみ */
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            down = e.Location; was = Size;
            // On a 240×200 note, a press at (60, 10) is in the strip and on no button, so it moves
            // the note; (235, 195) falls in the last 16 px square, so it resizes; a press on a
            // button gives 0.
            mode = e.Y < Bar && !Enumerable.Range(0, 4).Any(i => Btn(i).Contains(e.Location)) ? 1 : e.X >= Width - 16 && e.Y >= Height - 16 ? 2 : 0;
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            if (mode == 1) Location += new Size(e.X - down.X, e.Y - down.Y);
            // The size never drops below 120×80, however far the corner is dragged back.
            if (mode == 2) Size = new Size(Math.Max(120, was.Width + e.X - down.X), Math.Max(80, was.Height + e.Y - down.Y));
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            var n = NoteData;
            if (mode != 0) {
                /* 離したら格子に合わせる */
                var g = app.Grid; mode = 0;
                // Position is rounded to the grid with Snap and size with SnapSize, which keeps at
                // least one grid step.
                Bounds = new Rectangle(Logic.Snap(Left, g.Width), Logic.Snap(Top, g.Height), Logic.SnapSize(Width, g.Width), Logic.SnapSize(Height, g.Height));
                app.Changed();
            }
            else if (Btn(0).Contains(e.Location)) app.Trash(this);
            else if (Btn(1).Contains(e.Location)) { n.color = Logic.NextColor(n.color); Redraw(); app.Changed(); }
            else if (Btn(2).Contains(e.Location)) { TopMost = n.topmost = !n.topmost; Invalidate(); app.Changed(); }
            else if (Btn(3).Contains(e.Location)) AskAlarm();
        }
        /* アラームの時刻を言葉で聞く。空ならアラームを消す */
        void AskAlarm() {
            var f = new Form { Text = "アラーム", Font = Font, ClientSize = new Size(280, 72), FormBorderStyle = FormBorderStyle.FixedToolWindow, StartPosition = FormStartPosition.CenterParent, TopMost = true };
            var t = new TextBox { Dock = DockStyle.Top };
            var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            // AcceptButton lets Enter confirm, and ActiveControl puts the caret in the input
            // field.
            f.Controls.Add(ok); f.Controls.Add(t); f.Controls.Add(new Label { Text = "9:30 / 明日9:30 / 90分 / 1時間半（空で消す）", Dock = DockStyle.Top }); f.AcceptButton = ok; f.ActiveControl = t;
            // The using block disposes the dialog on each exit, including the early returns below.
            using (f) {
                // Cancelling leaves the alarm and the app untouched.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                if (t.Text.Trim() == "") NoteData.alarm = "";
                else {
                    var at = Logic.Alarm(t.Text, DateTime.Now);
                    // An unreadable entry only shows a message and returns, so the old alarm stays
                    // and ArmAlarm is not called.
                    if (at == null) { MessageBox.Show(this, "「" + t.Text + "」は時刻として読めませんでした", "ネコ付箋"); return; }
                    NoteData.alarm = Logic.AlarmSave(at.Value);
                }
            }
            // Runs after an alarm is set or cleared so the app can re-arm, save, and the bell can
            // repaint.
            app.ArmAlarm(); app.Changed(); Redraw();
        }
    }
}
