using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace MonitorAlign {
  /// <summary>
  /// Performs moves and keeps exactly one step of undo.
  /// </summary>
  internal sealed class Engine {
    private List<OriginMove> lastMoves;
    private string lastPrimary;     // set only by a layout apply — undo then restores the main flag too

    public bool CanUndo { get { return lastMoves != null && lastMoves.Count > 0; } }

    // Called after the two picks are chosen. The picked edges are joined, then the cursor
    // is placed on the target monitor at the same spot along the edge.
    public void Connect(Pick a, Pick b, Action<bool, Pt> onDone) {
      // Screens are re-read because the layout may have changed since the overlays were built.
      List<Display> ds = Displays.All();
      Display A = ds.FirstOrDefault(delegate(Display d) { return d.DeviceName == a.Disp.DeviceName; });
      Display B = ds.FirstOrDefault(delegate(Display d) { return d.DeviceName == b.Disp.DeviceName; });
      if (ds.Count != 2 || A == null || B == null) {
        Log.Write("connect aborted: screens changed " + Displays.Describe(ds));
        onDone(false, new Pt());
        return;
      }
      Side side = a.Edge.Side;
      Pt bNew = Geometry.Connect(side, a.Edge.Pos, b.Edge.Pos, A.Bounds, B.Bounds, 40);
      // The primary stays where it is; whichever of the two is not primary is moved.
      Display moved = B.Primary ? A : B;
      Pt newOrigin = B.Primary ? Geometry.InvertForPrimary(bNew, A.Bounds, B.Bounds) : bNew;
      // undo puts the moved screen back where it was
      lastMoves = new List<OriginMove> { new OriginMove(moved.DeviceName, moved.Bounds.Origin) };
      // A null lastPrimary marks a single-screen undo, which Undo replays through SetOrigin on
      // lastMoves[0].
      lastPrimary = null;
      int rc = Displays.SetOrigin(moved.DeviceName, newOrigin);
      Log.Write("connect side=" + side + " aPos=" + a.Edge.Pos + " bPos=" + b.Edge.Pos + " n=" + bNew + " move " + moved.DeviceName + " " + moved.Bounds.Origin + " -> " + newOrigin + " rc=" + rc);
      if (rc != Native.DISP_CHANGE_SUCCESSFUL) {
        // do NOT report success when the apply itself failed — a caller that treats this check
        // as done would leave the two monitors misaligned with nothing surfaced to the user
        lastMoves = null;
        onDone(false, new Pt());
        return;
      }
      // how far along its edge the picked point was — keeps the warped cursor on the same visual spot, not the middle
      int rel = a.Edge.Pos - (Geometry.IsHorizontal(side) ? A.Bounds.Left : A.Bounds.Top);
      // Bounds are re-read after the delay, so the warp uses the layout as applied.
      After(700, delegate {
        List<Display> now = Displays.All();
        Log.Write("after: " + Displays.Describe(now));
        Display A2 = now.FirstOrDefault(delegate(Display d) { return d.DeviceName == A.DeviceName; });
        Display B2 = now.FirstOrDefault(delegate(Display d) { return d.DeviceName == B.DeviceName; });
        // If either screen is gone, the move still reports success, with no cursor warp.
        if (A2 == null || B2 == null) { onDone(true, new Pt()); return; }
        Pt c = Geometry.WarpPoint(side, rel, A2.Bounds, B2.Bounds, (int)(40f * B2.Scale));
        Native.SetCursorPos(c.X, c.Y);
        onDone(true, c);
      });
    }

    // Undo after a layout apply restores every screen's origin and the main flag.
    public bool ApplyLayout(IList<OriginMove> moves, string newMain, string label) {
      List<Display> before = Displays.All();
      Display oldMain = before.FirstOrDefault(delegate(Display d) { return d.Primary; });
      // Snapshot of every screen, not only those in moves, taken before the apply.
      lastMoves = before.Select(delegate(Display d) { return new OriginMove(d.DeviceName, d.Bounds.Origin); }).ToList();
      // With no primary found, undo restores newMain as main.
      lastPrimary = oldMain != null ? oldMain.DeviceName : newMain;
      int rc = Displays.ApplyLayout(moves, newMain);
      Log.Write(label + " before " + Displays.Describe(before) + " move " + Layouts.MovesText(moves) + " main=" + newMain + " rc=" + rc);
      After(700, delegate { Log.Write("after: " + Displays.Describe(Displays.All())); });
      return rc == Native.DISP_CHANGE_SUCCESSFUL;
    }

    public bool Undo() {
      if (!CanUndo) return false;
      int rc = lastPrimary == null
        ? Displays.SetOrigin(lastMoves[0].Key, lastMoves[0].Origin)
        : Displays.ApplyLayout(lastMoves, lastPrimary);
      Log.Write("undo " + Layouts.MovesText(lastMoves) + (lastPrimary != null ? " main=" + lastPrimary : "") + " rc=" + rc);
      if (rc != Native.DISP_CHANGE_SUCCESSFUL) return false;
      // Cleared only on success, so a failed undo can be tried again.
      lastMoves = null;
      lastPrimary = null;
      return true;
    }

    private static void After(int ms, Action a) {
      Timer t = new Timer { Interval = ms };
      t.Tick += delegate { t.Stop(); t.Dispose(); a(); };
      t.Start();
    }
  }
}
