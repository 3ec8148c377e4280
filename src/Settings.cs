/*
 * Keeps the app's user settings as values under a per-user registry key, along with the per-user
 * Run entry for starting with Windows, and also holds the localized UI text and two small modal
 * dialogs. Reads go through Get, which swallows errors and yields null, so each property supplies
 * its own default. Writes go through Set, which creates the key on demand and logs failures
 * instead of throwing. L picks Korean or English text from the UI culture, and both dialogs use it
 * along with the same DPI scaling and the same right-aligned OK and Cancel button layout.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;

namespace MonitorAlign
{
    /// <summary>User settings in the registry (HKCU — no admin needed).</summary>
    internal static class Settings
    {
        const string KeyPath = @"Software\MonitorAlign";
        const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "MonitorAlign";

        /// <summary>
        /// A missing key, a missing value or any registry error all return null, and callers then
        /// fall back to their own defaults.
        /// </summary>
        static object Get(string name) { try { using (var k = Registry.CurrentUser.OpenSubKey(KeyPath)) return k == null ? null : k.GetValue(name); } catch { return null; } }
        /// <summary>
        /// CreateSubKey opens or creates the key, so the first write works on a fresh profile; on
        /// error the failure is logged and the value is dropped.
        /// </summary>
        static void Set(string name, object value) { try { using (var k = Registry.CurrentUser.CreateSubKey(KeyPath)) k.SetValue(name, value); } catch (Exception e) { Log.Write("settings write failed " + name + ": " + e.Message); } }

        /// <summary>
        /// Parse receives the stored text, or null when it is absent or not a string, together with
        /// the default to use.
        /// </summary>
        public static HotKeySpec AlignKey { get { return HotKeySpec.Parse(Get("AlignHotKey") as string, HotKeySpec.DefaultAlign); } set { Set("AlignHotKey", value.Serialize()); } }
        public static HotKeySpec UndoKey  { get { return HotKeySpec.Parse(Get("UndoHotKey") as string, HotKeySpec.DefaultUndo); } set { Set("UndoHotKey", value.Serialize()); } }

        /// <summary>
        /// Only a stored nonzero DWORD counts as shown; an absent value or a value of any other
        /// type reads as false.
        /// </summary>
        public static bool GuideShown { get { var v = Get("GuideShown"); return v is int && (int)v != 0; } set { Set("GuideShown", value ? 1 : 0); } }

        // ---- saved monitor layouts ----
        public static string LayoutsJson { get { return Get("Layouts") as string; } set { Set("Layouts", value ?? ""); } }
        // raw text of a file we loaded but could not read
        public static string LayoutsUnreadable { set { Set("LayoutsUnreadable", value ?? ""); } }
        // ask before applying a suggested layout
        public static bool SuggestLayouts { get { object v = Get("SuggestLayouts"); return !(v is int) || (int)v != 0; } set { Set("SuggestLayouts", value ? 1 : 0); } }

        // the support feed document, cached
        public static string SupportFeed { get { return Get("SupportFeed") as string; } set { Set("SupportFeed", value ?? ""); } }
        /// <summary>
        /// A null value is written as an empty string, since RegistryKey.SetValue rejects null.
        /// </summary>
        public static string LastUpdateCheck { get { return Get("LastUpdateCheck") as string; } set { Set("LastUpdateCheck", value ?? ""); } }

        // optional per-layout recall hotkey, keyed by layout id
        public static HotKeySpec LayoutHotKey(string layoutId) { return HotKeySpec.Parse(Get("LayoutHotKey." + layoutId) as string, null); }
        /// <summary>
        /// Each layout gets its own value named "LayoutHotKey." plus the layout id, so the id must
        /// stay the same for the hotkey to follow its layout.
        /// </summary>
        public static void SetLayoutHotKey(string layoutId, HotKeySpec spec) { Set("LayoutHotKey." + layoutId, spec.Serialize()); }
        public static void RemoveLayoutHotKey(string layoutId)
        {
            try
            {
                // Opened writable but without creating the key; nothing happens when the key or
                // the value is absent.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath, true))
                    if (k != null && k.GetValue("LayoutHotKey." + layoutId) != null) k.DeleteValue("LayoutHotKey." + layoutId, false);
            }
            catch (Exception e) { Log.Write("settings delete failed LayoutHotKey." + layoutId + ": " + e.Message); }
        }

        public static bool AutoStart
        {
            get
            {
                try
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(RunPath))
                    {
                        string v = k == null ? null : k.GetValue(RunName) as string;
                        // Autostart reads as on only when the trimmed Run value matches this
                        // executable's quoted path, ignoring case; an entry that points at another
                        // copy reads as off.
                        return v != null && string.Equals(v.Trim(), RunCommand, StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch { return false; }
            }
            set
            {
                try
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(RunPath))
                    {
                        // Turning on writes the quoted path. Turning off deletes only an existing
                        // value, so on a clean profile it does nothing beyond ensuring the Run key
                        // exists.
                        if (value) k.SetValue(RunName, RunCommand);
                        else if (k.GetValue(RunName) != null) k.DeleteValue(RunName, false);
                    }
                    Log.Write("autostart " + (value ? "on" : "off"));
                }
                catch (Exception e) { Log.Write("autostart change failed: " + e.Message); }
            }
        }
        /// <summary>
        /// The path is quoted so a path containing spaces runs as one command; the getter compares
        /// against this same string.
        /// </summary>
        static string RunCommand { get { return "\"" + Application.ExecutablePath + "\""; } }
    }

    /// UI strings: auto-localized by OS language.
    public static class L
    {
        public static bool IsKorean(string twoLetterIsoLanguageName)
        {
            // Null or padded input is accepted: " KO " counts as Korean, while null does not.
            return string.Equals((twoLetterIsoLanguageName ?? "").Trim(), "ko", StringComparison.OrdinalIgnoreCase);
        }

        static string SafeUiLanguage()
        {
            // If reading the UI culture throws, English is assumed.
            try { return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; }
            catch { return "en"; }
        }

        /// <summary>
        /// Set from the UI language when L is first used; assigning it later switches every
        /// subsequent T call.
        /// </summary>
        public static bool Korean { get; set; } = IsKorean(SafeUiLanguage());
        public static string T(string ko, string en) { return Korean ? ko : en; }
        public static string Side(Side s)
        {
            switch (s)
            {
                case MonitorAlign.Side.Top:    return T("위쪽", "top");
                case MonitorAlign.Side.Bottom: return T("아래쪽", "bottom");
                case MonitorAlign.Side.Left:   return T("왼쪽", "left");
                // Right and any unlisted value both map to the right-hand text.
                default:                       return T("오른쪽", "right");
            }
        }
        public static string SupportUrl(bool korean)
        {
            return korean ? "https://app-support.example/sideproject/support" : "https://app-support.example/sideproject/support/en";
        }
        public static string SupportUrl() { return SupportUrl(Korean); }

        public enum Tail { Separator, Support, Quit }

        /// <summary>
        /// With support enabled, the menu tail is separator, support, separator, quit; otherwise it
        /// is just separator, quit.
        /// </summary>
        public static Tail[] MenuTail(bool support)
        {
            return support ? new[] { Tail.Separator, Tail.Support, Tail.Separator, Tail.Quit }
                           : new[] { Tail.Separator, Tail.Quit };
        }

        public static string TailTitle(Tail item, bool korean)
        {
            switch (item)
            {
                case Tail.Support: return korean ? "이 앱 후원하기…" : "Support This App…";
                case Tail.Quit:    return korean ? "MonitorAlign 종료" : "Quit MonitorAlign";
                // Separators have no title, so callers get null for them.
                default:           return null;
            }
        }
    }

    /// "Save Current Layout" asks for a name instead of guessing one.
    internal sealed class SaveLayoutDialog : Form
    {
        /// <summary>
        /// Returns null when the dialog is cancelled; blank or whitespace-only input falls back to
        /// defaultName, and otherwise the trimmed text is returned.
        /// </summary>
        public static string Ask(string defaultName, bool ambiguous)
        {
            // The owner form is closed once the dialog returns and is disposed by the using block.
            using (Form owner = TrayApp.TopmostOwner())
            using (var d = new SaveLayoutDialog(defaultName, ambiguous))
            {
                DialogResult r = d.ShowDialog(owner);
                owner.Close();
                if (r != DialogResult.OK) return null;
                string typed = d.box.Text.Trim();
                return typed.Length == 0 ? defaultName : typed;
            }
        }

        readonly TextBox box;
        readonly string placeholder;

        SaveLayoutDialog(string defaultName, bool ambiguous)
        {
            // Sizes are given in 96-DPI units and scaled by the form's DPI: at 144 DPI k is 1.5,
            // so S(400) is 600 pixels. AutoScaleMode None stops WinForms from scaling them a
            // second time.
            float k = DeviceDpi / 96f;
            Func<int, int> S = v => (int)Math.Round(v * k);

            Text = L.T("지금 배치 저장", "Save Current Layout");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            Font = new System.Drawing.Font("Malgun Gothic", 9F);
            ShowIcon = true; Icon = TrayApp.AppIcon;
            TopMost = true;

            placeholder = L.T("예: 집, 사무실", "e.g. Home, Office");
            int width = S(400), pad = S(20), y = S(18);
            string question = L.T("이 배치를 뭐라고 부를까요?", "What should we call this layout?");
            if (ambiguous) question += "\n\n" + L.T("똑같은 모니터가 여러 대라 맞출 때 서로 바뀔 수 있어요. 이상하면 되돌리기를 눌러 주세요.",
                                                   "Some of these monitors are identical, so they may swap places when applied. If that happens, use Undo.");
            // The label is sized to the measured wrapped height at the fixed width, so the longer
            // ambiguity warning pushes the box and the buttons further down.
            int qh = TextRenderer.MeasureText(question, Font, new System.Drawing.Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height;
            Controls.Add(new Label { Text = question, Location = new System.Drawing.Point(pad, y),
                                     Size = new System.Drawing.Size(width, qh + S(4)), AutoSize = false });
            y += qh + S(14);

            box = new TextBox { Text = defaultName, Location = new System.Drawing.Point(pad, y), Width = width };
            // The placeholder message needs a native handle, so it is sent on HandleCreated; a
            // failure only loses the hint text.
            box.HandleCreated += delegate { try { Native.SendMessage(box.Handle, 0x1501, (IntPtr)1, placeholder); } catch { } };
            Controls.Add(box);
            y += box.Height + S(18);

            var ok = new Button { Text = L.T("저장", "Save"), DialogResult = DialogResult.OK, Size = new System.Drawing.Size(S(90), S(30)) };
            var cancel = new Button { Text = L.T("취소", "Cancel"), DialogResult = DialogResult.Cancel, Size = new System.Drawing.Size(S(90), S(30)) };
            // OK sits flush with the box's right edge, and Cancel sits 8 scaled pixels to its
            // left.
            ok.Location = new System.Drawing.Point(pad + width - ok.Width, y);
            cancel.Location = new System.Drawing.Point(ok.Left - S(8) - cancel.Width, y);
            Controls.Add(ok); Controls.Add(cancel);

            // Enter accepts the dialog and Escape cancels it.
            AcceptButton = ok; CancelButton = cancel;
            ClientSize = new System.Drawing.Size(width + 2 * pad, y + ok.Height + S(16));
            // Focusing the box and selecting all its text on Shown lets typing replace the default
            // name at once.
            Shown += delegate { box.Focus(); box.SelectAll(); };
        }
    }

    /// Yes/No asks, sized and placed like our other dialogs.
    internal static class ConfirmDialog
    {
        /// <summary>
        /// Returns true only when OK is chosen; Escape or closing the window counts as cancel. With
        /// no owner the dialog centres on the screen, otherwise it centres on the owner.
        /// </summary>
        public static bool Ask(IWin32Window owner, string message, string okText, string cancelText)
        {
            using (var d = new Form())
            {
                float k = d.DeviceDpi / 96f;
                Func<int, int> S = v => (int)Math.Round(v * k);
                d.Text = "MonitorAlign";
                d.FormBorderStyle = FormBorderStyle.FixedDialog;
                d.MaximizeBox = false; d.MinimizeBox = false;
                d.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                d.AutoScaleMode = AutoScaleMode.None;
                d.Font = new System.Drawing.Font("Malgun Gothic", 9F);
                d.ShowIcon = true; d.Icon = TrayApp.AppIcon;
                d.TopMost = true;

                int width = S(360), pad = S(20), y = S(18);
                // The message height is measured with wrapping at the fixed width, so a long
                // message grows the dialog rather than being clipped.
                int height = TextRenderer.MeasureText(message, d.Font, new System.Drawing.Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height;
                d.Controls.Add(new Label { Text = message, Location = new System.Drawing.Point(pad, y),
                                           Size = new System.Drawing.Size(width, height + S(4)), AutoSize = false });
                y += height + S(18);

                var ok = new Button { Text = okText, DialogResult = DialogResult.OK, Size = new System.Drawing.Size(S(96), S(30)) };
                var cancel = new Button { Text = cancelText, DialogResult = DialogResult.Cancel, Size = new System.Drawing.Size(S(96), S(30)) };
                ok.Location = new System.Drawing.Point(pad + width - ok.Width, y);
                cancel.Location = new System.Drawing.Point(ok.Left - S(8) - cancel.Width, y);
                d.Controls.Add(ok); d.Controls.Add(cancel);
                d.AcceptButton = ok; d.CancelButton = cancel;
                d.ClientSize = new System.Drawing.Size(width + 2 * pad, y + ok.Height + S(16));

                return (owner != null ? d.ShowDialog(owner) : d.ShowDialog()) == DialogResult.OK;
            }
        }
    }
}
