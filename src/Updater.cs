using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MonitorAlign {

    /// <summary>
    /// Checks for a new release and installs it. Every exit path logs what happened.
    ///
    /// Windows keeps a running exe open for writing, so the new build cannot replace the file it is
    /// running from. The swap is therefore done after this process has gone: a small command script
    /// waits for this PID to exit, copies the new exe over, and starts it again. The package holds a
    /// single MonitorAlign.exe, so the script copies one file over one file.
    /// </summary>
    internal sealed class Updater {

        public const string VersionUrl = "https://updates.example/sideproject/monitoralign/version.json";

        private readonly Control ui;
        private readonly Action exitApp;
        private bool busy;

        /// <summary>Called with the feed's support text on every check that reads the feed.</summary>
        public Action<string> Received;

        public Updater(Control ui, Action exitApp) {
            this.ui = ui;
            this.exitApp = exitApp;
            // OR keeps whatever protocols are already enabled; the setter can throw on some
            // systems and is then ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        public void Check(bool manual) {
            // Runs on the UI thread; busy is also cleared only there, so a second check while one
            // is running or while a download is staged is dropped.
            if (busy) return;
            busy = true;
            Log.Write("update check (" + (manual ? "manual" : "auto") + ")");
            Task.Run(() => {
                FeedRead read = null;
                string err = null;
                try { read = Fetch(); } catch (Exception ex) { err = ex.Message; }
                ui.BeginInvoke(new Action(() => {
                    busy = false;
                    // Support text is delivered even when the feed has no usable windows entry,
                    // and a failing handler must not stop the result dialog.
                    if (read != null && Received != null) {
                        try { Received(read.Support); } catch (Exception ex) { Log.Write("update feed handler failed: " + ex.Message); }
                    }
                    OnChecked(read == null ? null : read.Windows, err, manual);
                }));
            });
        }

        private static FeedRead Fetch() {
            // Bypass caches: a unique query string plus a no-cache, no-store request policy.
            var req = (HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("MONITORALIGN_UPDATE_URL") ?? VersionUrl) + "?t=" + DateTime.UtcNow.Ticks);
            // Fifteen seconds for connect and for each read, so a stalled feed ends the check
            // instead of leaving busy set.
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.UserAgent = "MonitorAlign/" + Version.Number + " (Windows)";
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var ms = new MemoryStream()) {
                stream.CopyTo(ms);
                return FeedJson.Parse(ms.ToArray());
            }
        }

        private void OnChecked(VersionEntry e, string err, bool manual) {
            if (err != null || e == null || string.IsNullOrEmpty(e.Version)) {
                Log.Write("update check failed: " + (err ?? "no windows entry"));
                if (manual) MessageBox.Show(L.T("업데이트 정보를 가져오지 못했어요. 잠시 뒤에 다시 시도해 주세요.", "Couldn't check for updates. Please try again later."),
                    "MonitorAlign", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Log.Write("update remote=" + e.Version + " local=" + Version.Number);
            // Equal or older remote versions both count as up to date, so a rolled-back feed never
            // offers a downgrade.
            if (Geometry.CompareVersions(e.Version, Version.Number) <= 0) {
                if (manual) MessageBox.Show(L.T("최신 버전이에요 (" + Version.Number + ")", "You're up to date (" + Version.Number + ")."),
                    "MonitorAlign", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Without both a url and a hash there is nothing to verify the download against, so
            // the entry is ignored.
            if (string.IsNullOrEmpty(e.Url) || string.IsNullOrEmpty(e.Sha256)) {
                Log.Write("update entry missing url or sha256, ignored");
                if (manual) MessageBox.Show(L.T("업데이트 정보가 올바르지 않아요.", "The update information is invalid."), "MonitorAlign");
                return;
            }

            string msg = L.T("새 버전 " + e.Version + "이 있어요. 지금 업데이트할까요?", "Version " + e.Version + " is available. Update now?");
            if (!string.IsNullOrEmpty(e.Notes)) msg += "\n\n" + e.Notes;
            // Set again before the prompt so no other check can start while it is open or while
            // the download runs.
            busy = true;
            var r = MessageBox.Show(msg, L.T("MonitorAlign 업데이트", "MonitorAlign Update"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) { busy = false; Log.Write("update declined"); return; }

            Task.Run(() => {
                string script = null;
                string error = null;
                try { script = Prepare(e); } catch (Exception ex) { error = ex.Message; Log.Write("update prepare failed: " + ex); }
                ui.BeginInvoke(new Action(() => {
                    busy = false;
                    if (script == null) {
                        MessageBox.Show(L.T("업데이트하지 못했어요.\n", "Update failed.\n") + error,
                            "MonitorAlign", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    Launch(script);
                }));
            });
        }

        /// <summary>Downloads, checks and stages the new exe; returns "script|new.exe".</summary>
        private static string Prepare(VersionEntry e) {
            // The folder name carries the filtered version and this PID, so two running instances
            // never stage into the same folder; any leftover from an earlier try with the same
            // name is wiped first.
            string dir = Path.Combine(Path.GetTempPath(), "MonitorAlign-update-" + Ascii(e.Version) + "-" + Process.GetCurrentProcess().Id);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            string zip = Path.Combine(dir, "package.zip");

            var req = (HttpWebRequest)WebRequest.Create(e.Url);
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.UserAgent = "MonitorAlign/" + Version.Number + " (Windows)";
            using (var resp = req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var fs = File.Create(zip)) stream.CopyTo(fs);

            string got;
            using (var fs = File.OpenRead(zip)) got = Geometry.Sha256Hex(fs);
            // Any mismatch throws before extraction, so a package that fails the feed's sha256 is
            // never unpacked.
            if (!Geometry.HexEquals(got, e.Sha256))
                throw new InvalidDataException(L.T("내려받은 파일의 sha256이 맞지 않아요 (" + got + ")", "The downloaded file failed the sha256 check (" + got + ")."));
            Log.Write("update downloaded " + new FileInfo(zip).Length + " bytes sha256 ok");

            string extract = Path.Combine(dir, "new");
            ZipFile.ExtractToDirectory(zip, extract);
            string exe = Directory.GetFiles(extract, "MonitorAlign.exe", SearchOption.AllDirectories).FirstOrDefault();
            if (exe == null) throw new FileNotFoundException(L.T("압축 안에 MonitorAlign.exe가 없어요", "MonitorAlign.exe was not found in the package."));

            var ver = FileVersionInfo.GetVersionInfo(exe);
            // The exe's own version stamp must agree with the feed, so a correct checksum on the
            // wrong build is still refused.
            if (!Geometry.VersionMatches(ver.ProductVersion, ver.FileVersion, e.Version)) {
                Log.Write("update skipped: package exe is " + (ver.ProductVersion ?? ver.FileVersion ?? "?") + ", feed says " + e.Version);
                throw new InvalidDataException(L.T("내려받은 파일의 버전이 맞지 않아요 (" + ver.ProductVersion + ")", "The downloaded file has the wrong version (" + ver.ProductVersion + ")."));
            }

            string script = Path.Combine(dir, "update.cmd");
            var body = new StringBuilder();
            body.AppendLine("@echo off");
            body.AppendLine("setlocal");
            body.AppendLine("set \"PID=%~1\"");
            body.AppendLine("set \"NEW=%~2\"");
            body.AppendLine("set \"TARGET=%~3\"");
            body.AppendLine("set \"LOG=%~4\"");
            body.AppendLine("set /a N=0");
            // Wait for this process to exit; after about a minute stop waiting and copy anyway:
            // the rename-with-retry below is the real lock check.
            body.AppendLine(":wait");
            // find matches the PID surrounded by spaces so that PID 12 does not match a line for
            // 123. Errorlevel 1 means no match, i.e. the process is gone.
            body.AppendLine("tasklist /FI \"PID eq %PID%\" /NH 2>NUL | find \" %PID% \" >NUL");
            body.AppendLine("if errorlevel 1 goto copy");
            body.AppendLine("set /a N+=1");
            body.AppendLine("if %N% GEQ 60 goto copy");
            // Two pings to localhost take about one second; with 60 rounds the wait is capped near
            // a minute.
            body.AppendLine("ping -n 2 127.0.0.1 >NUL");
            body.AppendLine("goto wait");
            // Write under a new name first and rename over the real one, so nothing ever sees a
            // half-written binary; retry in case the exe is still locked.
            body.AppendLine(":copy");
            body.AppendLine("set /a N=0");
            body.AppendLine(":retry");
            body.AppendLine("copy /Y \"%NEW%\" \"%TARGET%.new\" >NUL 2>&1");
            body.AppendLine("if errorlevel 1 goto again");
            body.AppendLine("move /Y \"%TARGET%.new\" \"%TARGET%\" >NUL 2>&1");
            body.AppendLine("if not errorlevel 1 goto done");
            body.AppendLine(":again");
            body.AppendLine("set /a N+=1");
            // Ten failed copy-or-rename rounds, about ten seconds, end in restarting the old exe,
            // so the tool always comes back.
            body.AppendLine("if %N% GEQ 10 goto fail");
            body.AppendLine("ping -n 2 127.0.0.1 >NUL");
            body.AppendLine("goto retry");
            body.AppendLine(":done");
            body.AppendLine(">>\"%LOG%\" echo %date% %time% update.cmd: replaced the exe with " + Ascii(e.Version) + ", relaunching");
            body.AppendLine("goto run");
            body.AppendLine(":fail");
            body.AppendLine("del \"%TARGET%.new\" >NUL 2>&1");
            body.AppendLine(">>\"%LOG%\" echo %date% %time% update.cmd: FAILED to replace the exe after 10 tries, relaunching the old one");
            body.AppendLine(":run");
            body.AppendLine("start \"\" \"%TARGET%\"");
            // The parenthesised goto leaves the batch context first, so the script can delete its
            // own file without cmd failing to read the next line.
            body.AppendLine("(goto) 2>NUL & del \"%~f0\"");
            // ASCII on purpose: cmd.exe reads a .cmd file with the active console code page, and a UTF-8
            // file would be misread wherever the code page is not already UTF-8 (a Korean one, say).
            File.WriteAllText(script, body.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n"), Encoding.ASCII);
            // Launch splits this on '|', so the script path must not contain one; temp paths on
            // Windows cannot.
            return script + "|" + exe;
        }

        private static string Ascii(string v) {
            var sb = new StringBuilder();
            // Only digits, ASCII letters, dot and hyphen survive, so a feed version cannot inject
            // quotes, spaces or cmd metacharacters into the path or the script's echo line.
            // Example: "1.2.0 beta" becomes "1.2.0beta"; null or empty gives "".
            foreach (char c in v ?? "") if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '.' || c == '-') sb.Append(c);
            return sb.ToString();
        }

        private void Launch(string prepared) {
            var parts = prepared.Split('|');
            string script = parts[0], exe = parts[1];
            string target = Application.ExecutablePath;
            int pid = Process.GetCurrentProcess().Id;
            // The whole argument string is wrapped in one extra pair of quotes because cmd /c
            // strips the outer pair; without them a quoted script path followed by more quoted
            // arguments would be split wrongly. The order PID, new exe, target, log matches %~1 to
            // %~4 in the script.
            string args = "/c \"\"" + script + "\" " + pid + " \"" + exe + "\" \"" + target + "\" \"" + Log.FilePath + "\"\"";
            Log.Write("update launching swap: cmd.exe " + args);
            try {
                Process.Start(new ProcessStartInfo("cmd.exe", args) {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetDirectoryName(script)
                });
            } catch (Exception ex) {
                Log.Write("update launch failed: " + ex);
                MessageBox.Show(L.T("업데이트를 시작하지 못했어요.\n", "Couldn't start the update.\n") + ex.Message, "MonitorAlign");
                return;
            }
            // Exit only after cmd.exe has started; the script's wait loop polls tasklist for this
            // PID, so the swap begins once this process is gone.
            exitApp();
        }
    }
}
