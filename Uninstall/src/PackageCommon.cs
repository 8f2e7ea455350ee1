/*
 * Checks an install manifest, turns its relative entries into absolute paths under an install
 * root, and adds or removes a per-user Start menu shortcut and uninstall registry entry. A
 * manifest passes CheckManifest for limits, allowlist and hash format, and ValidateExpansionPaths
 * for path length, before Child resolves its entries. Child also refuses reparse points on the way
 * to each file. UserIntegration writes what it created (shortcut path and hash, registry key) back
 * into the manifest, so removal touches only items whose recorded state still matches. Install and
 * Remove use the current user's Programs folder and a fixed key, while InstallAt and RemoveAt take
 * both as parameters.
 */
using System; using System.Collections.Generic; using System.IO; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Web.Script.Serialization;
/// <summary>
/// Defaults equal the product and version that CheckManifest demands; the shortcut and registry
/// fields stay null until InstallAt fills them.
/// </summary>
public sealed class PackageManifest { public string product = "LocalOCR"; public string version = "0.2.8"; public List<PackageFile> files = new List<PackageFile>(); public string shortcut; public string shortcutSha256; public string registryKey; }
public sealed class PackageFile { public string path; public string sha256; public long bytes; }
public static class PackageCommon {
  /// <summary>
  /// Passing false omits the byte order mark from written files.
  /// </summary>
  public static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
  /// <summary>
  /// Raises the serializer limit to 8,388,608 characters (1024 * 1024 * 8) so large manifests can
  /// still be read.
  /// </summary>
  public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 * 8 }; }
  public static string Hash(string file) { using (FileStream f = File.OpenRead(file)) return Hash(f); }
  /// <summary>
  /// Yields 64 lowercase hex characters, the exact form that CheckManifest's regex requires.
  /// </summary>
  public static string Hash(Stream stream) { using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
  /// <summary>
  /// Uses forward slashes and ordinal, case-sensitive matching, so "LocalOCR/x" or a backslash form
  /// fails; entries are exact names or allowed prefixes.
  /// </summary>
  public static bool Allowed(string path) { return path == "Start-LocalOCR.cmd" || path == "QUICKSTART.txt" || path == "THIRD-PARTY-NOTICES.txt" || path.StartsWith("localocr/", StringComparison.Ordinal) || path.StartsWith(".local/runtime/", StringComparison.Ordinal) || path.StartsWith(".local/models/", StringComparison.Ordinal) || path.StartsWith(".local/fonts/", StringComparison.Ordinal) || path.StartsWith(".local/licenses/", StringComparison.Ordinal) || path == ".local/bin/LocalOCR.exe" || path == ".local/bin/AppContainerRunner.exe" || path == ".local/bin/Uninstall.exe"; }
  static string ChildPath(string root, string relative) {
    // Rejects backslashes, drive colons and leading slashes, so only relative forward-slash paths
    // that pass Allowed go further.
    if (String.IsNullOrEmpty(relative) || relative.Contains("\\") || relative.Contains(":") || relative.StartsWith("/") || !Allowed(relative)) throw new IOException("Invalid package path");
    // Each segment is checked for dot segments, empty parts and trailing dots or spaces, then its
    // text before the first dot is compared with Windows device names: "con.txt" gives "CON" and
    // "COM1.log" gives "COM1", so both are rejected, while "COM0" is accepted.
    foreach (string p in relative.Split('/')) { if (p == "." || p == ".." || p.Length == 0 || p.EndsWith(".") || p.EndsWith(" ")) throw new IOException("Invalid package segment"); string b = p.Split('.')[0].ToUpperInvariant(); if (b == "CON" || b == "PRN" || b == "AUX" || b == "NUL" || Regex.IsMatch(b, "^(COM|LPT)[1-9]$")) throw new IOException("Reserved package path"); }
    string f = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
    // Appending a backslash to the root means a sibling such as "C:\AppX" cannot pass as lying
    // under root "C:\App".
    if (!f.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Package path escapes installation");
    return f;
  }
  /// <summary>
  /// Resolves and validates like ChildPath, then also rejects reparse points anywhere from the
  /// target up to the drive root.
  /// </summary>
  public static string Child(string root, string relative) { string f = ChildPath(root, relative); PlainAncestors(f); return f; }
  /// <summary>
  /// Walks from the full path up through each parent until GetDirectoryName returns null; levels
  /// that do not exist yet are skipped, not rejected.
  /// </summary>
  public static void PlainAncestors(string path) { for (string cursor = Path.GetFullPath(path); !String.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor)) { if ((File.Exists(cursor) || Directory.Exists(cursor)) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse points are not accepted for installation"); } }
  public static void CheckManifest(PackageManifest manifest) {
    if (manifest == null || manifest.product != "LocalOCR" || manifest.version != "0.2.8" || manifest.files == null || manifest.files.Count > 10000) throw new IOException("Invalid manifest");
    HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
    // Duplicate paths are compared without regard to case; each entry must be allowlisted, between
    // 0 and 512 MiB, and carry a lowercase SHA-256 hex string.
    foreach (PackageFile file in manifest.files) { if (!seen.Add(file.path) || !Allowed(file.path) || file.bytes < 0 || file.bytes > 512L * 1024 * 1024 || file.sha256 == null || !Regex.IsMatch(file.sha256, "^[a-f0-9]{64}$")) throw new IOException("Invalid manifest entry"); total += file.bytes; }
    // Combined size is capped at 1 GiB, checked after every entry has passed.
    if (total > 1024L * 1024 * 1024) throw new IOException("Package expansion exceeds limit");
  }
  public static void ValidateExpansionPaths(string root, PackageManifest manifest) {
    string expanded = Path.GetFullPath(root).TrimEnd('\\');
    // Fails when a target path reaches 260 characters or its directory reaches 248, then runs the
    // full ChildPath checks without the reparse-point walk.
    foreach (PackageFile file in manifest.files) { string target = Path.Combine(expanded, file.path.Replace('/', Path.DirectorySeparatorChar)); if (target.Length >= 260 || Path.GetDirectoryName(target).Length >= 248) throw new IOException("Путь установки слишком длинный для этого комплекта. Выберите стандартную папку LocalOCR или более короткий путь."); ChildPath(expanded, file.path); }
  }
  public static void Save(string path, PackageManifest manifest) { File.WriteAllText(path, Json().Serialize(manifest), Utf8); }
}
public static class UserIntegration {
  public const string ProductionKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LocalOCR";
  public static List<string> Install(string root, PackageManifest manifest, bool shortcut, bool register) { return InstallAt(root, manifest, shortcut, register, Environment.GetFolderPath(Environment.SpecialFolder.Programs), ProductionKey); }
  /// <summary>
  /// Failures in either step become warnings, not exceptions; the manifest is changed in place and
  /// must be saved by the caller to keep the ownership record.
  /// </summary>
  internal static List<string> InstallAt(string root, PackageManifest manifest, bool shortcut, bool register, string programs, string registryKey) {
    List<string> warnings = new List<string>();
    if (shortcut) {
      try {
      string shortcutPath = Path.Combine(programs, "WelneNo.lnk"); PackageCommon.PlainAncestors(shortcutPath);
        // An existing item is kept and left out of the manifest, so RemoveAt will never delete it.
        if (File.Exists(shortcutPath) || Directory.Exists(shortcutPath)) { warnings.Add("Существующий ярлык сохранён."); }
        else { Type shell = Type.GetTypeFromProgID("WScript.Shell"); dynamic shellObject = Activator.CreateInstance(shell); dynamic link = shellObject.CreateShortcut(shortcutPath); link.TargetPath = Path.Combine(root, @".local\bin\LocalOCR.exe"); link.WorkingDirectory = root; link.Description = "Локальное распознавание документов"; link.Save(); manifest.shortcut = shortcutPath; manifest.shortcutSha256 = PackageCommon.Hash(shortcutPath); }
      } catch (Exception) { warnings.Add("Не удалось создать ярлык."); }
    }
    if (register) {
      try {
        // A key that already exists is kept, and the method returns at once with the warnings
        // collected so far.
        using (Microsoft.Win32.RegistryKey existing = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryKey)) { if (existing != null) { warnings.Add("Существующая запись удаления сохранена."); return warnings; } }
        // InstallLocation holds the root, and RemoveAt later compares against it to decide
        // ownership.
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryKey)) { key.SetValue("InstallLocation", root); manifest.registryKey = registryKey; key.SetValue("DisplayName", "WelneNo"); key.SetValue("DisplayVersion", manifest.version); key.SetValue("Publisher", "Иван Петров"); key.SetValue("UninstallString", "\"" + Path.Combine(root, @".local\bin\Uninstall.exe") + "\""); key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1); }
      } catch (Exception) { warnings.Add("Не удалось добавить запись удаления."); }
    }
    return warnings;
  }
  public static List<string> Remove(string root, PackageManifest manifest) { return RemoveAt(root, manifest, Environment.GetFolderPath(Environment.SpecialFolder.Programs), ProductionKey); }
  internal static List<string> RemoveAt(string root, PackageManifest manifest, string programs, string registryKey) {
    List<string> warnings = new List<string>();
    string shortcutPath = Path.Combine(programs, "WelneNo.lnk");
    // The shortcut is deleted only if the manifest recorded this exact path and the file's hash
    // still matches the one stored at install time.
    if (manifest.shortcut == shortcutPath && File.Exists(shortcutPath)) { try { PackageCommon.PlainAncestors(shortcutPath); if (PackageCommon.Hash(shortcutPath) == manifest.shortcutSha256) File.Delete(shortcutPath); else warnings.Add("Изменённый ярлык сохранён."); } catch (Exception) { warnings.Add("Ярлык сохранён: не удалось проверить или удалить."); } }
    if (manifest.registryKey == registryKey) {
      // The key counts as owned only if InstallLocation equals root (ignoring case) and it has no
      // subkeys; if the key is already missing, the method returns quietly.
      try { bool owned = false; using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryKey)) { if (key == null) return warnings; owned = String.Equals(Convert.ToString(key.GetValue("InstallLocation")), root, StringComparison.OrdinalIgnoreCase); if (key.SubKeyCount != 0) owned = false; } if (owned) Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(registryKey, false); else warnings.Add("Чужая или изменённая запись удаления сохранена."); } catch (Exception) { warnings.Add("Запись удаления сохранена: не удалось проверить или удалить."); }
    }
    return warnings;
  }
}
