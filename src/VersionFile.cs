/*
 * Maps a JSON version feed onto data-contract classes: the top-level object carries a "windows"
 * entry holding version, url, sha256 and notes strings.
 */
using System.Windows.Forms;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;
using System.Management;

namespace MonitorAlign {
  [DataContract]
  internal sealed class VersionFile {
    /// <summary>
    /// A feed with no "windows" key leaves this null.
    /// </summary>
    [DataMember(Name = "windows")] public VersionEntry Windows;
  }

  /// <summary>The feed's windows entry.</summary>
  [DataContract]
  internal sealed class VersionEntry {
    [DataMember(Name = "version")] public string Version;
    [DataMember(Name = "url")] public string Url;
    /// <summary>
    /// Read from the feed's "sha256" key.
    /// </summary>
    [DataMember(Name = "sha256")] public string Sha256;
    [DataMember(Name = "notes")] public string Notes;
  }
}
