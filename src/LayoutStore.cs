using System;
using System.Collections.Generic;
using System.Linq;

namespace MonitorAlign
{
    /// <summary>
    /// The saved layouts, read once at start and written back whole after every change.
    /// </summary>
    internal sealed class LayoutStore
    {
        readonly Action<string> write;

        /// <summary>In saved order; the hotkey ids and the menu follow it.</summary>
        public readonly List<SavedLayout> Layouts = new List<SavedLayout>();

        public LayoutStore(Func<string> read, Action<string> write)
        {
            this.write = write;
            var text = read();
            if (string.IsNullOrEmpty(text)) return;
            // Unreadable text leaves the list empty; nothing is written until a change, and the
            // writer keeps the old text aside before that first write.
            try { Layouts.AddRange(MonitorAlign.Layouts.Decode(text).Layouts); }
            catch (FormatException e) { Log.Write("saved layouts unreadable, starting with none: " + e.Message); }
        }

        public static bool CanRead(string text)
        {
            try { MonitorAlign.Layouts.Decode(text); return true; }
            catch (FormatException) { return false; }
        }

        public void Save()
        {
            write(MonitorAlign.Layouts.Encode(new LayoutFile { Version = MonitorAlign.Layouts.FileVersion, Layouts = Layouts }));
        }

        public SavedLayout Find(string id)
        {
            return Layouts.FirstOrDefault(l => l.Id == id);
        }

        /// <summary>
        /// The layout holding this name, compared trimmed and case-blind; exceptId leaves one
        /// layout out, so a rename may keep its own name.
        /// </summary>
        public SavedLayout LayoutNamed(string name, string exceptId)
        {
            var n = MonitorAlign.Layouts.NormalizedName(name);
            return Layouts.FirstOrDefault(l => l.Id != exceptId && MonitorAlign.Layouts.NormalizedName(l.Name) == n);
        }

        /// <summary>"Layout N" with the smallest N no layout is named, so a deleted one's number comes back.</summary>
        public string NextDefaultName()
        {
            int n = 1;
            while (LayoutNamed(MonitorAlign.Layouts.DefaultName(n), null) != null) n++;
            return MonitorAlign.Layouts.DefaultName(n);
        }
    }
}
