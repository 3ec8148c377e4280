/*
 * Exercises the Geometry helpers with xUnit: the aligning steps composed end to end, the minimum
 * shared edge, version comparison, package version matching and the checksum helpers. The
 * alignment tests share the 1920×1080 screen A at the origin and check where the marked edge
 * pixels and the warped cursor land rather than fixed coordinates.
 */
using System;
using System.IO;
using System.Text;
using MonitorAlign;
using Xunit;

namespace MonitorAlign.Tests
{
    public class GeometryTests
    {
        /// <summary>
        /// Every alignment case measures against this screen, so its edges are at x 0 and 1919 and
        /// y 0 and 1079.
        /// </summary>
        static readonly Rect A = new Rect(0, 0, 1920, 1080);

        // Aligning as AlignMode and Engine join Geometry: first click near A's side edge,
        // second click anywhere on B, then the move (of B, or of A when B is the primary) and the warp.
        [Theory]
        [InlineData(Side.Right, 1910, 300, 2000, 500, 2600, 700, false)]
        [InlineData(Side.Right, 1910, 300, 2000, 500, 2600, 700, true)]
        [InlineData(Side.Left, 5, 800, -1500, -200, -900, 100, false)]
        [InlineData(Side.Left, 5, 800, -1500, -200, -900, 100, true)]
        [InlineData(Side.Bottom, 1500, 1075, 300, 1200, 400, 1500, false)]
        [InlineData(Side.Bottom, 1500, 1075, 300, 1200, 400, 1500, true)]
        [InlineData(Side.Top, 200, 3, -400, -1100, 0, -500, false)]
        [InlineData(Side.Top, 200, 3, -400, -1100, 0, -500, true)]
        public void AlignJoinsThePickedPoints(Side side, int ax, int ay, int bx, int by, int cx, int cy, bool bPrimary)
        {
            // A 1280×1024 screen placed at (bx, by); the expected side depends only on the click
            // on A.
            Rect B = new Rect(bx, by, 1280, 1024);
            // For (1910, 300) the right edge, 9 pixels away, is nearer than any other edge, so
            // Side.Right is expected.
            Side first = Geometry.NearestEdge(A, new Pt(ax, ay));
            Assert.Equal(side, first);
            EdgePick a = Geometry.Pick(A, new Pt(ax, ay), first);
            EdgePick b = Geometry.Pick(B, new Pt(cx, cy), Geometry.Opposite(first));

            Pt bNew = Geometry.Connect(side, a.Pos, b.Pos, A, B, 40);
            // When B is the primary, B keeps its origin and A moves the opposite way instead, so
            // the two screens end up in the same relative placement.
            Pt aNew = bPrimary ? Geometry.InvertForPrimary(bNew, A, B) : A.Origin;
            if (bPrimary) bNew = B.Origin;
            Rect A2 = new Rect(aNew.X, aNew.Y, A.W, A.H), B2 = new Rect(bNew.X, bNew.Y, B.W, B.H);

            // The two marked edge pixels, carried along with their screens, end up side by side.
            Pt pa = new Pt(a.EdgePt.X + aNew.X - A.X, a.EdgePt.Y + aNew.Y - A.Y);
            // Each edge pixel is shifted by the same amount as its screen, so both stay on their
            // screens.
            Pt pb = new Pt(b.EdgePt.X + bNew.X - B.X, b.EdgePt.Y + bNew.Y - B.Y);
            Assert.True(A2.Contains(pa) && B2.Contains(pb));
            // A Manhattan distance of exactly 1 means the two pixels touch across the seam.
            Assert.Equal(1, Math.Abs(pa.X - pb.X) + Math.Abs(pa.Y - pb.Y));

            bool h = Geometry.IsHorizontal(side);
            int rel = a.Pos - (h ? A.Left : A.Top);
            // The warped cursor lands on B, at the same coordinate across the seam as pa, and 40
            // pixels from pb along the edge.
            Pt w = Geometry.WarpPoint(side, rel, A2, B2, 40);
            Assert.True(B2.Contains(w));
            Assert.Equal(h ? pa.X : pa.Y, h ? w.X : w.Y);
            Assert.Equal(40, h ? Math.Abs(w.Y - pb.Y) : Math.Abs(w.X - pb.X));
        }

        // Picks near opposite ends would leave a few pixels of shared edge; B is moved just
        // enough to keep 40.
        [Theory]
        [InlineData(1917, 1070, 5, 1040)]
        [InlineData(1917, 20, 1075, -1040)]
        public void FarPickKeepsMinimumOverlap(int ax, int ay, int by, int expectY)
        {
            // B sits flush against A's right edge with the same size, so only its vertical offset
            // can change.
            Rect B = new Rect(1920, 0, 1920, 1080);
            EdgePick a = Geometry.Pick(A, new Pt(ax, ay), Geometry.NearestEdge(A, new Pt(ax, ay)));
            EdgePick b = Geometry.Pick(B, new Pt(1925, by), Geometry.Opposite(a.Side));
            // At y = 1040 B spans rows 1040 to 2119 and shares rows 1040 to 1079 with A, exactly
            // 40; at -1040 it shares rows 0 to 39.
            Pt n = Geometry.Connect(a.Side, a.Pos, b.Pos, A, B, 40);
            Assert.Equal(1920, n.X);
            Assert.Equal(expectY, n.Y);
        }

        /// <summary>
        /// Components compare as numbers, so 1.10 is newer than 1.9; a trailing .0 and anything
        /// after + make no difference, and 0.9.2-beta still counts as newer than 0.9.1.
        /// </summary>
        [Theory]
        [InlineData("0.9.2", "0.9.1", 1)]
        [InlineData("0.9.1", "0.9.1", 0)]
        [InlineData("0.9.0", "0.9.1", -1)]
        [InlineData("1.10", "1.9", 1)]
        [InlineData("0.9.1.0", "0.9.1", 0)]
        [InlineData("0.9.2+3f2a1c", "0.9.2", 0)]
        [InlineData("0.9.2-beta", "0.9.1", 1)]
        public void CompareVersionsRules(string x, string y, int sign)
        {
            Assert.Equal(sign, Math.Sign(Geometry.CompareVersions(x, y)));
        }

        /// <summary>
        /// In these cases a match of either the product version or the file version with the feed
        /// is enough, a null product falls back to the file version, and two nulls never match.
        /// </summary>
        [Theory]
        [InlineData("0.9.2+3f2a1c", "0.9.2.0", "0.9.2", true)]
        [InlineData(null, "0.9.2.0", "0.9.2", true)]
        [InlineData("1.0.0", "0.9.2.0", "0.9.2", true)]
        [InlineData("0.9.1", "0.9.1.0", "0.9.2", false)]
        [InlineData(null, null, "0.9.2", false)]
        public void PackageVersionMustNameTheFeedVersion(string product, string file, string feed, bool ok)
        {
            Assert.Equal(ok, Geometry.VersionMatches(product, file, feed));
        }

        [Fact]
        public void ChecksumIsLowerHexComparedIgnoringCase()
        {
            string got = Geometry.Sha256Hex(new MemoryStream(Encoding.ASCII.GetBytes("abc")));
            // Expected is the lowercase hex of the SHA-256 digest of the three ASCII bytes "abc".
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", got);
            Assert.True(Geometry.HexEquals(got, got.ToUpperInvariant()));
            // This value differs from the digest only in its last hex digit.
            Assert.False(Geometry.HexEquals(got, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ae"));
        }
    }
}
