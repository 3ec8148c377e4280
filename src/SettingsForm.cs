/*
 * Builds a fixed-size dialog that works only through the delegates it is given: it reads shortcuts
 * and layouts through them and passes every rename, clear, delete, auto-apply toggle and new key
 * back out. Positions and sizes are in 96-dpi pixels scaled by S, and the layout rows are rebuilt
 * whole inside their own panel each time the layouts change. Clicking a shortcut button starts
 * recording: the owner is told through setRecording, ProcessCmdKey takes the next combination that
 * has a modifier, and Esc, Clear, Delete or closing ends the recording. keyButtons and
 * clearButtons map shortcut names to their buttons so that RefreshKeys can repaint them all from a
 * fresh read of keys.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MonitorAlign
{
    /// <summary>
    /// Shortcut settings and layout management. Shortcuts are keyed "align", "undo" and
    /// "layout.&lt;id&gt;"; clicking one records the next key combination that has a modifier.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// Read again on each RefreshKeys, so the buttons always show the owner's current
        /// assignments rather than a copy.
        /// </summary>
        readonly Func<Dictionary<string, HotKeySpec>> keys;
        /// <summary>
        /// Returns false when the combination could not be registered, which shows the
        /// taken-by-another-app message.
        /// </summary>
        readonly Func<string, HotKeySpec, bool> setKey;
        readonly Action<bool> setRecording;
        readonly Func<IEnumerable<SavedLayout>> layouts;
        readonly Action<string> clearKey;
        /// <summary>
        /// Returns false when the name is refused, and the box then goes back to the last accepted
        /// name.
        /// </summary>
        readonly Func<string, string, bool> rename;
        readonly Action<string> delete;
        readonly Action<string, bool> setAutoApply;

        /// <summary>
        /// Holds the two fixed shortcut buttons and one button per layout row; the layout entries
        /// are dropped on each rebuild so no disposed button is touched afterwards.
        /// </summary>
        readonly Dictionary<string, Button> keyButtons = new Dictionary<string, Button>();
        readonly Dictionary<string, Button> clearButtons = new Dictionary<string, Button>();
        readonly Func<int, int> S;
        readonly int width, pad;
        readonly Panel rows;
        readonly Label status;
        readonly Button close;
        readonly string hint;
        /// <summary>
        /// Null while not recording; otherwise the shortcut name that the next key combination will
        /// be assigned to.
        /// </summary>
        string recordingName;

        public SettingsForm(Func<Dictionary<string, HotKeySpec>> keys, Func<string, HotKeySpec, bool> setKey,
            Action<bool> setRecording, Func<IEnumerable<SavedLayout>> layouts, Action<string> clearKey,
            Func<string, string, bool> rename, Action<string> delete, Action<string, bool> setAutoApply)
        {
            this.keys = keys;
            this.setKey = setKey;
            this.setRecording = setRecording;
            this.layouts = layouts;
            this.clearKey = clearKey;
            this.rename = rename;
            this.delete = delete;
            this.setAutoApply = setAutoApply;

            // Scale from 96 dpi; at 144 dpi k is 1.5, so S(664) = 996 and S(20) = 30.
            float k = DeviceDpi / 96f;
            S = v => (int)Math.Round(v * k);

            Text = L.T("MonitorAlign 설정", "MonitorAlign Settings");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Scaling is done by hand through S, so automatic scaling is off to keep sizes from
            // being scaled twice.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Malgun Gothic", 9F);
            ShowIcon = true; Icon = TrayApp.AppIcon;

            width = S(664); pad = S(20);
            int y = S(16);
            y = Heading(L.T("단축키", "Shortcuts"), y);
            // The two fixed shortcuts, each a label and a key button on a row 34 scaled pixels
            // high.
            foreach (var row in new[] { new[] { "align", L.T("모니터 정렬하기", "Align monitors") },
                                        new[] { "undo", L.T("되돌리기", "Undo") } })
            {
                Controls.Add(new Label { Text = row[1], Location = new Point(pad, y + S(6)), AutoSize = true });
                var b = KeyButton(row[0]);
                b.Location = new Point(pad + S(180), y);
                Controls.Add(b);
                y += S(34);
            }
            y += S(12);
            y = Heading(L.T("저장한 배치", "Saved layouts"), y);
            Controls.Add(new Label { Text = L.T("이름을 고친 뒤 Enter를 누르면 바뀌어요.", "Edit a name and press Enter to rename the layout."),
                                     Location = new Point(pad, y), AutoSize = true, ForeColor = SystemColors.GrayText });
            y += S(24);

            // Only the layout rows go in this panel, so BuildRows can dispose its contents without
            // touching the fixed controls.
            rows = new Panel { Location = new Point(pad, y), AutoScroll = true };
            Controls.Add(rows);

            hint = L.T("단축키 버튼을 누른 뒤 새 키 조합을 누르세요.", "Click a shortcut, then press the new key combination.");
            status = new Label { Text = hint, AutoSize = false, Size = new Size(width, S(40)), ForeColor = SystemColors.GrayText };
            Controls.Add(status);
            close = new Button { Text = L.T("닫기", "Close"), Size = new Size(S(90), S(30)) };
            close.Click += (o, e) => Close();
            Controls.Add(close);
            // Esc closes the window, except while recording, where it cancels the recording
            CancelButton = close;

            // Must come after status and close exist, because BuildRows positions them below the
            // panel and sizes the window.
            BuildRows();
        }

        /// <summary>
        /// Returns the y where the next control goes, 28 scaled pixels below the heading.
        /// </summary>
        int Heading(string text, int y)
        {
            Controls.Add(new Label { Text = text, Location = new Point(pad, y), AutoSize = true,
                                     Font = new Font("Malgun Gothic", 10F, FontStyle.Bold) });
            return y + S(28);
        }

        /// <summary>
        /// Only creates and registers the button; its text comes from RefreshKeys.
        /// </summary>
        Button KeyButton(string name)
        {
            var b = new Button { Size = new Size(S(170), S(28)) };
            b.Click += (o, e) => StartRecording(name);
            keyButtons[name] = b;
            return b;
        }

        /// <summary>Rebuilds the layout rows when layouts change elsewhere.</summary>
        public void ReloadLayouts()
        {
            // Deferred, so a row whose own button or box caused the change is not disposed
            // inside its event
            if (IsHandleCreated) BeginInvoke(new Action(BuildRows));
            else BuildRows();
        }

        void BuildRows()
        {
            // A deferred rebuild can arrive after the window has closed, and then there is nothing
            // to build.
            if (IsDisposed) return;
            // ToList copies the matching names first, since the dictionaries are changed inside
            // the loop.
            foreach (var name in keyButtons.Keys.Where(n => n.StartsWith("layout.", StringComparison.Ordinal)).ToList())
            {
                keyButtons.Remove(name);
                clearButtons.Remove(name);
            }
            // Disposing a control removes it from rows.Controls, so the list is copied before the
            // loop.
            foreach (var c in rows.Controls.Cast<Control>().ToList()) c.Dispose();

            var list = layouts().ToList();
            int rowH = S(34), y = 0;
            foreach (var l in list)
            {
                // Each row captures its own copies; current moves to the accepted name after a
                // rename so later commits compare against it.
                string lid = l.Id, key = "layout." + l.Id, current = l.Name;
                var box = new TextBox { Text = l.Name, Location = new Point(0, y + S(3)), Width = S(170) };
                // Runs on both Enter and Leave; after Enter has renamed, the Leave that follows
                // finds name equal to current and does nothing.
                Action commit = () =>
                {
                    var name = box.Text.Trim();
                    if (name == current) return;
                    if (rename(lid, name))
                    {
                        current = name;
                        ShowStatus(hint, false);
                    }
                    else
                    {
                        box.Text = current;
                        ShowStatus(L.T("이 이름은 쓸 수 없어요. 비어 있거나 이미 있는 이름이에요.",
                                       "That name can't be used: it is empty or already taken."), true);
                    }
                };
                // SuppressKeyPress keeps the Enter press from reaching the text box after the
                // commit.
                box.KeyDown += (o, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; commit(); } };
                box.Leave += (o, e) => commit();

                var shortcut = KeyButton(key);
                shortcut.Location = new Point(S(180), y);
                var clear = new Button { Text = L.T("지우기", "Clear"), Location = new Point(S(356), y), Size = new Size(S(64), S(28)) };
                clear.Click += (o, e) =>
                {
                    // Recording is ended first so the owner gets setRecording(false) before the
                    // key is cleared.
                    StopRecording();
                    clearKey(key);
                    RefreshKeys();
                    ShowStatus(hint, false);
                };
                clearButtons[key] = clear;

                var auto = new CheckBox { Text = L.T("묻지 않고 바로 맞추기", "Switch automatically"), Checked = l.AutoApply,
                                          Location = new Point(S(430), y + S(4)), Size = new Size(S(160), S(22)) };
                // The handler is attached after Checked is set in the initializer, so building a
                // row never calls setAutoApply.
                auto.CheckedChanged += (o, e) => setAutoApply(lid, auto.Checked);

                var del = new Button { Text = L.T("삭제", "Delete"), Location = new Point(S(596), y), Size = new Size(S(68), S(28)) };
                del.Click += (o, e) =>
                {
                    StopRecording();
                    // delete is called only when the dialog is confirmed; cancelling leaves the
                    // layout and its shortcut.
                    if (ConfirmDialog.Ask(this,
                            L.T("'" + current + "' 배치를 지울까요? 이 배치의 단축키도 함께 지워져요.",
                                "Delete the layout \"" + current + "\"? Its shortcut is removed too."),
                            L.T("삭제", "Delete"), L.T("취소", "Cancel")))
                        delete(lid);
                };
                rows.Controls.AddRange(new Control[] { box, shortcut, clear, auto, del });
                y += rowH;
            }
            // With no layouts the panel holds just this label, sized to one row.
            if (list.Count == 0)
            {
                rows.Controls.Add(new Label { Text = L.T("저장한 배치가 없어요. 트레이 메뉴의 '저장한 배치 > 지금 배치 저장…'으로 저장할 수 있어요.",
                                                         "No saved layouts yet. Save one with Saved Layouts > Save Current Layout… in the tray menu."),
                                              Location = new Point(0, S(6)), Size = new Size(width, S(24)) });
            }

            // Up to six rows show at once; more scroll
            int shown = Math.Min(Math.Max(list.Count, 1), 6);
            // With 8 layouts the panel is 6 rows tall and widened by the scrollbar; with 0 it is
            // one row tall for the label.
            rows.Size = new Size(width + (list.Count > 6 ? SystemInformation.VerticalScrollBarWidth : 0), shown * rowH);
            // Status, Close and the window size follow the panel, so they are recomputed on every
            // rebuild.
            int bottom = rows.Bottom + S(10);
            status.Location = new Point(pad, bottom);
            close.Location = new Point(pad + width - close.Width, status.Bottom + S(6));
            ClientSize = new Size(rows.Right + pad, close.Bottom + S(16));
            // The new row buttons have no text until this fills them in.
            RefreshKeys();
        }

        void RefreshKeys()
        {
            var all = keys();
            foreach (var kv in keyButtons)
            {
                HotKeySpec spec;
                bool has = all.TryGetValue(kv.Key, out spec);
                // The button being recorded shows a prompt in place of its current combination.
                kv.Value.Text = kv.Key == recordingName ? L.T("키를 누르세요…", "Press keys…")
                              : has ? spec.Display : L.T("단축키 없음", "No shortcut");
                Button clear;
                // Only layout rows have a Clear button, and it is enabled only when a shortcut is
                // assigned.
                if (clearButtons.TryGetValue(kv.Key, out clear)) clear.Enabled = has;
            }
        }

        void ShowStatus(string text, bool problem)
        {
            status.Text = text;
            status.ForeColor = problem ? Color.Firebrick : SystemColors.GrayText;
        }

        /// <summary>
        /// Moving from one shortcut button to another while recording keeps hotkeys released and
        /// just changes the target.
        /// </summary>
        void StartRecording(string name)
        {
            // The global hotkeys are released while recording, so the keys reach this window
            if (recordingName == null) setRecording(true);
            recordingName = name;
            ShowStatus(L.T("새 단축키를 누르세요. Ctrl, Alt, Shift 중 하나 이상을 함께 눌러야 해요 · Esc 취소",
                           "Press the new shortcut, with at least one of Ctrl, Alt or Shift · Esc to cancel"), false);
            RefreshKeys();
        }

        /// <summary>
        /// Does nothing when not recording, so it is safe on every Clear, Delete and close.
        /// </summary>
        void StopRecording()
        {
            if (recordingName == null) return;
            recordingName = null;
            setRecording(false);
            RefreshKeys();
        }

        // Every key press reaches this first, before buttons or Esc/Enter handling see it
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Outside recording, Esc still reaches the CancelButton and closes the form.
            if (recordingName == null) return base.ProcessCmdKey(ref msg, keyData);
            // keyData carries the modifier bits as well; the mask keeps only the key itself.
            var code = keyData & Keys.KeyCode;
            if (code == Keys.Escape)
            {
                StopRecording();
                ShowStatus(hint, false);
                return true;
            }
            // Only Ctrl, Alt and Shift are turned into modifiers; other modifier keys are not
            // recorded.
            uint mods = ((keyData & Keys.Control) != 0 ? HotKeySpec.MOD_CONTROL : 0)
                      | ((keyData & Keys.Alt) != 0 ? HotKeySpec.MOD_ALT : 0)
                      | ((keyData & Keys.Shift) != 0 ? HotKeySpec.MOD_SHIFT : 0);
            // A lone modifier or a key without one: keep waiting for a full combination
            if (!HotKeySpec.Valid(mods, code)) return true;

            // For example Ctrl+Shift+F9 gives MOD_CONTROL | MOD_SHIFT with Keys.F9.
            var spec = new HotKeySpec(mods, code);
            var name = recordingName;
            // setKey ends the recording itself and registers the keys again
            recordingName = null;
            // The failure message is shown but the recording stays ended; the user clicks the
            // button again to retry.
            bool ok = setKey(name, spec);
            RefreshKeys();
            if (ok) ShowStatus(L.T("새 단축키: " + spec.Display, "New shortcut: " + spec.Display), false);
            else ShowStatus(L.T(spec.Display + " 단축키를 다른 앱이 쓰고 있어요. 다른 조합을 골라 주세요.",
                                "Another app is already using " + spec.Display + ". Pick a different combination."), true);
            // Every key is swallowed while recording, so Enter, Space or Esc never press a button
            // or close the form.
            return true;
        }

        /// <summary>
        /// Closing mid-recording still calls setRecording(false), so the global hotkeys are not
        /// left released.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            StopRecording();
            base.OnFormClosing(e);
        }
    }
}
