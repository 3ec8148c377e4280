using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace MonitorAlign {
  // The raw EDID record from the registry, so the layout record can carry it and tell a
  // monitor apart from every other build of the same model. The WMI serial is only the
  // fallback when no EDID is registered.
  internal static class Edid {
    /// <summary>
    /// One lock covers both caches and the reads, so concurrent callers wait rather than probing
    /// the same device twice.
    /// </summary>
    private static readonly object gate = new object();
    private static readonly Dictionary<string, byte[]> blobs = new Dictionary<string, byte[]>();
    private static readonly Dictionary<string, string> wmi = new Dictionary<string, string>();

    // Safe to call at any time: wipes both caches so the next read re-queries the system.
    public static void Invalidate() {
      lock (gate) { blobs.Clear(); wmi.Clear(); }   // a freshly plugged monitor must be read again, not served from cache
    }

    public static byte[] Read(string devicePath) {
      string key = Layouts.EdidRegistryKey(devicePath);
      // A device path with no registry key mapping gives null and is not cached.
      if (key == null) return null;
      lock (gate) {
        byte[] hit;
        if (blobs.TryGetValue(key, out hit)) return hit;
        byte[] blob;
        try {
          using (RegistryKey r = Registry.LocalMachine.OpenSubKey(key))
            blob = r == null ? null : r.GetValue("EDID") as byte[];
        } catch (Exception e) { Log.Write("edid read failed " + key + ": " + e.Message); blob = null; }
        if (blob == null) Log.Write("edid missing for " + devicePath);
        blobs[key] = blob;   // null is cached too — the probe that failed must not run again on every read
        return blob;
      }
    }

    public static string FallbackSerial(string devicePath) {
      string key = Layouts.EdidRegistryKey(devicePath);
      if (key == null) return null;
      lock (gate) {
        string hit;
        if (wmi.TryGetValue(key, out hit)) return hit;
        try { hit = WmiSerial(devicePath); }
        catch (Exception e) { Log.Write("wmi serial failed: " + e.Message); hit = null; }
        // A failed WMI lookup is cached as null too, so it isn't retried until Invalidate.
        wmi[key] = hit;
        return hit;
      }
    }

    // The WMI instance name starts with the device's enum path, upper-cased — so match
    // on that prefix, and trust the serial as-is (spaces are part of it).
    private static string WmiSerial(string devicePath) {
      string key = Layouts.EdidRegistryKey(devicePath);
      // Cuts the Enum root and the trailing Device Parameters from the registry key, then
      // upper-cases what remains so it compares with the WMI instance name.
      key = key.Substring("SYSTEM\\CurrentControlSet\\Enum\\".Length);
      key = key.Substring(0, key.Length - "\\Device Parameters".Length).ToUpperInvariant();
      using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\wmi", "SELECT InstanceName, SerialNumberID FROM WmiMonitorID"))
      using (ManagementObjectCollection hits = s.Get()) {
        foreach (ManagementObject o in hits) {
          // The first instance whose name starts with that path is used.
          if ((o["InstanceName"] as string ?? "").ToUpperInvariant().StartsWith(key, StringComparison.Ordinal)) {
            ushort[] id = o["SerialNumberID"] as ushort[];
            if (id == null) return null;
            List<char> cs = new List<char>();
            // SerialNumberID is a zero-padded array; reading stops at the first zero.
            foreach (ushort c in id) { if (c == 0) break; cs.Add((char)c); }
            return new string(cs.ToArray());
          }
        }
      }
      return null;
    }
  }
}
