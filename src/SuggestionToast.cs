/*
 * Shows a prompt in the bottom-right corner of the primary screen asking whether to switch to a
 * saved monitor layout, with two buttons and a checkbox for switching without asking next time.
 * The window never takes focus: mouse clicks do not activate it, and it finds buttons and the
 * checkbox itself by testing rectangles computed in the constructor. One prompt exists at a time
 * through the static current field. A 250 ms timer handles expiry after 20 seconds, extended while
 * the cursor is over it, and then reports the id to onExpire; a button click instead reports the
 * id, the choice and the checkbox state to onAnswer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MonitorAlign
{
    internal sealed class SuggestionToast : Form
    {
        /// <summary>
        /// The prompt now on screen, or null; every close path nulls it for its own instance before
        /// or while closing.
        /// </summary>
        static SuggestionToast current;
        const double Lifetime = 20.0;   // 몇 초 뒤에 조용히 흐려지나
        const double Extra = 5.0;       // 커서가 올라가 있는 동안의 추가 시간

        readonly string layoutId;
        readonly string title;
        readonly string body;
        readonly string boxText;
        readonly string goText;
        readonly string laterText;
        readonly Action<string, bool, bool> onAnswer; // (제안 id, 맞추기?, 다음부터 조용히?)
        readonly Action<string> onExpire;
        readonly Font titleFont, bodyFont, uiFont;
        readonly float s;
        readonly Timer timer = new Timer { Interval = 250 };
        Rectangle goRect, laterRect, boxRect, iconRect, titleRect, bodyRect;
        bool ticked, hoverGo, hoverLater;
        DateTime expireAt;

        public static void Show(string layoutId, string name,
                                Action<string, bool, bool> onAnswer, Action<string> onExpire)
        {
            try
            {
                // An earlier prompt is closed without calling either of its callbacks.
                Dismiss();
                current = new SuggestionToast(layoutId, name, onAnswer, onExpire);
                current.Show();
            }
            catch (Exception e) { Log.Write("suggestion toast error: " + e.Message); }
        }

        public static void Dismiss()
        {
            // Clears the slot before closing, so the closing prompt's Dispose finds nothing of its
            // own to clear.
            var c = current;
            current = null;
            if (c != null && !c.IsDisposed) c.Close();
        }

        SuggestionToast(string layoutId, string name,
                        Action<string, bool, bool> onAnswer, Action<string> onExpire)
        {
            this.layoutId = layoutId;
            this.onAnswer = onAnswer;
            this.onExpire = onExpire;
            title = L.T(name + " 배치로 맞출까요?", "Switch to the " + name + " layout?");
            body = L.T("저장할 때와 같은 모니터가 연결됐어요.",
                       "The same monitors you saved it with are connected.");
            boxText = L.T("다음부터 묻지 않고 바로 맞추기", "Next time, switch without asking");
            goText = L.T("맞추기", "Switch");
            laterText = L.T("이번엔 그냥 둘게요", "Not now");

            // 주 모니터의 배율을 따른다.
            var all = Displays.All();
            // Every size follows the primary display's scale, or 1 when no display is listed.
            Display d = all.FirstOrDefault(x => x.Primary) ?? all.FirstOrDefault();
            s = d != null ? d.Scale : 1f;
            // Scales a design length and rounds it; at scale 1.25, px(360) is 450, and px(14) is
            // 17.5, which Math.Round turns into 18 by rounding to even.
            Func<int, int> px = v => (int)Math.Round(v * s);

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            TopMost = true;
            DoubleBuffered = true;
            BackColor = Color.White;
            ForeColor = Color.Black;

            titleFont = new Font("Malgun Gothic", 13f * s, FontStyle.Bold, GraphicsUnit.Pixel);
            bodyFont = new Font("Malgun Gothic", 12f * s, FontStyle.Regular, GraphicsUnit.Pixel);
            uiFont = new Font("Malgun Gothic", 12f * s, FontStyle.Regular, GraphicsUnit.Pixel);

            int width = px(360), height = px(136), buttonHeight = px(28);
            int goW = Math.Max(px(84), TextRenderer.MeasureText(goText, uiFont).Width + px(24));
            int laterW = Math.Max(px(84), TextRenderer.MeasureText(laterText, uiFont).Width + px(24));
            // Widens the prompt when the button captions need it: two 14 px margins, the 6 px gap,
            // both buttons and the 56 px left column; 84 and 100 px buttons at scale 1 sum to 274,
            // so width stays 360.
            width = Math.Max(width, px(14) + laterW + px(6) + goW + px(14) + px(56));
            // The buttons are anchored to the bottom-right corner. Decline sits 6 px to the left
            // of accept, and both are buttonHeight tall.
            goRect = new Rectangle(width - px(14) - goW, height - px(12) - buttonHeight, goW, buttonHeight);
            laterRect = new Rectangle(goRect.X - px(6) - laterW, goRect.Y, laterW, buttonHeight);
            // Title, body and checkbox rows start at the 56 px column and stop 14 px short of the
            // right edge, hence width minus 70.
            iconRect = new Rectangle(px(14), px(14), px(32), px(32));
            titleRect = new Rectangle(px(56), px(13), width - px(70), px(18));
            bodyRect = new Rectangle(px(56), px(33), width - px(70), px(32));
            boxRect = new Rectangle(px(56), px(68), width - px(70), px(18));

            var wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            // Placed 12 px in from the bottom-right of the primary working area, which excludes
            // the taskbar.
            Bounds = new System.Drawing.Rectangle(wa.Right - width - px(12), wa.Bottom - height - px(12), width, height);
            timer.Tick += (o, e) => Tick();
        }

        protected override bool ShowWithoutActivation { get { return true; } }   // 절대 포커스를 받지 않는다
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= (int)(0x00000080L /*WS_EX_TOOLWINDOW*/ | 0x08000000L /*WS_EX_NOACTIVATE*/ | 0x00000008L /*WS_EX_TOPMOST*/);
                return cp;
            }
        }
        protected override void WndProc(ref Message m)
        {
            // 버튼 클릭이 창을 활성화해 앞으로 튀어나오는 것을 막는다.
            const int WM_MOUSEACTIVATE = 0x0021, MA_NOACTIVATE = 3;
            // Skipping the base call keeps the window inactive while the click still reaches
            // OnMouseUp.
            if (m.Msg == WM_MOUSEACTIVATE) { m.Result = (IntPtr)MA_NOACTIVATE; return; }
            base.WndProc(ref m);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            expireAt = DateTime.Now.AddSeconds(Lifetime);
            timer.Start();
        }

        void Tick()
        {
            // Checked only on each 250 ms tick, so expiry can land up to a quarter second late.
            if (DateTime.Now < expireAt) return;
            // 커서가 토스트 위에 있으면 떠나가지 않는다 — 다 읽고
            // 결정하려는 사람에게서 버튼을 치우지 않는다.
            if (ClientRectangle.Contains(PointToClient(Control.MousePosition)))
            {
                // Each tick with the cursor over the prompt pushes expiry 5 s ahead, so it stays
                // while hovered and closes within about 5 s of the cursor leaving.
                expireAt = DateTime.Now.AddSeconds(Extra);
                return;
            }

            Log.Write("layout suggestion timed out");
            string id = layoutId;
            // The slot is cleared before Close, and onExpire runs after the window is gone, with
            // its exceptions logged.
            if (ReferenceEquals(current, this)) current = null;
            Close();
            try { onExpire(id); }
            catch (Exception e) { Log.Write("suggestion expire error: " + e.Message); }
        }

        void Answer(bool apply)
        {
            string id = layoutId;
            // The checkbox is read at click time, and its state is passed with either choice.
            bool quiet = ticked;
            if (ReferenceEquals(current, this)) current = null;
            Close();
            try { onAnswer(id, apply, quiet); }
            catch (Exception e) { Log.Write("suggestion answer error: " + e.Message); }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool g = goRect.Contains(e.Location), l = laterRect.Contains(e.Location);
            if (g != hoverGo || l != hoverLater) { hoverGo = g; hoverLater = l; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hoverGo || hoverLater) { hoverGo = hoverLater = false; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a left-button release counts; Switch is tested first, and a click anywhere in
            // the checkbox row, label included, toggles it.
            if (e.Button != MouseButtons.Left) return;
            if (goRect.Contains(e.Location)) { Answer(true); return; }
            if (laterRect.Contains(e.Location)) { Answer(false); return; }
            if (boxRect.Contains(e.Location)) { ticked = !ticked; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            using (var frame = new Pen(Color.FromArgb(200, 200, 200)))
                g.DrawRectangle(frame, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            // A failure to draw the app icon is ignored so the text and buttons still paint.
            try { g.DrawIcon(TrayApp.AppIcon, iconRect); } catch { }

            TextRenderer.DrawText(g, title, titleFont, titleRect, ForeColor,
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, body, bodyFont, bodyRect, Color.FromArgb(90, 90, 90),
                TextFormatFlags.WordBreak);

            var box = System.Windows.Forms.CheckBoxRenderer.GetGlyphSize(g,
                ticked ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal
                       : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            // Centres the glyph in the row; with an 18 px row and a 13 px glyph, integer division
            // puts it 2 px down.
            var boxPoint = new Point(boxRect.X, boxRect.Y + (boxRect.Height - box.Height) / 2);
            System.Windows.Forms.CheckBoxRenderer.DrawCheckBox(g, boxPoint,
                ticked ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal
                       : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            int gap = (int)(6f * s);
            // The label starts a scaled 6 px after the glyph, takes the rest of the row and ends
            // in an ellipsis if too long.
            var labelRect = new Rectangle(boxPoint.X + box.Width + gap,
                boxRect.Y, boxRect.Width - box.Width - gap, boxRect.Height);
            TextRenderer.DrawText(g, boxText, bodyFont, labelRect, ForeColor,
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            ButtonRenderer.DrawButton(g, laterRect, laterText, uiFont, false, hoverLater
                ? System.Windows.Forms.VisualStyles.PushButtonState.Hot
                : System.Windows.Forms.VisualStyles.PushButtonState.Normal);
            // Switch uses the Default push-button state when not hovered, setting it apart from
            // Not now as the default choice.
            ButtonRenderer.DrawButton(g, goRect, goText, uiFont, false, hoverGo
                ? System.Windows.Forms.VisualStyles.PushButtonState.Hot
                : System.Windows.Forms.VisualStyles.PushButtonState.Default);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                titleFont.Dispose(); bodyFont.Dispose(); uiFont.Dispose();
            }
            if (ReferenceEquals(current, this)) current = null;
            base.Dispose(disposing);
        }
    }
}
