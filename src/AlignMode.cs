using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MonitorAlign {
  // "화면 경계 맞추기" — pick the exact edge segment on each screen (click anywhere on the
  // other monitor), the app lines the two chosen edges up end to end. Click-based, not
  // drag-based: the segment actually used comes right off the picks.
  internal sealed class Pick {
    public Display Disp;
    public EdgePick Edge;
  }

  /// <summary>
  /// Drives the two-click pick flow with one overlay per screen. IsActive is true exactly while
  /// overlays exist, so Stop is what ends the mode.
  /// </summary>
  internal sealed class AlignMode {
    private readonly List<OverlayForm> forms = new List<OverlayForm>();
    private Pick first;
    // The short wait between the second pick and the apply; any later click or Stop cancels it.
    private Timer pending;

    public event Action<Pick, Pick> Picked;
    public event Action ActiveChanged;
    public bool IsActive { get { return forms.Count > 0; } }

    // ActiveChanged fires the same way however the mode ends — Esc, Stop, or a pick at the
    // end of the flow — so nothing that has to follow the mode can go stale.

    public bool Start() {
      // Stop first, so a repeated Start never leaves older overlays or a stale first pick behind.
      Stop();
      List<Display> ds = Displays.All();
      // The flow pairs one edge on each of two screens, so any other count refuses and returns
      // false with nothing shown.
      if (ds.Count != 2) { Log.Write("align mode refused: " + ds.Count + " screens"); return false; }
      Log.Write("align mode start " + Displays.Describe(ds));
      foreach (Display d in ds) {
        OverlayForm f = new OverlayForm(d);
        // Each handler captures its own f (a foreach variable is fresh per iteration), so a click
        // is credited to the screen it landed on.
        f.Clicked += delegate(Pt p) { OnClick(f, p); };
        f.Cancel += delegate { Log.Write("align mode cancelled (esc)"); Stop(); };
        forms.Add(f);
      }
      // Texts are set before Show so the first paint already carries the prompt.
      RefreshTexts();
      foreach (OverlayForm f in forms) f.Show();
      Native.POINT cp; Native.GetCursorPos(out cp);
      // If the cursor is on no overlay's bounds, the first overlay takes focus instead.
      OverlayForm active = forms.FirstOrDefault(delegate(OverlayForm f) { return f.Disp.Bounds.Contains(new Pt(cp.X, cp.Y)); }) ?? forms[0];
      active.Activate();
      Native.SetForegroundWindow(active.Handle);   // take focus so Esc reaches the overlay right away
      if (ActiveChanged != null) ActiveChanged();
      return true;
    }

    public void Stop() {
      // Read before clearing so ActiveChanged fires only when the mode really ends; Stop on an
      // idle mode stays silent.
      bool was = forms.Count > 0;
      if (pending != null) { pending.Dispose(); pending = null; }
      foreach (OverlayForm f in forms) { f.Close(); f.Dispose(); }
      forms.Clear(); first = null;
      if (was && ActiveChanged != null) ActiveChanged();
    }

    private void OnClick(OverlayForm f, Pt p) {
      Display d = f.Disp;
      if (pending != null) { pending.Dispose(); pending = null; }
      // A click on the screen that already holds the first pick re-picks rather than completing;
      // only the other screen completes.
      if (first != null && first.Disp.DeviceName != d.DeviceName) {
        // Second pick, on the other screen: its point falls on its opposite edge. The first
        // pick stays on screen while the second is being chosen — otherwise you can't see
        // what you're lining them up against.
        Side wanted = Geometry.Opposite(first.Edge.Side);
        Pick second = new Pick { Disp = d, Edge = Geometry.Pick(d.Bounds, p, wanted) };
        Log.Write("align pick2 " + d.DeviceName + " side=" + wanted + " pos=" + second.Edge.Pos + " click=" + p);
        f.Mark(second.Edge);
        // The user needs to see both picks side by side before the apply runs.
        Pick a = first;
        Timer t = pending = new Timer { Interval = 250 };
        // One-shot timer, disposed in its own tick unless a later click or Stop disposes it first,
        // so only the last pick is applied, at most once. Stop runs before Picked, so the overlays
        // are gone and IsActive is false when the layout changes.
        t.Tick += delegate { t.Stop(); t.Dispose(); Stop(); if (Picked != null) Picked(a, second); };
        t.Start();
      } else {
        // First pick (the mode opens with the screen your cursor is on, so any click sets
        // the starting point): the edge nearest the click is the one treated as "this
        // screen's edge". You can re-pick as often as you like before completing with the
        // other screen (Esc cancels).
        Side side = Geometry.NearestEdge(d.Bounds, p);
        first = new Pick { Disp = d, Edge = Geometry.Pick(d.Bounds, p, side) };
        Log.Write("align pick1 " + d.DeviceName + " side=" + side + " pos=" + first.Edge.Pos + " click=" + p);
        // Only the clicked screen keeps a mark, so at most one first pick is ever shown.
        foreach (OverlayForm q in forms) if (q != f) q.ClearMark();
        f.Mark(first.Edge);   // starting point re-picked: reopen ② for the other screen
        RefreshTexts();
      }
    }

    /// <summary>
    /// Three prompt states per overlay: nothing picked yet, this screen holds the first pick, or
    /// this screen awaits the second.
    /// </summary>
    private void RefreshTexts() {
      foreach (OverlayForm f in forms) {
        if (first == null)
          f.SetText(L.T("① 다른 화면으로 넘어갈 자리를 클릭하세요", "① Click where you want to cross to the other screen"),
                    L.T("가장자리 근처를 누르면 가장 가까운 끝이 연결점이 돼요 · Esc 취소", "Click near an edge; the closest edge becomes the connection point · Esc to cancel"));
        else if (first.Disp.DeviceName == f.Disp.DeviceName)
          f.SetText(L.T("① 출발점을 골랐어요", "① Starting point picked"),
                    L.T(f.Disp.Name + " " + L.Side(first.Edge.Side) + " 가장자리\n다른 곳을 누르면 바꿀 수 있어요 · Esc 취소", f.Disp.Name + " · " + L.Side(first.Edge.Side) + " edge\nClick elsewhere to change it · Esc to cancel"));
        else
          f.SetText(L.T("② 이 화면에서 들어올 자리를 클릭하세요", "② Click where you want to come in on this screen"),
                    L.T("이 화면의 " + L.Side(Geometry.Opposite(first.Edge.Side)) + " 가장자리에서 이 위치로 이어져요 · Esc 취소", "You'll come in through this screen's " + L.Side(Geometry.Opposite(first.Edge.Side)) + " edge at this point · Esc to cancel"));
      }
    }
  }

  // One per screen, same bounds as the screen. Covers the whole thing to capture a click
  // anywhere (not just on the border) and to tell where you are while picking.
  internal sealed class OverlayForm : Form {
    public readonly Display Disp;
    public event Action<Pt> Clicked;
    public event Action Cancel;

    private readonly Font titleFont, subFont;
    private static readonly Color Accent = Color.FromArgb(0x28, 0x96, 0xFF);
    private string title = "", sub = "";
    private Side? edge;
    private Point? marker;

    /// <summary>
    /// Fonts are in pixels scaled by Dpi/96, e.g. 144 dpi gives a 45 px title. AutoScaleMode.None
    /// keeps WinForms from scaling them again.
    /// </summary>
    public OverlayForm(Display d) {
      Disp = d;
      float s = d.Scale;
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.Manual;
      AutoScaleMode = AutoScaleMode.None;
      TopMost = true;
      BackColor = Color.Black;
      Opacity = 0.62;
      KeyPreview = true;
      Cursor = Cursors.Cross;
      DoubleBuffered = true;
      SetBounds(d.Bounds.X, d.Bounds.Y, d.Bounds.W, d.Bounds.H);

      titleFont = new Font("Malgun Gothic", 30f * s, FontStyle.Bold, GraphicsUnit.Pixel);
      subFont = new Font("Malgun Gothic", 17f * s, FontStyle.Regular, GraphicsUnit.Pixel);
    }

    // WS_EX_TOOLWINDOW: keeps the overlay out of Alt+Tab.
    protected override CreateParams CreateParams {
      get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x80; return cp; }
    }

    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      // Bounds are set again once shown, so the overlay ends up covering exactly its screen even
      // if showing changed them.
      SetBounds(Disp.Bounds.X, Disp.Bounds.Y, Disp.Bounds.W, Disp.Bounds.H);
    }

    public void SetText(string t, string s) { title = t; sub = s; Invalidate(); }
    public void Mark(EdgePick e) {
      edge = e.Side;
      // The actual pick point, drawn right there on the border: on long edges the same
      // color band looks identical wherever you clicked.
      int m = (int)(12f * Disp.Scale);
      // The marker is clamped m pixels inside the client area. At 96 dpi m=12, so a click at x=0
      // is drawn at x=12 and the 11 px circle stays fully on screen.
      int lx = Math.Min(Math.Max(e.EdgePt.X - Disp.Bounds.X, m), Disp.Bounds.W - m);
      int ly = Math.Min(Math.Max(e.EdgePt.Y - Disp.Bounds.Y, m), Disp.Bounds.H - m);
      marker = new Point(lx, ly);
      Invalidate();
    }
    public void ClearMark() { edge = null; marker = null; Invalidate(); }

    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);
      if (e.Button != MouseButtons.Left) return;
      // e.X/e.Y are client coordinates. Adding the screen origin gives virtual-desktop
      // coordinates, the space Bounds and Geometry use.
      if (Clicked != null) Clicked(new Pt(Disp.Bounds.X + e.X, Disp.Bounds.Y + e.Y));
    }

    protected override void OnKeyDown(KeyEventArgs e) {
      base.OnKeyDown(e);
      if (e.KeyCode == Keys.Escape && Cancel != null) { e.Handled = true; Cancel(); }
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.Clear(Color.Black);
      float s = Disp.Scale;
      int w = ClientSize.Width, h = ClientSize.Height;
      int pad = (int)(40f * s);
      // The title band sits just above the vertical centre and the subtitle just below it, both
      // sized by the screen's DPI.
      Rectangle tr = new Rectangle(pad, h / 2 - (int)(60f * s), w - 2 * pad, (int)(50f * s));
      Rectangle sr = new Rectangle(pad, h / 2 - (int)(4f * s), w - 2 * pad, (int)(80f * s));
      TextRenderer.DrawText(g, title, titleFont, tr, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
      TextRenderer.DrawText(g, sub, subFont, sr, Color.FromArgb(0xDC, 0xDC, 0xDC), TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
      if (edge != null) {
        // Never thinner than 6 px, even when the scale is below 1.
        int band = Math.Max(6, (int)(6f * s));
        Rectangle r;
        switch (edge.Value) {
          case Side.Top:    r = new Rectangle(0, 0, w, band); break;
          case Side.Bottom: r = new Rectangle(0, h - band, w, band); break;
          case Side.Left:   r = new Rectangle(0, 0, band, h); break;
          default:          r = new Rectangle(w - band, 0, band, h); break;
        }
        using (SolidBrush b = new SolidBrush(Accent)) g.FillRectangle(b, r);
      }
      if (marker != null) {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        int rad = (int)(11f * s);
        Rectangle m = new Rectangle(marker.Value.X - rad, marker.Value.Y - rad, 2 * rad, 2 * rad);
        using (SolidBrush fill = new SolidBrush(Accent)) g.FillEllipse(fill, m);
        // Inset by half the 3*s pen width, so the stroke's outer edge meets the filled circle's
        // edge, e.g. 1.5 px at scale 1.
        int r = (int)(1.5 * s);
        using (Pen ring = new Pen(Color.White, 3f * s)) g.DrawEllipse(ring, Rectangle.Inflate(m, -r, -r));
      }
    }

    protected override void Dispose(bool disposing) {
      if (disposing) { titleFont.Dispose(); subFont.Dispose(); }
      base.Dispose(disposing);
    }
  }
}
