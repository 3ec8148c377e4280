using System;
using System.IO;
using System.Text;

namespace MonitorAlign
{
    /// <summary>A point in virtual-desktop coordinates, physical pixels.</summary>
    public struct Pt
    {
        public int X, Y;
        public Pt(int x, int y) { X = x; Y = y; }
        public override string ToString() { return "(" + X + "," + Y + ")"; }
    }

    /// <summary>A rectangle in virtual-desktop coordinates; Right and Bottom are exclusive.</summary>
    public struct Rect
    {
        public int X, Y, W, H;
        public Rect(int x, int y, int w, int h) { X = x; Y = y; W = w; H = h; }
        public int Left { get { return X; } }
        public int Top { get { return Y; } }
        public int Right { get { return X + W; } }
        public int Bottom { get { return Y + H; } }
        public Pt Origin { get { return new Pt(X, Y); } }
        public bool Contains(Pt p) { return p.X >= X && p.X < Right && p.Y >= Y && p.Y < Bottom; }
        public override string ToString() { return W + "x" + H + "@(" + X + "," + Y + ")"; }
    }

    /// <summary>Appends timestamped lines to a log file in the user's local application data.</summary>
    internal static class Log
    {
        public static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MonitorAlign", "MonitorAlign.log");
        static readonly object gate = new object();

        /// <summary>Never throws: a log that can't be written loses the line.</summary>
        public static void Write(string line)
        {
            try
            {
                lock (gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
    }

    internal static class Version
    {
        /// <summary>The assembly's version (the project's Version), as major.minor.build.</summary>
        public static readonly string Number = typeof(Version).Assembly.GetName().Version.ToString(3);
    }
}
