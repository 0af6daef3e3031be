/*
 * Checks a remote manifest for a newer agent build and, when one exists, downloads a zip, checks
 * its SHA-256 against the manifest, unpacks it and hands the file swap to a detached batch script.
 * TryUpdate drives this flow. DownloadText and DownloadFile fetch only allowlisted HTTPS URLs,
 * follow redirects by hand and check every hop again. ExpandZip keeps only names from
 * PayloadNames. BackupPayload, the batch script and ConfirmApplied share the backup folder and a
 * confirm-mark file in the temp folder. If the new build never writes that mark, the script
 * restores the backup. Uninstall uses the same pattern of a delayed, detached script to delete the
 * data and install folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class PcUpdate {
  internal const string ManifestUrl = "https://updates.example/updates.json";
  /// <summary>
  /// Fallback build number, used whenever VERSION.json is missing, unreadable or has no parsable
  /// build.
  /// </summary>
  internal const int LocalBuild = 23;
  internal const int PollMinutes = 60;
  // Old payloads are kept in here while a new build is tested.
  private const string BackupDirName = "previous";
  /// <summary>
  /// BackupPayload copies only these names, and ExpandZip deletes any unpacked top-level file whose
  /// name is not here, comparing case-insensitively.
  /// </summary>
  private static readonly string[] PayloadNames = new[] {
    "PcAgent.exe", "PcAgentHost.exe", "PcInput.exe", "capture-source.cs.txt",
    "PcMedia.exe", "node.exe", "agent.mjs", "input-protocol.mjs", "system-scripts.mjs",
    "qrcode.min.js", "VERSION.json", "Read me.txt"
  };

  internal static int ReadLocalBuild(string dir) {
    try {
      string v = Path.Combine(dir, "VERSION.json");
      if (File.Exists(v)) {
        // Takes the first "build": digits pair anywhere in the text, so {"build": 24} yields 24. A
        // number too large for int fails TryParse and falls through to LocalBuild.
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(v), "\"build\"\\s*:\\s*(\\d+)");
        int b;
        if (m.Success && int.TryParse(m.Groups[1].Value, out b)) return b;
      }
    } catch { }
    return LocalBuild;
  }

  // Copies the current payload to a spare folder before anything is overwritten.
  private static void BackupPayload(string installDir) {
    try {
      string dir = Path.Combine(installDir, BackupDirName);
      // The old backup is removed first so the folder holds only the payload that is about to be
      // replaced.
      if (Directory.Exists(dir)) Directory.Delete(dir, true);
      Directory.CreateDirectory(dir);
      for (int i = 0; i < PayloadNames.Length; i++) {
        string src = Path.Combine(installDir, PayloadNames[i]);
        if (!File.Exists(src)) continue;
        // A file that fails to copy is skipped so the rest are still backed up, and the backup can
        // then be partial.
        try { File.Copy(src, Path.Combine(dir, PayloadNames[i]), true); } catch { }
      }
    } catch { }
  }

  // A freshly applied build writes this file once it has proven it can start.
  internal static void ConfirmApplied(string installDir) {
    // The path and the non-empty "1" must match what the restore command in TryUpdate reads. An
    // empty or missing file counts as not confirmed.
    try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "pc-agent-update-confirmed"), "1"); } catch { }
  }

  /// <summary>
  /// Runs on a background thread, so it does not keep the process alive. status and applied are
  /// called on that thread, and any exception reaches status only as its message. applied runs only
  /// when TryUpdate returned true, meaning the apply script was started.
  /// </summary>
  internal static void CheckInBackground(string installDir, Action<string> status, Action applied) {
    new System.Threading.Thread(delegate() {
      try { if (TryUpdate(installDir, status) && applied != null) applied(); }
      catch (Exception ex) { if (status != null) status(ex.Message); }
    }) { IsBackground = true }.Start();
  }

  internal static bool TryUpdate(string installDir, Action<string> status) {
    // Sets TLS 1.2 process-wide before any request.
    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
    string manifest = DownloadText(ManifestUrl);
    // [^}]+ stops at the first closing brace, so the url and sha256 keys must sit in a flat object
    // with no nested braces.
    System.Text.RegularExpressions.Match win = System.Text.RegularExpressions.Regex.Match(
      manifest, "\"windows\"\\s*:\\s*\\{([^}]+)\\}", System.Text.RegularExpressions.RegexOptions.Singleline);
    if (!win.Success) return false;
    string block = win.Groups[1].Value;
    // JsonString returns "" for a missing key, and AllowedZip and the hash pattern then reject the
    // update.
    string zipUrl = JsonString(block, "url");
    string sha256 = JsonString(block, "sha256");
    // The agent entry decides whether this is a newer build.
    System.Text.RegularExpressions.Match agentBuild = System.Text.RegularExpressions.Regex.Match(
      manifest, "\"agent\"\\s*:\\s*\\{\\s*\"build\"\\s*:\\s*(\\d+)");
    int remoteBuild;
    // "build" must be the first key inside the agent object or the regex does not match.
    if (!agentBuild.Success || !int.TryParse(agentBuild.Groups[1].Value, out remoteBuild)) return false;
    // Only a strictly higher build proceeds: remote 23 against local 23 returns false.
    if (remoteBuild <= ReadLocalBuild(installDir)) return false;
    if (!AllowedZip(zipUrl) || !System.Text.RegularExpressions.Regex.IsMatch(sha256, "^[0-9a-fA-F]{64}$")) return false;
    if (status != null) status("Downloading update…");
    string zipPath = Path.Combine(Path.GetTempPath(), "pc-agent-update.zip");
    DownloadFile(zipUrl, zipPath);
    // HashFile yields lowercase hex while the manifest may use uppercase, hence the
    // case-insensitive compare. A mismatch deletes the zip and throws.
    if (!HashFile(zipPath).Equals(sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(zipPath); throw new Exception("Update file did not match."); }
    string unpack = Path.Combine(Path.GetTempPath(), "pc-agent-update");
    // Clearing the folder keeps files from an earlier run out of the copy step.
    if (Directory.Exists(unpack)) Directory.Delete(unpack, true);
    Directory.CreateDirectory(unpack);
    ExpandZip(zipPath, unpack);
    // The backup is taken only after a successful unpack, so a bad archive throws before the
    // install folder is touched.
    BackupPayload(installDir);
    string confirmMark = Path.Combine(Path.GetTempPath(), "pc-agent-update-confirmed");
    // A mark left from an earlier run would otherwise count as confirmation of this build.
    try { File.Delete(confirmMark); } catch { }
    string backupDir = Path.Combine(installDir, BackupDirName);
    // If the new build has not written a non-empty confirm mark by now, this copies the backup
    // over the install folder and, only when every file was copied ($?), removes the backup and
    // restarts the old agent in the tray. Single quotes are doubled because every path sits inside
    // a PowerShell single-quoted literal.
    string restoreRun = "$c=Get-Content -LiteralPath '" + confirmMark.Replace("'", "''") + "' -ErrorAction SilentlyContinue;" +
      "if(-not $c){Copy-Item -Path '" + backupDir.Replace("'", "''") + "\\*' -Destination '" + installDir.Replace("'", "''") + "\\' -Force -ErrorAction SilentlyContinue;" +
      "if($?){Remove-Item -LiteralPath '" + backupDir.Replace("'", "''") + "' -Recurse -Force -ErrorAction SilentlyContinue;" +
      "Start-Process -FilePath '" + Path.Combine(installDir, "PcAgent.exe").Replace("'", "''") + "' -ArgumentList '/tray'}}";
    // The script pauses about two seconds through ping, deletes older executable names, copies the
    // unpacked files over the install folder and starts the new agent. It then waits about eleven
    // seconds, runs the restore command, and deletes the mark and the zip. Paths are wrapped in
    // double quotes without further escaping.
    string cmdPath = Path.Combine(Path.GetTempPath(), "pc-agent-apply.cmd");
    File.WriteAllText(cmdPath,
      "@echo off\r\nping 127.0.0.1 -n 3 >nul\r\n" +
      "del /Q \"" + Path.Combine(installDir, "PcMirror.exe") + "\" >nul 2>nul\r\n" +
      "del /Q \"" + Path.Combine(installDir, "TaltavanPcAgent.exe") + "\" >nul 2>nul\r\n" +
      "del /Q \"" + Path.Combine(installDir, "TaltavanAgent.exe") + "\" >nul 2>nul\r\n" +
      "del /Q \"" + Path.Combine(installDir, "TaltavanInput.exe") + "\" >nul 2>nul\r\n" +
      "del /Q \"" + Path.Combine(installDir, "TaltavanMedia.exe") + "\" >nul 2>nul\r\n" +
      "del /Q \"" + Path.Combine(installDir, "TaltavanMirror.exe") + "\" >nul 2>nul\r\n" +
      "copy /Y \"" + unpack + "\\*\" \"" + installDir + "\\\" >nul\r\n" +
      "start \"\" \"" + Path.Combine(installDir, "PcAgent.exe") + "\" /tray\r\n" +
      // Give the new build time to start, then confirm the mark or restore the old one.
      "ping 127.0.0.1 -n 12 >nul\r\n" +
      "powershell -NoProfile -ExecutionPolicy Bypass -Command \"" + restoreRun + "\"\r\n" +
      "del \"" + confirmMark + "\" >nul 2>nul\r\n" +
      "del \"" + zipPath + "\" >nul 2>nul\r\n",
      System.Text.Encoding.ASCII);
    // The script runs in its own cmd process, so TryUpdate returns true once it starts, before any
    // file is replaced.
    Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c \"" + cmdPath + "\"", CreateNoWindow = true, UseShellExecute = false });
    return true;
  }

  internal static void Uninstall(string installDir) {
    // CreateSubKey opens the Run key or creates it. DeleteValue with false does not throw when a
    // value is absent.
    using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
      if (run != null) { run.DeleteValue("PcAgent", false); run.DeleteValue("TaltavanPcAgent", false); }
    }
    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    string data = Path.Combine(home, ".pc-agent");
    string legacyData = Path.Combine(home, ".taltavan-pc-agent");
    string cmd = Path.Combine(Path.GetTempPath(), "pc-agent-uninstall.cmd");
    // The rmdir calls run about two seconds later in a separate cmd, which keeps running after
    // this process ends.
    File.WriteAllText(cmd,
      "@echo off\r\nping 127.0.0.1 -n 3 >nul\r\nrmdir /S /Q \"" + data + "\"\r\nrmdir /S /Q \"" + legacyData + "\"\r\nrmdir /S /Q \"" + installDir + "\"\r\n",
      System.Text.Encoding.ASCII);
    Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c \"" + cmd + "\"", CreateNoWindow = true, UseShellExecute = false });
  }

  internal static string JsonString(string block, string key) {
    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(block, "\"" + key + "\"\\s*:\\s*\"([^\"]+)\"");
    return m.Success ? m.Groups[1].Value : "";
  }
  private static bool AllowedZip(string url) {
    try {
      Uri u = new Uri(url);
      // Any ".." in the path is refused before host checks. A malformed URL, including "", throws
      // and returns false.
      if (u.Scheme != "https" || u.AbsolutePath.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
      // Accepts the first two hosts only with exact zip paths, and the raw GitHub host only under
      // two path prefixes ending in .zip.
      if (u.Host.Equals("updates.example", StringComparison.OrdinalIgnoreCase) &&
          (u.AbsolutePath == "/downloads/pc-agent-windows.zip" || u.AbsolutePath == "/downloads/taltavan-pc-agent-windows.zip")) return true;
      if (u.Host.Equals("games.example", StringComparison.OrdinalIgnoreCase) &&
          (string.Equals(u.AbsolutePath, "/pc/downloads/pc-agent-windows.zip", StringComparison.Ordinal) || string.Equals(u.AbsolutePath, "/pc/downloads/taltavan-pc-agent-windows.zip", StringComparison.Ordinal))) return true;
      if (u.Host.Equals("raw.githubusercontent.com", StringComparison.OrdinalIgnoreCase) &&
          (u.AbsolutePath.StartsWith("/example-owner/example-games/main/pc-controller/releases/", StringComparison.Ordinal) ||
           u.AbsolutePath.StartsWith("/example-owner/example-pc-agent/main/", StringComparison.Ordinal)) &&
          u.AbsolutePath.EndsWith(".zip", StringComparison.Ordinal)) return true;
      return false;
    } catch { return false; }
  }
  /// <summary>
  /// Manifest URLs must be HTTPS on one of two hosts with an exact path. The path is compared
  /// ordinally, so case matters.
  /// </summary>
  private static bool AllowedManifest(string url) {
    try {
      Uri u = new Uri(url);
      if (u.Scheme != "https") return false;
      bool taltavan = u.Host.Equals("games.example", StringComparison.OrdinalIgnoreCase) &&
          (u.AbsolutePath == "/pc/updates.json" || u.AbsolutePath == "/apps/pc-controller/updates.json");
      bool standalone = u.Host.Equals("updates.example", StringComparison.OrdinalIgnoreCase) && u.AbsolutePath == "/updates.json";
      return taltavan || standalone;
    } catch { return false; }
  }
  /// <summary>
  /// With auto-redirect off, redirects come back to the caller to inspect. Error statuses raised as
  /// WebException with a response are returned rather than thrown. Only failures without a
  /// response, such as timeouts, propagate.
  /// </summary>
  private static System.Net.HttpWebResponse GetNoRedirect(string url) {
    System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
    request.Timeout = 60000; request.ReadWriteTimeout = 120000; request.AllowAutoRedirect = false;
    try { return (System.Net.HttpWebResponse)request.GetResponse(); }
    catch (System.Net.WebException ex) {
      System.Net.HttpWebResponse fault = ex.Response as System.Net.HttpWebResponse;
      if (fault == null) throw;
      return fault;
    }
  }
  // Follows redirects by hand so a 302 out of the allowlist is refused too.
  private static string FollowAllowlisted(string start, Func<string, bool> allowed) {
    string next = start;
    // Allows at most four requests, and each URL, including the start, must pass the allowlist
    // before it is fetched.
    for (int hops = 0; hops < 4; hops++) {
      if (!allowed(next)) throw new Exception("Update source not allowed");
      System.Net.HttpWebResponse response = GetNoRedirect(next);
      int code = (int)response.StatusCode;
      if (code >= 300 && code < 400) {
        string location = response.Headers["Location"];
        response.Close();
        if (string.IsNullOrEmpty(location)) throw new Exception("Update redirect missing");
        next = new Uri(new Uri(next), location).AbsoluteUri; continue;
      }
      // Any status other than 200 that is not a redirect ends the check with an exception.
      if (code != 200) { response.Close(); throw new Exception("Update download failed"); }
      using (response) using (StreamReader reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
    }
    throw new Exception("Update redirect loop");
  }
  private static string DownloadText(string url) {
    // The start URL is checked here and again on the first hop inside FollowAllowlisted.
    if (!AllowedManifest(url)) throw new Exception("Update check failed");
    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
    return FollowAllowlisted(url, AllowedManifest);
  }
  /// <summary>
  /// Follows the same four-hop, allowlist-per-hop loop as FollowAllowlisted, but with AllowedZip,
  /// and streams the body to disk.
  /// </summary>
  private static void DownloadFile(string url, string dest) {
    string next = url;
    for (int hops = 0; hops < 4; hops++) {
      if (!AllowedZip(next)) throw new Exception("Update source not allowed");
      System.Net.HttpWebResponse response = GetNoRedirect(next);
      int code = (int)response.StatusCode;
      if (code >= 300 && code < 400) {
        string location = response.Headers["Location"];
        response.Close();
        if (string.IsNullOrEmpty(location)) throw new Exception("Update redirect missing");
        next = new Uri(new Uri(next), location).AbsoluteUri; continue;
      }
      if (code != 200) { response.Close(); throw new Exception("Update download failed"); }
      using (response) using (Stream input = response.GetResponseStream()) using (FileStream output = File.Create(dest)) {
        byte[] buffer = new byte[65536]; long total = 0; int read;
        // Throws once more than 80 MiB (83,886,080 bytes) has been read.
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { total += read; if (total > 80 * 1024 * 1024) throw new Exception("Update too large"); output.Write(buffer, 0, read); }
      }
      return;
    }
    throw new Exception("Update redirect loop");
  }
  private static string HashFile(string path) {
    using (System.Security.Cryptography.SHA256Managed sha = new System.Security.Cryptography.SHA256Managed())
    using (FileStream stream = File.OpenRead(path)) {
      byte[] digest = sha.ComputeHash(stream); System.Text.StringBuilder sb = new System.Text.StringBuilder(digest.Length * 2);
      // "x2" gives two lowercase hex digits per byte, so the result is 64 characters for the
      // 32-byte digest.
      for (int i = 0; i < digest.Length; i++) sb.Append(digest[i].ToString("x2"));
      return sb.ToString();
    }
  }
  private static void ExpandZip(string zip, string dest) {
    ProcessStartInfo si = new ProcessStartInfo();
    // Paths sit inside PowerShell single-quoted literals, so single quotes are doubled. -Force
    // overwrites files of the same name.
    si.FileName = "powershell.exe"; si.Arguments = "-NoProfile -Command Expand-Archive -LiteralPath '" + zip.Replace("'", "''") + "' -DestinationPath '" + dest.Replace("'", "''") + "' -Force";
    si.CreateNoWindow = true; si.UseShellExecute = false;
    Process p = Process.Start(si); if (p == null) throw new Exception("Could not unpack update");
    using (p) {
      // Bounded so a stalled Expand-Archive cannot hang the update; a stalled one is ended.
      if (!p.WaitForExit(120000)) { p.Kill(); throw new Exception("Could not unpack update"); }
      // A non-zero exit code from PowerShell counts as a failed unpack.
      if (p.ExitCode != 0) throw new Exception("Could not unpack update");
    }
    // Drop anything that is not part of the known payload.
    foreach (string file in Directory.GetFiles(dest)) {
      // Directory.GetFiles is not recursive, so only top-level files are filtered. The batch copy
      // also takes only top-level files.
      string name = Path.GetFileName(file); bool keep = false;
      for (int i = 0; i < PayloadNames.Length; i++) if (string.Equals(PayloadNames[i], name, StringComparison.OrdinalIgnoreCase)) keep = true;
      if (!keep) File.Delete(file);
    }
  }
}
