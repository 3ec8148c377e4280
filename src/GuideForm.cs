/*
 * Builds a fixed-size help window by stacking word-wrapped labels from top to bottom. Each label
 * goes at a running y coordinate that the add helper advances. Below them come a two-row shortcut
 * table and a button row, whose position sets the final client height. Sizes are scaled by hand
 * from 96-DPI values, since automatic scaling is switched off. The two shortcut values are kept in
 * fields so SetShortcuts can change their text later without rebuilding the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MonitorAlign
{
    /// <summary>
    /// "How to use": the align steps as the overlays and the confirm dialog present them, undo,
    /// saved layouts, and the current shortcuts.
    /// </summary>
    internal sealed class GuideForm : Form
    {
        readonly Label alignLabel, undoLabel;

        public GuideForm(HotKeySpec alignKey, HotKeySpec undoKey, Action startAlign, Action openSettings)
        {
            // Scale factor from the window's DPI: at 144 DPI k is 1.5, so S(20) rounds to 30
            // pixels.
            float k = DeviceDpi / 96f;
            Func<int, int> S = v => (int)Math.Round(v * k);

            Text = L.T("MonitorAlign 사용법", "How to use MonitorAlign");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // All sizing goes through S, so WinForms must not scale the controls a second time.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Malgun Gothic", 9F);
            ShowIcon = true; Icon = TrayApp.AppIcon;
            TopMost = true;

            var bold = new Font("Malgun Gothic", 10F, FontStyle.Bold);
            // y is the top of the next control; every add call reads it and returns the next one.
            int width = S(440), pad = S(20), y = S(16);
            // Each text is measured at the window width with word wrap, so it grows down, not across
            Func<string, Font, int, int> add = (text, font, gap) =>
            {
                int h = TextRenderer.MeasureText(text, font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height;
                // The label is S(4) taller than the measured text, but the returned y counts only
                // the text height plus the gap.
                Controls.Add(new Label { Text = text, Font = font, Location = new Point(pad, y), Size = new Size(width, h + S(4)), AutoSize = false });
                return y + h + gap;
            };

            y = add(L.T("모니터 경계 맞추기", "Aligning two monitors"), bold, S(6));
            y = add(L.T("트레이 메뉴의 '모니터 정렬하기…'나 아래 단축키로 시작해요. 모니터가 두 대일 때 쓸 수 있어요.",
                        "Start with \"Align monitors…\" in the tray menu or the shortcut below. It works with exactly two monitors."), Font, S(6));
            y = add(L.T("① 한 화면에서 다른 화면으로 넘어갈 자리를 클릭하세요. 가장자리 근처를 누르면 가장 가까운 끝이 연결점이 돼요.",
                        "① On one screen, click where you want to cross to the other screen. The closest edge becomes the connection point."), Font, S(4));
            y = add(L.T("② 다른 화면에서 들어올 자리를 클릭하세요.",
                        "② On the other screen, click where you want to come in."), Font, S(4));
            y = add(L.T("③ 확인 창에서 '예'를 누르면 클릭한 두 점이 맞닿게 이어져요. Esc를 누르면 취소돼요.",
                        "③ Confirm, and the two edges meet with the points you clicked touching. Esc cancels."), Font, S(14));
            y = add(L.T("되돌리기", "Undo"), bold, S(6));
            y = add(L.T("마지막 정렬이나 배치 적용은 트레이 메뉴의 '되돌리기'나 아래 단축키로 되돌릴 수 있어요.",
                        "Undo the last align or layout switch with \"Undo\" in the tray menu or the shortcut below."), Font, S(14));
            y = add(L.T("저장한 배치", "Saved layouts"), bold, S(6));
            y = add(L.T("'저장한 배치 > 지금 배치 저장…'으로 지금 모니터 배치를 저장하고, 같은 메뉴에서 골라 다시 맞출 수 있어요.",
                        "Save the current arrangement with Saved Layouts > Save Current Layout…, and switch back to it from the same menu."), Font, S(14));
            y = add(L.T("단축키", "Shortcuts"), bold, S(6));

            // Both shortcut values sit S(160) right of their captions, so they line up as a
            // column; the captions are moved down S(1) to sit level with the bold values.
            alignLabel = new Label { Location = new Point(pad + S(160), y), AutoSize = true, Font = bold };
            Controls.Add(new Label { Text = L.T("모니터 정렬하기", "Align monitors"), Location = new Point(pad, y + S(1)), AutoSize = true });
            Controls.Add(alignLabel);
            y += S(26);
            undoLabel = new Label { Location = new Point(pad + S(160), y), AutoSize = true, Font = bold };
            Controls.Add(new Label { Text = L.T("되돌리기", "Undo"), Location = new Point(pad, y + S(1)), AutoSize = true });
            Controls.Add(undoLabel);
            y += S(40);
            // Must run after both value labels exist, since it writes their Text.
            SetShortcuts(alignKey, undoKey);

            var align = new Button { Text = L.T("지금 정렬하기", "Align now"), Location = new Point(pad, y), Size = new Size(S(120), S(30)) };
            align.Click += (o, e) => startAlign();
            var settings = new Button { Text = L.T("단축키 설정…", "Shortcut settings…"), Location = new Point(align.Right + S(8), y), Size = new Size(S(140), S(30)) };
            settings.Click += (o, e) => openSettings();
            var close = new Button { Text = L.T("닫기", "Close"), Size = new Size(S(90), S(30)) };
            // Right-aligned, so its right edge meets the text column's right edge at pad + width.
            close.Location = new Point(pad + width - close.Width, y);
            close.Click += (o, e) => Close();
            Controls.Add(align); Controls.Add(settings); Controls.Add(close);
            // Esc closes the dialog, the same as clicking Close.
            CancelButton = close;
            // The height follows the last y, so the window fits however tall the wrapped texts
            // measured.
            ClientSize = new Size(width + 2 * pad, y + close.Height + S(16));
        }

        public void SetShortcuts(HotKeySpec align, HotKeySpec undo)
        {
            // Display gives text such as "Ctrl+Alt+Shift+M", and the AutoSize labels resize to fit
            // it.
            alignLabel.Text = align.Display;
            undoLabel.Text = undo.Display;
        }
    }
}
