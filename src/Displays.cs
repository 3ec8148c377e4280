using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MonitorAlign {
  /// <summary>
  /// Snapshot of one monitor at enumeration time; Bounds and Primary are not updated after a layout
  /// change.
  /// </summary>
  internal sealed class Display {
    public string DeviceName;      // \\.\DISPLAY1 — stable while Windows is up; the key for changes
    public Rect Bounds;            // virtual-desktop coordinates, physical pixels
    public bool Primary;
    public uint Dpi = 96;
    public bool BuiltIn;           // panel that sleeps with the lid
    public string Friendly = "";   // monitor's own name, e.g. "DELL P2419H"
    public string Name = "";       // resolved after enumeration (may be a short label)
    public string DevicePath = ""; // monitor device path — where the EDID is registered
    public string Port = "";       // hardware identity, e.g. "DP-4" / "HDMI-0" / "DVI-3" — what tells same-model screens apart
    public DisplayIdent Ident = new DisplayIdent(0, 0, null, null, false);
    /// <summary>
    /// 1.0 at 96 dpi; 144 dpi gives 1.5.
    /// </summary>
    public float Scale { get { return Dpi / 96f; } }
    public override string ToString() {
      return DeviceName + (Primary ? "[주]" : "") + " " + Bounds + " dpi=" + Dpi + (BuiltIn ? " builtin" : "")
        + (Friendly.Length > 0 ? " '" + Friendly + "'" : "") + " " + Ident.Key + (Port.Length > 0 ? " " + Port : "");
    }
  }

  // Friendly names live in the display config (DisplayConfigGetDeviceInfo), not in
  // EnumDisplayMonitors — joined to the GDI list by source GDI device name. EnumDisplayDevices's
  // DeviceString would give "모니터일반", the same useless string for every monitor.
  internal sealed class TargetRecord {
    public string Friendly = "";
    public bool BuiltIn;
    public string DevicePath = "";
    public ushort EdidManufacturer;   // from the target name reply
    public ushort EdidProduct;
  }

  internal static class Displays {
    public static List<Display> All() {
      List<Display> list = new List<Display>();
      // Returning true keeps enumeration going. A monitor whose GetMonitorInfo fails is left out
      // of the list.
      Native.MonitorEnumProc cb = delegate(IntPtr h, IntPtr hdc, ref Native.RECT rc, IntPtr data) {
        Native.MONITORINFOEX mi = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf(typeof(Native.MONITORINFOEX)) };
        if (Native.GetMonitorInfo(h, ref mi)) {
          Display d = new Display {
            DeviceName = mi.szDevice,
            Bounds = new Rect(mi.rcMonitor.Left, mi.rcMonitor.Top, mi.rcMonitor.Right - mi.rcMonitor.Left, mi.rcMonitor.Bottom - mi.rcMonitor.Top),
            Primary = (mi.dwFlags & Native.MONITORINFOF_PRIMARY) != 0
          };
          try {
            uint dx, dy;
            // Any failure, including the call being unavailable, leaves Dpi at 96.
            if (Native.GetDpiForMonitor(h, 0, out dx, out dy) == 0 && dx > 0) d.Dpi = dx;
          } catch { }
          list.Add(d);
        }
        return true;
      };
      Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, cb, IntPtr.Zero);
      // Keeps the delegate reachable until enumeration returns, so the native callback never
      // reaches a collected delegate.
      GC.KeepAlive(cb);
      AssignNames(list);                               // must see ALL monitors to spot a duplicate human name
      return list;
    }

    /// <summary>
    /// Built-in panels keep their generic label; other screens prefer the monitor's own name. An
    /// empty Port becomes null.
    /// </summary>
    public static List<LiveDisplay> Live() {
      return All().Select(delegate(Display d) {
        return new LiveDisplay {
          Key = d.DeviceName,
          Ident = d.Ident,
          Port = d.Port.Length > 0 ? d.Port : null,
          Name = d.Friendly.Length > 0 && !d.BuiltIn ? d.Friendly : d.Name,
          Bounds = d.Bounds,
          IsMain = d.Primary
        };
      }).ToList();
    }

    private static void AssignNames(List<Display> list) {
      Dictionary<string, TargetRecord> byGdi = null;
      // If the config query throws, only names and identity are lost. Every monitor still gets a
      // generic label.
      try { byGdi = TargetInfo(); } catch (Exception e) { Log.Write("display names unavailable: " + e.Message); }
      foreach (Display d in list) {
        TargetRecord info;
        // Map keys are upper-cased, so GDI names match case-insensitively.
        if (byGdi != null && byGdi.TryGetValue(d.DeviceName.ToUpperInvariant(), out info)) {
          d.Friendly = info.Friendly ?? "";
          d.BuiltIn = info.BuiltIn;
          d.DevicePath = info.DevicePath ?? "";
          d.Port = Layouts.PortFromDevicePath(d.DevicePath) ?? "";
          byte[] edid = Edid.Read(d.DevicePath);
          // The WMI serial is queried only when no EDID blob is found.
          d.Ident = Layouts.IdentityFrom(info.EdidManufacturer, info.EdidProduct, d.BuiltIn, edid, edid == null ? Edid.FallbackSerial(d.DevicePath) : null);
        }
        // Set whether or not a target record matched, so every screen has a label.
        d.Name = d.BuiltIn ? L.T("노트북 화면", "Laptop screen") : d.Primary ? L.T("주 모니터", "Main monitor") : L.T("보조 모니터", "Second monitor");
      }
      // When the labels no longer tell the screens apart, every screen gets a plain
      // ordinal name ("화면 N" / "Screen N") in this enumeration's order.
      if (list.Select(x => x.Name).Distinct().Count() != list.Count)
        for (int i = 0; i < list.Count; i++) list[i].Name = L.T("화면 ", "Screen ") + (i + 1);
    }

    /// <summary>
    /// Maps upper-cased GDI source name to target data. The map is empty when the config can't be
    /// queried.
    /// </summary>
    private static Dictionary<string, TargetRecord> TargetInfo() {
      Dictionary<string, TargetRecord> map = new Dictionary<string, TargetRecord>();
      // Active-only: an inactive target still has settings but draws nothing, and joining
      // one to an ACTIVE source is meaningless.
      uint np, nm;
      if (Native.GetDisplayConfigBufferSizes(Native.QDC_ONLY_ACTIVE_PATHS, out np, out nm) != Native.ERROR_SUCCESS) return map;
      Native.DISPLAYCONFIG_PATH_INFO[] paths = new Native.DISPLAYCONFIG_PATH_INFO[np];
      Native.DISPLAYCONFIG_MODE_INFO[] modes = new Native.DISPLAYCONFIG_MODE_INFO[nm];
      // QueryDisplayConfig can lower np and nm by ref, so the loop runs over the count it
      // returned, not the buffer length.
      if (Native.QueryDisplayConfig(Native.QDC_ONLY_ACTIVE_PATHS, ref np, paths, ref nm, modes, IntPtr.Zero) != Native.ERROR_SUCCESS) return map;
      for (int i = 0; i < np; i++) {
        Native.DISPLAYCONFIG_PATH_INFO p = paths[i];
        Native.DISPLAYCONFIG_SOURCE_DEVICE_NAME sd = new Native.DISPLAYCONFIG_SOURCE_DEVICE_NAME();
        sd.header.type = Native.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
        sd.header.size = (uint)Marshal.SizeOf(typeof(Native.DISPLAYCONFIG_SOURCE_DEVICE_NAME));
        sd.header.adapterId = p.sourceInfo.adapterId;
        sd.header.id = p.sourceInfo.id;
        // A path whose source name can't be read is skipped, since that name is the only join key.
        if (Native.DisplayConfigGetDeviceInfo(ref sd) != Native.ERROR_SUCCESS) continue;
        Native.DISPLAYCONFIG_TARGET_DEVICE_NAME td = new Native.DISPLAYCONFIG_TARGET_DEVICE_NAME();
        td.header.type = Native.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
        td.header.size = (uint)Marshal.SizeOf(typeof(Native.DISPLAYCONFIG_TARGET_DEVICE_NAME));
        td.header.adapterId = p.targetInfo.adapterId;
        td.header.id = p.targetInfo.id;
        TargetRecord rec = new TargetRecord();
        uint tech = p.targetInfo.outputTechnology;     // path value — replaced by the name reply's when that succeeds
        if (Native.DisplayConfigGetDeviceInfo(ref td) == Native.ERROR_SUCCESS) {
          rec.Friendly = td.monitorFriendlyDeviceName ?? "";
          rec.DevicePath = td.monitorDevicePath ?? "";
          rec.EdidManufacturer = td.edidManufactureId;
          rec.EdidProduct = td.edidProductCodeId;
          tech = td.outputTechnology;
        }
        rec.BuiltIn = tech == Native.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL
          || tech == Native.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED
          || tech == 13u;                              // UDI embedded
        string gdi = (sd.viewGdiDeviceName ?? "").ToUpperInvariant();
        // In a cloned setup several targets share one source; only the first path per GDI name is
        // kept.
        if (gdi.Length > 0 && !map.ContainsKey(gdi)) map[gdi] = rec;
      }
      return map;
    }

    public static string Describe(IEnumerable<Display> ds) {
      return string.Join(" | ", ds.Select(delegate(Display d) { return d.ToString(); }));
    }

    /// <summary>
    /// A single-screen move: stage it, then commit. A failed stage returns its code without
    /// committing.
    /// </summary>
    public static int SetOrigin(string deviceName, Pt origin) {
      int rc = Stage(deviceName, origin, false);
      if (rc != Native.DISP_CHANGE_SUCCESSFUL) return rc;
      return Commit();
    }

    // One commit for however many screens move — the intermediate positions Windows
    // passes through (old layout, new layout) are only ever meaningful together.
    public static int ApplyLayout(IList<OriginMove> moves, string primaryDevice) {
      // The primary device is staged first and carries CDS_SET_PRIMARY. The first failing stage
      // returns its code and Commit never runs.
      foreach (OriginMove m in Layouts.NormalizeForPrimary(moves, primaryDevice).OrderBy(delegate(OriginMove m) { return m.Key == primaryDevice ? 0 : 1; })) {
        int rc = Stage(m.Key, m.Origin, m.Key == primaryDevice);
        if (rc != Native.DISP_CHANGE_SUCCESSFUL) return rc;
      }
      return Commit();
    }

    private static int Stage(string deviceName, Pt origin, bool setPrimary) {
      Native.DEVMODE dm = new Native.DEVMODE();
      dm.dmSize = (ushort)Marshal.SizeOf(typeof(Native.DEVMODE));
      // Returns -100 when the current mode can't be read, so callers get a non-success code.
      if (!Native.EnumDisplaySettings(deviceName, Native.ENUM_CURRENT_SETTINGS, ref dm)) { Log.Write("EnumDisplaySettings failed for " + deviceName); return -100; }
      Log.Write("devmode " + deviceName + " pos=(" + dm.dmPositionX + "," + dm.dmPositionY + ") " + dm.dmPelsWidth + "x" + dm.dmPelsHeight + " -> (" + origin.X + "," + origin.Y + ")" + (setPrimary ? " primary" : ""));
      // Only the position field is marked, so resolution, refresh and orientation stay as they
      // are.
      dm.dmFields = Native.DM_POSITION;
      dm.dmPositionX = origin.X; dm.dmPositionY = origin.Y;
      // CDS_NORESET records the change without applying it; the null-device call in Commit applies
      // everything staged at once.
      uint flags = Native.CDS_NORESET | Native.CDS_UPDATEREGISTRY | (setPrimary ? Native.CDS_SET_PRIMARY : 0);
      int rc = Native.ChangeDisplaySettingsEx(deviceName, ref dm, IntPtr.Zero, flags, IntPtr.Zero);
      if (rc != Native.DISP_CHANGE_SUCCESSFUL) Log.Write("ChangeDisplaySettingsEx(stage) " + deviceName + " = " + rc);
      return rc;
    }

    private static int Commit() {
      int rc = Native.ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);
      if (rc != Native.DISP_CHANGE_SUCCESSFUL) Log.Write("ChangeDisplaySettingsEx(commit) = " + rc);
      return rc;
    }
  }
}
