using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MonitorAlign
{
    // The align math and the version checks — pure code, no Windows calls.
    // Everything is in virtual-desktop coordinates; Right and Bottom are exclusive.
    internal static class Geometry
    {
        // ---- edges ----

        public static Side Opposite(Side s)
        {
            switch (s)
            {
                case Side.Top: return Side.Bottom;
                case Side.Bottom: return Side.Top;
                case Side.Left: return Side.Right;
                default: return Side.Left;
            }
        }

        // Top and Bottom run along x, Left and Right along y.
        public static bool IsHorizontal(Side s) { return s == Side.Top || s == Side.Bottom; }

        public static Side NearestEdge(Rect r, Pt p)
        {
            Side best = Side.Top;
            int d = p.Y - r.Top;
            if (r.Bottom - 1 - p.Y < d) { best = Side.Bottom; d = r.Bottom - 1 - p.Y; }
            if (p.X - r.Left < d) { best = Side.Left; d = p.X - r.Left; }
            if (r.Right - 1 - p.X < d) best = Side.Right;
            return best;
        }

        // Pos is the click's coordinate along the edge, kept within it; EdgePt is that spot on
        // the screen's outermost pixel row or column of the side.
        public static EdgePick Pick(Rect r, Pt p, Side side)
        {
            int pos = IsHorizontal(side) ? Clamp(p.X, r.Left, r.Right - 1) : Clamp(p.Y, r.Top, r.Bottom - 1);
            Pt e;
            switch (side)
            {
                case Side.Top: e = new Pt(pos, r.Top); break;
                case Side.Bottom: e = new Pt(pos, r.Bottom - 1); break;
                case Side.Left: e = new Pt(r.Left, pos); break;
                default: e = new Pt(r.Right - 1, pos); break;
            }
            return new EdgePick { Side = side, Pos = pos, EdgePt = e };
        }


        // ---- joining ----

        // B's new origin: its opposite edge against A's side edge, bPos on aPos, then moved only
        // as far as needed to keep minOverlap pixels of shared edge (or the shorter edge, when
        // one is shorter than that).
        public static Pt Connect(Side side, int aPos, int bPos, Rect a, Rect b, int minOverlap)
        {
            bool h = IsHorizontal(side);
            int aStart = h ? a.X : a.Y, aLen = h ? a.W : a.H;
            int bLen = h ? b.W : b.H;
            int m = Math.Min(minOverlap, Math.Min(aLen, bLen));
            int along = Clamp((h ? b.X : b.Y) + aPos - bPos, aStart + m - bLen, aStart + aLen - m);
            int across;
            switch (side)
            {
                case Side.Top: across = a.Top - b.H; break;
                case Side.Bottom: across = a.Bottom; break;
                case Side.Left: across = a.Left - b.W; break;
                default: across = a.Right; break;
            }
            return h ? new Pt(along, across) : new Pt(across, along);
        }

        // B stays put; A moves by the opposite of B's move, which keeps the same relative placement.
        public static Pt InvertForPrimary(Pt bNew, Rect a, Rect b)
        {
            return new Pt(a.X - (bNew.X - b.X), a.Y - (bNew.Y - b.Y));
        }

        // inset pixels into B past the shared edge, rel pixels along it from A's start, kept within B.
        public static Pt WarpPoint(Side side, int rel, Rect a, Rect b, int inset)
        {
            int x, y;
            switch (side)
            {
                case Side.Top: x = a.Left + rel; y = b.Bottom - 1 - inset; break;
                case Side.Bottom: x = a.Left + rel; y = b.Top + inset; break;
                case Side.Left: x = b.Right - 1 - inset; y = a.Top + rel; break;
                default: x = b.Left + inset; y = a.Top + rel; break;
            }
            return new Pt(Clamp(x, b.Left, b.Right - 1), Clamp(y, b.Top, b.Bottom - 1));
        }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }


        // ---- versions ----

        // Dotted numeric: 1.10 > 1.9, missing parts count as 0, a "+…" or "-…" suffix is ignored.
        public static int CompareVersions(string a, string b)
        {
            int[] x = Parts(a), y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p < q ? -1 : 1;
            }
            return 0;
        }

        static int[] Parts(string v)
        {
            int cut = v.IndexOfAny(new[] { '+', '-' });
            string[] s = (cut >= 0 ? v.Substring(0, cut) : v).Split('.');
            var n = new int[s.Length];
            for (int i = 0; i < s.Length; i++) int.TryParse(s[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i]);
            return n;
        }

        // Either stamp may be missing (FileVersionInfo gives null); 0.9.2.0 matches 0.9.2.
        public static bool VersionMatches(string productVersion, string fileVersion, string feedVersion)
        {
            return (productVersion != null && CompareVersions(productVersion, feedVersion) == 0)
                || (fileVersion != null && CompareVersions(fileVersion, feedVersion) == 0);
        }

        public static string Sha256Hex(Stream s)
        {
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(s)) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        public static bool HexEquals(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }
}
