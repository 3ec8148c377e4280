/*
 * Plain data types for monitor layouts. They cover a display's EDID-derived identity, what the OS
 * reports live, what a saved layout records, and the plan and suggestion produced when a layout is
 * applied. The identity, saved-display, layout and file types implement value equality field by
 * field, so two loaded or edited copies can be compared directly. Their hash codes use only a
 * subset of the compared fields, which keeps equal objects hashing equal. DisplayIdent.Key and
 * EdidInfo.ToString render identities as text through Layouts.PnpId.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MonitorAlign
{
    /// Physical identity of a display, as read from its EDID.
    public sealed class DisplayIdent : IEquatable<DisplayIdent>
    {
        public DisplayIdent() { }
        public DisplayIdent(uint vendor, uint model, uint? serialNumber, string serialString, bool builtIn)
        {
            Vendor = vendor; Model = model; SerialNumber = serialNumber; SerialString = serialString; BuiltIn = builtIn;
        }

        /// <summary>
        /// Holds the packed manufacturer id; Layouts.PnpId turns it into text for Key and for
        /// EdidInfo.ToString.
        /// </summary>
        public uint Vendor;        // 3 letters, packed: PnpId
        public uint Model;         // productCodeID
        public uint? SerialNumber; // serialNumberID, 0/absent => null
        public string SerialString;// Serial Number descriptor block, when present
        public bool BuiltIn;

        /// <summary>
        /// True when either serial form is present, so Key gets a serial part other than "sn=-".
        /// </summary>
        public bool HasSerial { get { return SerialNumber.HasValue || SerialString != null; } }
        public DisplayIdent Clone() { return new DisplayIdent(Vendor, Model, SerialNumber, SerialString, BuiltIn); }

        public string Key
        {
            get
            {
                // SerialString takes precedence over SerialNumber. For example, model 1234 with no
                // serial string and serial number 5678 gives "PNP/1234 sn#5678", where PNP is the
                // PnpId text; with neither serial form the part is "sn=-".
                string s = SerialString != null ? "sn=" + SerialString : SerialNumber.HasValue ? "sn#" + SerialNumber.Value : "sn=-";
                return Layouts.PnpId(Vendor) + "/" + Model + " " + s + (BuiltIn ? " builtin" : "");
            }
        }
        /// <summary>
        /// Compares every field, including both serial forms and BuiltIn; the null check makes
        /// Equals(null) return false rather than throw.
        /// </summary>
        public bool Equals(DisplayIdent o) { return o != null && o.Vendor == Vendor && o.Model == Model && o.SerialNumber == SerialNumber && o.SerialString == SerialString && o.BuiltIn == BuiltIn; }
        public override bool Equals(object obj) { return Equals(obj as DisplayIdent); }
        /// <summary>
        /// Hashes only vendor and model, which equal identities always share, so it agrees with
        /// Equals; identical models that differ only by serial land in the same bucket.
        /// </summary>
        public override int GetHashCode() { return (int)Vendor * 31 + (int)Model; }
    }

    /// What a display's EDID says about itself.
    public sealed class EdidInfo : IEquatable<EdidInfo>
    {
        public uint Vendor, Product, Serial;
        public string Alnum, Name;
        public bool Equals(EdidInfo o) { return o != null && o.Vendor == Vendor && o.Product == Product && o.Serial == Serial && o.Alnum == Alnum && o.Name == Name; }
        public override bool Equals(object obj) { return Equals(obj as EdidInfo); }
        public override int GetHashCode() { return (int)(Vendor ^ Product ^ Serial); }
        public override string ToString()
        {
            return "vendor " + Layouts.PnpId(Vendor) + " product " + Product + " serial " + Serial
                 + " alnum " + (Alnum ?? "-") + " name " + (Name ?? "-");
        }
    }

    /// Display as reported by the OS right now.
    public sealed class LiveDisplay
    {
        public string Key;        // display-attachment key ("DISPLAY1"); stable-ish while connected
        public DisplayIdent Ident;
        public string Port;        // display-config source name ("DISPLAY1")
        public string Name;        // friendly name, may be ""
        public Rect Bounds;
        public bool IsMain;
    }

    /// Display as recorded in the layout file.
    public sealed class SavedDisplay : IEquatable<SavedDisplay>
    {
        public DisplayIdent Ident;
        public string Port;
        public string Name;
        public int X, Y, Width, Height;
        public bool Main;
        /// <summary>
        /// Equals(o.Ident, Ident) resolves to the static object.Equals, so two null identities
        /// compare equal and a null on one side does not throw.
        /// </summary>
        public bool Equals(SavedDisplay o) { return o != null && Equals(o.Ident, Ident) && o.Port == Port && o.Name == Name && o.X == X && o.Y == Y && o.Width == Width && o.Height == Height && o.Main == Main; }
        public override bool Equals(object obj) { return Equals(obj as SavedDisplay); }
        public override int GetHashCode() { return X * 397 ^ Y; }
    }

    public sealed class SavedLayout : IEquatable<SavedLayout>
    {
        public string Id;
        public string Name;
        public DateTime SavedAt;
        public DateTime? LastApplied;
        public bool AutoApply;
        public List<SavedDisplay> Displays = new List<SavedDisplay>();
        /// <summary>
        /// Displays are compared in order with SequenceEqual, so the same displays listed in a
        /// different order make two layouts unequal.
        /// </summary>
        public bool Equals(SavedLayout o) { return o != null && o.Id == Id && o.Name == Name && o.Displays.SequenceEqual(Displays) && o.SavedAt == SavedAt && o.LastApplied == LastApplied && o.AutoApply == AutoApply; }
        public override bool Equals(object obj) { return Equals(obj as SavedLayout); }
        /// <summary>
        /// Hashes only Id, with null treated as empty; this stays consistent with Equals because
        /// equal layouts share the same Id.
        /// </summary>
        public override int GetHashCode() { return (Id ?? "").GetHashCode(); }
    }

    public sealed class LayoutFile : IEquatable<LayoutFile>
    {
        public int Version;
        public List<SavedLayout> Layouts = new List<SavedLayout>();
        public bool Equals(LayoutFile o) { return o != null && o.Version == Version && o.Layouts.SequenceEqual(Layouts); }
        public override bool Equals(object obj) { return Equals(obj as LayoutFile); }
        public override int GetHashCode() { return Version; }
    }

    public sealed class OriginMove
    {
        public OriginMove(string key, Pt origin) { Key = key; Origin = origin; }
        public string Key;
        public Pt Origin;
    }

    /// What applying a layout would actually do, before doing it.
    public sealed class LayoutPlan
    {
        public List<OriginMove> Moves;
        public List<System.Collections.Generic.KeyValuePair<string, int>> Pairs; // display key -> source id
        public int Ways;
        /// <summary>
        /// A Ways value of 0 or 1 is not ambiguous; 2 or more is.
        /// </summary>
        public bool Ambiguous { get { return Ways > 1; } }
        public bool AlreadyMatches;
        public string NewMain;
    }

    /// What the suggestion step decided.
    public sealed class SuggestionDecision
    {
        public SuggestionKind Kind;
        public string Name;
        public SavedLayout Layout;
        public LayoutPlan Plan;
    }
}
