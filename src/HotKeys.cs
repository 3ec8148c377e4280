using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MonitorAlign
{
    /// <summary>
    /// A global shortcut: RegisterHotKey modifier flags plus one key. Stored as its display text,
    /// e.g. "Ctrl+Alt+Shift+M".
    /// </summary>
    internal sealed class HotKeySpec
    {
        public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8;

        // Display order of the modifiers
        static readonly uint[] ModFlags = { MOD_CONTROL, MOD_ALT, MOD_SHIFT, MOD_WIN };
        static readonly string[] ModNames = { "Ctrl", "Alt", "Shift", "Win" };
        static readonly Keys[] ModifierKeys = { Keys.ShiftKey, Keys.ControlKey, Keys.Menu, Keys.LWin, Keys.RWin,
            Keys.LShiftKey, Keys.RShiftKey, Keys.LControlKey, Keys.RControlKey, Keys.LMenu, Keys.RMenu };

        // Three modifiers together are seldom taken by other programs
        public static readonly HotKeySpec DefaultAlign = new HotKeySpec(MOD_CONTROL | MOD_ALT | MOD_SHIFT, Keys.M);
        public static readonly HotKeySpec DefaultUndo = new HotKeySpec(MOD_CONTROL | MOD_ALT | MOD_SHIFT, Keys.Z);

        public readonly uint Mods;
        public readonly Keys Key;

        public HotKeySpec(uint mods, Keys key) { Mods = mods; Key = key; }

        /// <summary>
        /// At least one modifier, and a key that is a named key and not itself a modifier.
        /// </summary>
        public static bool Valid(uint mods, Keys key)
        {
            return mods != 0 && (mods & ~0xFu) == 0 && key != Keys.None && (key & Keys.Modifiers) == 0
                && Enum.IsDefined(typeof(Keys), key) && Array.IndexOf(ModifierKeys, key) < 0;
        }

        /// <summary>Digit keys show as the digit ("Ctrl+Alt+1"), every other key by its Keys name.</summary>
        public string Display
        {
            get
            {
                var parts = new List<string>();
                for (int i = 0; i < ModFlags.Length; i++)
                    if ((Mods & ModFlags[i]) != 0) parts.Add(ModNames[i]);
                parts.Add(Key >= Keys.D0 && Key <= Keys.D9 ? ((char)('0' + (Key - Keys.D0))).ToString() : Key.ToString());
                return string.Join("+", parts);
            }
        }

        public string Serialize() { return Display; }

        /// <summary>
        /// The inverse of Serialize; null, empty or unusable text gives fallback.
        /// </summary>
        public static HotKeySpec Parse(string text, HotKeySpec fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            var parts = text.Split('+');
            uint mods = 0;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                int m = Array.FindIndex(ModNames, n => string.Equals(n, parts[i].Trim(), StringComparison.OrdinalIgnoreCase));
                if (m < 0) return fallback;
                mods |= ModFlags[m];
            }
            string last = parts[parts.Length - 1].Trim();
            Keys key;
            if (last.Length == 1 && last[0] >= '0' && last[0] <= '9') key = Keys.D0 + (last[0] - '0');
            // A number would be read as a key code by Enum.TryParse, so a key name must start with a letter
            else if (last.Length == 0 || !char.IsLetter(last[0]) || !Enum.TryParse(last, true, out key)) return fallback;
            return Valid(mods, key) ? new HotKeySpec(mods, key) : fallback;
        }
    }

    /// <summary>
    /// A hidden window that owns the global hotkeys: each id runs its action on WM_HOTKEY. A
    /// parentless Control is parked by WinForms and never shown, and disposing it destroys its
    /// handle.
    /// </summary>
    internal sealed class HotKeyWindow : Control
    {
        const int WM_HOTKEY = 0x0312;
        readonly Dictionary<int, Action> actions = new Dictionary<int, Action>();

        public HotKeyWindow()
        {
            CreateHandle();
        }

        /// <summary>
        /// Registering an id again replaces its old combination. False when Windows refuses the
        /// combination; the id then holds nothing.
        /// </summary>
        public bool Register(int id, uint mods, Keys key, Action action)
        {
            Unregister(id);
            if (!Native.RegisterHotKey(Handle, id, mods, (uint)key)) return false;
            actions[id] = action;
            return true;
        }

        public void Unregister(int id)
        {
            if (actions.Remove(id)) Native.UnregisterHotKey(Handle, id);
        }

        protected override void WndProc(ref Message m)
        {
            Action a;
            if (m.Msg == WM_HOTKEY && actions.TryGetValue((int)m.WParam, out a)) a();
            else base.WndProc(ref m);
        }

        // Every id is released while the handle still exists; base.Dispose then destroys it
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var id in actions.Keys) Native.UnregisterHotKey(Handle, id);
                actions.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
