/*
 * Identifies monitors, records their arrangement as saved layouts, and works out how to bring the
 * live screens back to a saved arrangement. Identities come from raw EDID bytes or the display
 * configuration's values, through ParseEdid, the serial filters and IdentityFrom. SameMonitor then
 * gates every comparison in HasIndistinguishable and PlanLayout. MakeLayout turns the live
 * displays into a SavedLayout, and DecideSuggestion runs PlanLayout over every saved layout to
 * choose one to offer. Encode and Decode move layouts to and from JSON through Json.Write and
 * Json.Parse. The one piece of shared state is the static LogSink, which Log calls inside a
 * catch-all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MonitorAlign
{
    // Saved display layouts — pure logic, no Windows calls, so it is testable
    // without a single monitor attached.
    public static class Layouts
    {
        public const int FileVersion = 1;


        // ---- matching ----

        public static bool SameMonitor(DisplayIdent a, DisplayIdent b)
        {
            // Vendor, model and the built-in flag must all agree first. When both sides carry a
            // serial string, the strings alone decide, even if the serial numbers agree. Otherwise
            // a serial number missing on either side counts as a match, so 1234 against none is
            // the same monitor.
            if (a.Vendor != b.Vendor || a.Model != b.Model || a.BuiltIn != b.BuiltIn) return false;
            // A built-in panel that matches on vendor and model needs no serial at all.
            if (a.BuiltIn) return true;
            if (a.SerialString != null && b.SerialString != null)
                return a.SerialString == b.SerialString;
            return !a.SerialNumber.HasValue || !b.SerialNumber.HasValue ||
                   a.SerialNumber.Value == b.SerialNumber.Value;
        }


        // ---- the raw parts ----

        public static uint? UsableSerialNumber(uint n)
        {
            // Rejects values that carry no identity. Zero and all-ones are refused outright.
            if (n == 0 || n == 0xFFFFFFFFu) return null;
            // Refuses decimal digits that are all one digit, e.g. 1111111.
            if (n.ToString(CultureInfo.InvariantCulture).Distinct().Count() == 1) return null;
            // Refuses hex digits that are all one digit, e.g. 0x22222222 or 0xAAA.
            if (n.ToString("x", CultureInfo.InvariantCulture).Distinct().Count() == 1) return null;
            // a repeated byte is a failed EDID read smeared across the serial
            var b0 = (int)(n & 0xFF);
            // b0 is the lowest byte and b3 the highest.
            var b1 = (int)((n >> 8) & 0xFF);
            var b2 = (int)((n >> 16) & 0xFF);
            var b3 = (int)(n >> 24);
            // Catches cases the digit checks miss. 0x41414141 has hex digits 4 and 1, so it passes
            // the hex check, but all four of its bytes are 0x41.
            if (b0 == b1 && b1 == b2 && b2 == b3) return null;
            return n;
        }

        public static string UsableSerialString(string s)
        {
            if (s == null) return null;
            // Strips surrounding whitespace first and then padding NULs, so "  ABC\0\0" becomes
            // "ABC".
            var t = s.Trim().Trim((char)0);
            var sb = new StringBuilder();
            // Drops control characters anywhere in the text, such as an embedded newline, before
            // trimming again.
            foreach (var ch in t)
                if (!char.IsControl(ch)) sb.Append(ch);
            t = sb.ToString().Trim();
            // Text that is empty after cleaning is treated as no serial at all.
            if (t.Length == 0) return null;
            // a serial that is the same character throughout carries no
            // information; flag it instead of remembering noise
            if (t.ToUpperInvariant().Distinct().Count() == 1) return null;
            return t;
        }

        /// <summary>
        /// Unpacks three 5-bit letters from bits 14–10, 9–5 and 4–0, each plus 64 so that 1 maps to
        /// 'A'. For example, (1&lt;&lt;10)|(2&lt;&lt;5)|3 = 1091 gives "ABC". The input is in the
        /// big-endian vendor order that ParseEdid produces.
        /// </summary>
        public static string PnpId(uint v)
        {
            return new string(new[] {
                (char)(((v >> 10) & 31) + 64),
                (char)(((v >> 5) & 31) + 64),
                (char)((v & 31) + 64)
            });
        }

        public static EdidInfo ParseEdid(byte[] b)
        {
            // Anything shorter than the 128-byte base block, or without the fixed 8-byte EDID
            // header, yields null.
            if (b == null || b.Length < 128) return null;
            var magic = new byte[] { 0, 255, 255, 255, 255, 255, 255, 0 };
            for (int i = 0; i < 8; i++) if (b[i] != magic[i]) return null;
            // The vendor is read big-endian from bytes 8–9, while the product (10–11) and the
            // serial (12–15) are read little-endian.
            var e = new EdidInfo {
                Vendor = ((uint)b[8] << 8) | b[9],
                Product = b[10] | ((uint)b[11] << 8),
                Serial = b[12] | ((uint)b[13] << 8) | ((uint)b[14] << 16) | ((uint)b[15] << 24)
            };
            // These are the four 18-byte descriptor blocks of the base EDID block.
            foreach (var off in new[] { 54, 72, 90, 108 })
            {
                // Only display descriptors, whose first three bytes are zero, hold text; byte 3 is
                // their tag.
                if (b[off] != 0 || b[off + 1] != 0 || b[off + 2] != 0) continue;
                // The text starts at byte 5 and runs until a 0x0A terminator or the end of the
                // 13-byte field.
                int end = off + 5;
                while (end < off + 18 && b[end] != 0x0A) end++;
                var text = Encoding.UTF8.GetString(b, off + 5, end - (off + 5)).Trim(' ');
                // Tag 0xFF is the serial text and 0xFC is the monitor name. A later descriptor
                // with the same tag overwrites an earlier one.
                if (b[off + 3] == 0xFF) e.Alnum = text;
                else if (b[off + 3] == 0xFC) e.Name = text;
            }
            return e;
        }

        public static uint VendorFromDisplayConfig(ushort edidManufactureId)
        {
            // Swaps the two bytes so the value lines up with ParseEdid's big-endian vendor; 0x3412
            // becomes 0x1234.
            return ((uint)(edidManufactureId & 0xFF) << 8) | (uint)((edidManufactureId >> 8) & 0xFF);
        }

        public static DisplayIdent IdentityFrom(
            ushort dcManufacturer, ushort dcProduct,
            bool builtIn, byte[] edid, string fallbackSerial)
        {
            // When the EDID is absent or invalid, vendor and model come from the display
            // configuration, there is no serial number, and only fallbackSerial can supply a
            // serial string. The EDID serial text is used first; fallbackSerial applies only when
            // that text is unusable.
            var e = ParseEdid(edid);
            return new DisplayIdent {
                // EDID first, the display configuration's values as fallback
                Vendor = e != null ? e.Vendor : VendorFromDisplayConfig(dcManufacturer),
                Model = e != null ? e.Product : dcProduct,
                SerialNumber = e != null ? UsableSerialNumber(e.Serial) : null,
                SerialString = UsableSerialString(e != null ? e.Alnum : null)
                               ?? UsableSerialString(fallbackSerial),
                BuiltIn = builtIn
            };
        }


        /// <summary>The registry key of one display's EDID, from its device path.</summary>
        public static string EdidRegistryKey(string devicePath)
        {
            // For example, \\?\DISPLAY#M1#INST#{guid} gives
            // SYSTEM\CurrentControlSet\Enum\DISPLAY\M1\INST\Device Parameters.
            var p = DevicePathParts(devicePath);
            return p == null ? null : @"SYSTEM\CurrentControlSet\Enum\" + p[0] + @"\" + p[1] + @"\" + p[2] + @"\Device Parameters";
        }

        /// <summary>The instance id of a device path from its last "UID" on,
        /// or the whole instance id when it holds none.</summary>
        public static string PortFromDevicePath(string devicePath)
        {
            var p = DevicePathParts(devicePath);
            if (p == null) return null;
            var s = p[2];
            // The search is case-insensitive, but the substring keeps the original casing, so
            // "5&ab&0&uid260" returns "uid260".
            var i = s.ToUpperInvariant().LastIndexOf("UID", StringComparison.Ordinal);
            return i < 0 ? s : s.Substring(i);
        }

        // Refuses slash, refuses empty, takes up till where the device-interface
        // braces start.
        static string[] DevicePathParts(string devicePath)
        {
            if (string.IsNullOrEmpty(devicePath)) return null;
            var s = devicePath;
            // Drops the \\?\ prefix so the first part can be compared to DISPLAY.
            if (s.StartsWith(@"\\?\")) s = s.Substring(4);
            // Cuts off the interface-class GUID that follows "#{".
            var brace = s.IndexOf("#{", StringComparison.Ordinal);
            if (brace >= 0) s = s.Substring(0, brace);
            var parts = s.Split('#');
            // Exactly three parts are required: DISPLAY, the hardware id and the instance id.
            if (parts.Length != 3 || !string.Equals(parts[0], "DISPLAY", StringComparison.OrdinalIgnoreCase))
                return null;
            // An empty part or one containing a slash is refused, so the joined registry path
            // cannot gain or lose levels.
            foreach (var p in parts)
                if (p.Length == 0 || p.IndexOfAny(new[] { '\\', '/' }) >= 0) return null;
            return parts;
        }


        // ---- one display on screen now ----

        public static string DescribeLive(IEnumerable<LiveDisplay> ds)
        {
            // Builds a single line for logs. "[주]" marks the main display, and the port is shown
            // only when known.
            return string.Join(" | ", ds.Select(d =>
                d.Key + (d.IsMain ? "[주]" : "") + " " + d.Ident.Key +
                (d.Port != null ? " " + d.Port : "") + " " + d.Bounds.ToString()));
        }

        /// <summary>The set itself, order-free. Used to tell "someone added or
        /// removed a monitor" apart from "somebody rearranged them".</summary>
        public static string SetSignature(IEnumerable<LiveDisplay> ds)
        {
            // Keys are sorted ordinally, so enumeration order does not matter. Duplicates are
            // kept, so two identical monitors give a different signature from one.
            return string.Join(",", ds.Select(d => d.Ident.Key).OrderBy(s => s, StringComparer.Ordinal));
        }

        /// <summary>Whether two of the attached displays cannot be told apart —
        /// the same model, with no serial either.</summary>
        public static bool HasIndistinguishable(IList<LiveDisplay> ds)
        {
            // Checks every pair once and stops at the first match. Because SameMonitor treats a
            // missing serial as a wildcard, two same-model monitors where only one reports a
            // serial also count as indistinguishable.
            for (int i = 0; i < ds.Count; i++)
                for (int j = i + 1; j < ds.Count; j++)
                    if (SameMonitor(ds[i].Ident, ds[j].Ident)) return true;
            return false;
        }


        // ---- from a live setup into a saved one ----

        public static SavedLayout MakeLayout(string name, IList<LiveDisplay> live,
            SavedLayout replacing, DateTime nowUtc)
        {
            // When replacing, the Id, LastApplied and AutoApply carry over; a new layout gets an
            // upper-case GUID, no LastApplied and AutoApply off. Each display's bounds are copied
            // into X, Y, Width and Height.
            return new SavedLayout {
                Id = replacing != null ? replacing.Id : Guid.NewGuid().ToString("D").ToUpperInvariant(),
                Name = name,
                Displays = live.Select(d => new SavedDisplay {
                    Ident = d.Ident.Clone(), Port = d.Port, Name = d.Name,
                    X = d.Bounds.X, Y = d.Bounds.Y,
                    Width = d.Bounds.W, Height = d.Bounds.H, Main = d.IsMain
                }).ToList(),
                SavedAt = nowUtc,
                LastApplied = replacing != null ? replacing.LastApplied : (DateTime?)null,
                AutoApply = replacing != null && replacing.AutoApply
            };
        }

        public static string NormalizedName(string s)
        {
            // Null becomes "", so "  Desk " and "desk" normalize alike.
            return (s ?? "").Trim().ToLowerInvariant();
        }

        public static string DefaultName(int n)
        {
            return L.T("배치 ", "Layout ") + n;
        }


        // ---- reproduction ----

        // When applying, the main display goes to (0,0); the other
        // displays keep their distance from it.
        public static List<OriginMove> NormalizeForPrimary(IList<OriginMove> moves, string primaryKey)
        {
            // If primaryKey is not among the moves, the offset is zero and the origins come back
            // unchanged. With the primary at (1920,0), the primary goes to (0,0) and a display at
            // (0,0) goes to (-1920,0).
            var primary = moves.FirstOrDefault(m => m.Key == primaryKey);
            int dx = primary != null ? primary.Origin.X : 0;
            int dy = primary != null ? primary.Origin.Y : 0;
            return moves.Select(m => new OriginMove(m.Key,
                new Pt(m.Origin.X - dx, m.Origin.Y - dy))).ToList();
        }

        public static string MovesText(IEnumerable<OriginMove> ms)
        {
            return string.Join(" ", ms.Select(m => m.Key + "->" + m.Origin.ToString()));
        }

        /// <summary>how the current layout should be brought to match a saved one</summary>
        /// <param name="logAmbiguity">true only for an explicit operation (apply,
        /// set, inspect) — the background suggestion checks every few seconds and
        /// must not write the same ambiguity lines over and over.</param>
        public static LayoutPlan PlanLayout(SavedLayout layout, IList<LiveDisplay> live,
            bool logAmbiguity = false)
        {
            var slots = layout.Displays;
            int n = live.Count;
            // Returns null when there are no displays, when the display count differs from the
            // saved one, or when there are more than ten.
            if (n == 0 || n != slots.Count || n > 10) return null;

            // Brute force over the assignment, because identical monitors can be
            // matched to the slots in more than one way. 10 displays is at most
            // 3.6M combinations.

            // find the slot that holds the main display: the one marked main,
            // else the one at (0,0), else the first
            int mainSlot = slots.FindIndex(s => s.Main);
            if (mainSlot < 0) mainSlot = slots.FindIndex(s => s.X == 0 && s.Y == 0);
            if (mainSlot < 0) mainSlot = 0;

            // every position relative to the main display, which is what
            // "same layout" means
            var targets = slots.Select(s => new Pt(s.X - slots[mainSlot].X,
                                                   s.Y - slots[mainSlot].Y)).ToList();

            // ok[li,sl] allows the live display li to fill slot sl only when SameMonitor accepts
            // the pair, which prunes the search below.
            bool[,] ok = new bool[n, n];
            for (int li = 0; li < n; li++)
                for (int sl = 0; sl < n; sl++)
                    ok[li, sl] = SameMonitor(live[li].Ident, slots[sl].Ident);

            // The first live display flagged main, or -1 when none is flagged.
            int liveMain = -1;
            for (int i = 0; i < n; i++) if (live[i].IsMain) { liveMain = i; break; }

            // least displacement; among equals the main stays main
            Func<int[], double> cost = perm => {
                // The cost sums each display's distance from the mean error, so a uniform shift
                // costs nothing. Live (100,0) and (2020,0) against targets (0,0) and (1920,0) both
                // err by (100,0), which is the mean, so the cost is 0.
                var errX = new double[n];
                var errY = new double[n];
                double meanX = 0, meanY = 0;
                for (int i = 0; i < n; i++) {
                    errX[i] = live[i].Bounds.X - targets[perm[i]].X;
                    errY[i] = live[i].Bounds.Y - targets[perm[i]].Y;
                    meanX += errX[i]; meanY += errY[i];
                }
                meanX /= n; meanY /= n;
                double c = 0;
                for (int i = 0; i < n; i++)
                    c += Math.Sqrt((errX[i] - meanX) * (errX[i] - meanX) +
                                   (errY[i] - meanY) * (errY[i] - meanY));
                // Moving the main role to another slot adds one pixel's worth, so it only wins
                // ties.
                if (liveMain >= 0 && perm[liveMain] != mainSlot) c += 1;
                // Differing Ports break ties: a hundredth of a pixel per
                // mismatch, below any real difference in fit. A display or
                // slot without a Port adds nothing.
                for (int i = 0; i < n; i++)
                    if (live[i].Port != null && slots[perm[i]].Port != null &&
                        live[i].Port != slots[perm[i]].Port)
                        c += 0.01;
                return c;
            };

            int[] best = null;
            double bestCost = 0;
            int ways = 0;
            var perm0 = new int[n];
            var used = new bool[n];
            Action<int> go = null;
            // Depth-first backtracking: perm0[i] is the slot for live display i, and used marks
            // the slots already taken. Each complete assignment increments ways. A candidate
            // replaces best only if it is lower by more than 1e-9, so the first assignment found
            // among equals is kept.
            go = (int i) => {
                if (i == n) {
                    ways++;
                    double c = cost(perm0);
                    if (best == null || c < bestCost - 1e-9) { best = (int[])perm0.Clone(); bestCost = c; }
                    return;
                }
                for (int sl = 0; sl < n; sl++)
                {
                    if (used[sl] || !ok[i, sl]) continue;
                    used[sl] = true; perm0[i] = sl;
                    go(i + 1);
                    used[sl] = false;
                }
            };
            go(0);
            // No assignment passes the ok matrix, so the saved layout does not fit these monitors.
            if (best == null) return null;

            // A live setup with no main display never counts as matching.
            bool mainOk = liveMain >= 0 && best[liveMain] == mainSlot;
            bool posOk = true;
            // Unlike the cost, this compares raw live positions with the main-relative targets,
            // within 2 pixels. An arrangement that is shifted as a whole therefore does not
            // already match.
            for (int i = 0; i < n; i++)
                if (Math.Abs(live[i].Bounds.X - targets[best[i]].X) > 2 ||
                    Math.Abs(live[i].Bounds.Y - targets[best[i]].Y) > 2)
                    posOk = false;

            var pairs = new List<KeyValuePair<string, int>>();
            for (int i = 0; i < n; i++) pairs.Add(new KeyValuePair<string, int>(live[i].Key, best[i]));

            string newMain = live[0].Key;
            foreach (var p in pairs) if (p.Value == mainSlot) { newMain = p.Key; break; }

            // When identical monitors allow more than one matching, say which
            // one was chosen.
            if (logAmbiguity && ways > 1)
                Log("layout \"" + layout.Name + "\": identical monitors, " + ways +
                    " ways to match; chose least movement " +
                    string.Join(" ", pairs.Select(p => p.Key + "->slot" +
                        p.Value + targets[p.Value].ToString())));

            // The targets are relative to the main slot, so the display chosen for it is moved to
            // (0,0).
            return new LayoutPlan {
                Moves = pairs.Select(p => new OriginMove(p.Key, targets[p.Value])).ToList(),
                Pairs = pairs, Ways = ways,
                AlreadyMatches = mainOk && posOk, NewMain = newMain
            };
        }


        /// <summary>what the watcher should suggest right now</summary>
        public static SuggestionDecision DecideSuggestion(IList<SavedLayout> layouts, IList<LiveDisplay> live)
        {
            var candidates = new List<KeyValuePair<SavedLayout, LayoutPlan>>();
            foreach (var l in layouts)
            {
                // Planned silently, because this runs on every background check.
                var p = PlanLayout(l, live, false);
                if (p != null) candidates.Add(new KeyValuePair<SavedLayout, LayoutPlan>(l, p));
            }
            // When no saved layout fits the attached monitors, there is nothing to offer.
            if (candidates.Count == 0) return new SuggestionDecision { Kind = SuggestionKind.NoMatch };
            // The first layout in list order that already matches ends the search.
            foreach (var c in candidates)
                if (c.Value.AlreadyMatches)
                    return new SuggestionDecision { Kind = SuggestionKind.AlreadyArranged, Name = c.Key.Name };
            // the one applied most recently wins, then the one saved most recently
            var best = candidates[0];
            foreach (var c in candidates.Skip(1))
            {
                // A never-applied layout counts as DateTime.MinValue, so any applied layout beats
                // it. A tie on LastApplied falls to SavedAt, and a full tie keeps the earlier
                // entry in the list.
                var bt = best.Key.LastApplied ?? DateTime.MinValue;
                var ct = c.Key.LastApplied ?? DateTime.MinValue;
                if (ct != bt ? ct > bt : c.Key.SavedAt > best.Key.SavedAt) best = c;
            }
            return new SuggestionDecision { Kind = SuggestionKind.Offer, Layout = best.Key, Plan = best.Value };
        }


        // ---- encode / decode ----

        public static string Encode(LayoutFile f)
        {
            // Numbers are written as double, matching the double values Num accepts on decode. A
            // missing serial number is written as null, and dates go through DateText as UTC
            // round-trip text.
            var root = new Dictionary<string, object> {
                { "version", (double)f.Version },
                { "layouts", f.Layouts.Select(l => (object)new Dictionary<string, object> {
                    { "id", l.Id },
                    { "name", l.Name },
                    { "displays", l.Displays.Select(d => (object)new Dictionary<string, object> {
                        { "ident", new Dictionary<string, object> {
                            { "vendor", (double)d.Ident.Vendor },
                            { "model", (double)d.Ident.Model },
                            { "serialNumber", d.Ident.SerialNumber.HasValue ? (object)(double)d.Ident.SerialNumber.Value : null },
                            { "serialString", d.Ident.SerialString },
                            { "builtin", d.Ident.BuiltIn }
                        } },
                        { "port", d.Port },
                        { "name", d.Name },
                        { "x", (double)d.X },
                        { "y", (double)d.Y },
                        { "width", (double)d.Width },
                        { "height", (double)d.Height },
                        { "main", d.Main }
                    }).ToList() },
                    { "savedAt", DateText(l.SavedAt) },
                    { "lastApplied", l.LastApplied.HasValue ? (object)DateText(l.LastApplied.Value) : null },
                    { "autoApply", l.AutoApply }
                }).ToList() }
            };
            return Json.Write(root);
        }

        public static LayoutFile Decode(string json)
        {
            // A root that is not a JSON object is rejected.
            var m = Json.Parse(json) as Dictionary<string, object>;
            if (m == null) throw new FormatException("not an object");
            // The double is truncated by the cast.
            var f = new LayoutFile { Version = (int)Num(m, "version") };
            foreach (object lo in Arr(m, "layouts"))
            {
                var lm = lo as Dictionary<string, object>;
                if (lm == null) throw new FormatException("layout is not an object");
                // id, name and savedAt are required. lastApplied may be absent or null.
                var l = new SavedLayout {
                    Id = Str(lm, "id", true), Name = Str(lm, "name", true),
                    SavedAt = ParseDate(Str(lm, "savedAt", true)),
                    LastApplied = Has(lm, "lastApplied") ? ParseDate(Str(lm, "lastApplied", true)) : (DateTime?)null,
                    AutoApply = Bool(lm, "autoApply")
                };
                foreach (object dobj in Arr(lm, "displays"))
                {
                    var dm = dobj as Dictionary<string, object>;
                    // A display whose ident is missing, null or not an object is rejected like a
                    // non-object display.
                    var im = dm == null ? null : (Has(dm, "ident") ? dm["ident"] as Dictionary<string, object> : null);
                    if (dm == null || im == null) throw new FormatException("display is not an object");
                    // Optional fields that are absent or null become null. Numbers are cast from
                    // double, truncating any fraction.
                    l.Displays.Add(new SavedDisplay {
                        Ident = new DisplayIdent {
                            Vendor = (uint)Num(im, "vendor"), Model = (uint)Num(im, "model"),
                            SerialNumber = Has(im, "serialNumber") ? (uint)Num(im, "serialNumber") : (uint?)null,
                            SerialString = Has(im, "serialString") ? Str(im, "serialString", true) : null,
                            BuiltIn = Bool(im, "builtin")
                        },
                        Port = Has(dm, "port") ? Str(dm, "port", true) : null,
                        Name = Has(dm, "name") ? Str(dm, "name", true) : null,
                        X = (int)Num(dm, "x"), Y = (int)Num(dm, "y"),
                        Width = (int)Num(dm, "width"), Height = (int)Num(dm, "height"),
                        Main = Bool(dm, "main")
                    });
                }
                f.Layouts.Add(l);
            }
            return f;
        }

        // --- decode helpers: throw FormatException on anything missing so a
        // hand-edited file fails cleanly instead of NullReference ---

        static string DateText(DateTime d)
        {
            // A DateTime of unspecified kind is treated as local time before conversion.
            return d.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        static DateTime ParseDate(string s)
        {
            // RoundtripKind keeps a trailing Z as UTC. Text with an offset becomes local time and
            // is converted back, and text with no zone is taken as local.
            var d = DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime();
        }

        /// <summary>
        /// True only when the key exists and its value is not null.
        /// </summary>
        static bool Has(Dictionary<string, object> m, string k) { object v; return m.TryGetValue(k, out v) && v != null; }

        static double Num(Dictionary<string, object> m, string k)
        {
            // Only a double is accepted; a missing key or any other type throws.
            object v; if (!m.TryGetValue(k, out v) || !(v is double)) throw new FormatException("missing number " + k);
            return (double)v;
        }

        static bool Bool(Dictionary<string, object> m, string k)
        {
            object v; if (!m.TryGetValue(k, out v) || !(v is bool)) throw new FormatException("missing bool " + k);
            return (bool)v;
        }

        static string Str(Dictionary<string, object> m, string k, bool required)
        {
            object v;
            // A missing or null value returns null only when not required. A value that is present
            // but not a string always throws.
            if (!m.TryGetValue(k, out v) || v == null) { if (required) throw new FormatException("missing string " + k); return null; }
            var s = v as string;
            if (s == null) throw new FormatException(k + " is not a string");
            return s;
        }

        static List<object> Arr(Dictionary<string, object> m, string k)
        {
            // The value must be a list; a missing key or any other type throws.
            object v; if (!m.TryGetValue(k, out v) || !(v is List<object>)) throw new FormatException("missing array " + k);
            return (List<object>)v;
        }

        /// <summary>
        /// Any exception from the sink is swallowed, so logging cannot abort a plan.
        /// </summary>
        static void Log(string s) { try { LogSink(s); } catch { } }

        /// <summary>
        /// Defaults to doing nothing. Assigning a handler routes the ambiguity lines from
        /// PlanLayout to it.
        /// </summary>
        public static Action<string> LogSink = _ => { };
    }
}
