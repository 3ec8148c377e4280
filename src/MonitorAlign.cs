/*
 * Shows a short-lived, pill-shaped text notice next to the mouse cursor, and adapts the display
 * list, the layout engine, the system clock and a WinForms timer to the IDisplayProvider,
 * IArranger, IClock and IDeferrer interfaces. Toast keeps one instance at a time in the static
 * current field. After the form is shown, a 30 ms timer fades the toast in, holds it, fades it out
 * and then closes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MonitorAlign
{
    internal sealed class Toast : Form
    {
        /// <summary>
        /// The toast now on screen, or null; Show replaces it and Dispose clears it only for its
        /// own instance.
        /// </summary>
        static Toast current;
        readonly string text;
        readonly Font font;
        readonly Timer timer = new Timer();
        DateTime shownAt;
        readonly double hold;

        /// <summary>
        /// Any failure here, whether finding the cursor or building the form, is logged rather than
        /// thrown to the caller.
        /// </summary>
        public static void Show(string text, double seconds = 1.2)
        {
            try
            {
                // Closing the old toast disposes it, and its Dispose nulls current before the new
                // instance is stored below.
                if (current != null && !current.IsDisposed) current.Close();
                Native.POINT cursor;
                Native.GetCursorPos(out cursor);
                current = new Toast(text, new Pt(cursor.X, cursor.Y), seconds);
                current.Show();
            }
            catch (Exception e) { Log.Write("toast error: " + e.Message); }
        }

        Toast(string text, Pt near, double seconds)
        {
            this.text = text;
            hold = seconds;
            var list = Displays.All();
            // Uses the display under the cursor, then the primary one; with neither, scale 1 and a
            // fixed rectangle are used.
            Display d = list.FirstOrDefault(m => m.Bounds.Contains(near))
                        ?? list.FirstOrDefault(m => m.Primary);
            float scale = d != null ? d.Scale : 1f;
            Rect work = d != null ? d.Bounds : new Rect(0, 0, 1920, 1080);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            BackColor = System.Drawing.Color.FromArgb(28, 28, 30);
            ForeColor = System.Drawing.Color.White;
            Opacity = 0.0;
            font = new Font("Malgun Gothic", 13f * scale, System.Drawing.FontStyle.Bold,
                GraphicsUnit.Pixel);
            var size = TextRenderer.MeasureText(text, font);
            int w = size.Width + (int)(24 * scale), h = size.Height + (int)(12 * scale);
            // Opens down-right of the cursor and flips left or up if it would come within 8 px of
            // the display's edge; at scale 1, with the cursor at x 1900, width 120 and the right
            // edge at 1920, 2036 passes 1912, so x becomes 1764.
            int x = near.X + (int)(16 * scale), y = near.Y + (int)(18 * scale);
            if (x + w > work.Right - 8) x = near.X - (int)(16 * scale) - w;
            if (y + h > work.Bottom - 8) y = near.Y - (int)(18 * scale) - h;
            Bounds = new System.Drawing.Rectangle(x, y, w, h);
            using (var path = Pill(new System.Drawing.Rectangle(0, 0, w, h)))
                Region = new System.Drawing.Region(path);
            timer.Interval = 30;
            timer.Tick += (o, e) => Step();
        }

        static System.Drawing.Drawing2D.GraphicsPath Pill(System.Drawing.Rectangle r)
        {
            // Each end is a half-circle whose diameter is the height; CloseFigure joins the two
            // arcs with straight top and bottom edges.
            int d = r.Height;
            var p = new System.Drawing.Drawing2D.GraphicsPath();
            p.AddArc(r.X, r.Y, d, d, 90, 180);
            p.AddArc(r.Right - d, r.Y, d, d, 270, 180);
            p.CloseFigure();
            return p;
        }
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Three of these bits are the ones SuggestionToast labels as tool window,
                // no-activate and topmost.
                cp.ExStyle |= (int)(0x00000080L | 0x08000000L | 0x00000020L | 0x00000008L);
                return cp;
            }
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            shownAt = DateTime.Now; timer.Start();
        }
        /// <summary>
        /// Opacity climbs to 0.92 over 0.12 s, holds for hold seconds, then falls over 0.30 s
        /// before closing; with the default 1.2 s, t = 0.06 gives 0.46, and the toast closes once t
        /// passes 1.62.
        /// </summary>
        void Step()
        {
            double t = (DateTime.Now - shownAt).TotalSeconds;
            if (t < 0.12) Opacity = 0.92 * t / 0.12;
            else if (t < 0.12 + hold) Opacity = 0.92;
            else if (t < 0.12 + hold + 0.30) Opacity = 0.92 * (1 - (t - 0.12 - hold) / 0.30);
            else { timer.Stop(); Close(); }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            TextRenderer.DrawText(e.Graphics, text, font, ClientRectangle, System.Drawing.Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) { timer.Dispose(); font.Dispose(); }
            // Clears the shared slot only if it still holds this toast, so disposing an older
            // toast never drops a newer one.
            if (ReferenceEquals(current, this)) current = null;
            base.Dispose(disposing);
        }
    }

    internal sealed class WinDisplays : IDisplayProvider
    {
        public List<LiveDisplay> Live() { return Displays.Live(); }
    }

    internal sealed class EngineArranger : IArranger
    {
        readonly Engine engine; public EngineArranger(Engine engine) { this.engine = engine; }
        public bool Apply(IList<OriginMove> moves, string newMainKey, string label)
        { return engine.ApplyLayout(moves, newMainKey, label); }
    }

    internal sealed class SystemClock : IClock { public DateTime UtcNow { get { return DateTime.UtcNow; } } }

    internal sealed class TimerDeferrer : IDeferrer
    {
        readonly Timer timer = new Timer();
        Action pending;
        public TimerDeferrer()
        {
            // Stops first so the action runs once, and clears pending before invoking so an action
            // that calls Defer again keeps its new action.
            timer.Tick += (o, e) => { timer.Stop(); var a = pending; pending = null; if (a != null) a(); };
        }
        /// <summary>
        /// Each call restarts the delay and replaces any waiting action; calls at 0 and 100 ms with
        /// 300 ms run only the second action, near 400 ms.
        /// </summary>
        public void Defer(int ms, Action action) { timer.Stop(); pending = action; timer.Interval = ms; timer.Start(); }
        public void Cancel() { timer.Stop(); pending = null; }
    }
}
