/*
 * Uninstaller entry point: it finds the install root two levels above its own folder, loads and
 * checks the manifest there, and deletes only the package files whose hash is unchanged. All
 * candidates are hash-checked and lock-probed first, so a locked file stops the run before
 * anything is deleted. It then prunes empty folders, removes the shortcut and registry entry, and
 * writes a report. "--test" skips dialogs and user integration, and the method returns 0 on
 * success, 1 on error and 2 when the user declines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
public static class Uninstall {
  [STAThread]
  public static int Main(string[] args) {
    // For example, "root\.local\bin\" resolves to "root".
    string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\.."));
    bool test = args.Length == 1 && args[0] == "--test";
    try {
      PackageCommon.PlainAncestors(root); string manifestPath = Path.Combine(root, ".install-manifest.json");
      PackageManifest manifest = PackageCommon.Json().Deserialize<PackageManifest>(File.ReadAllText(manifestPath, System.Text.Encoding.UTF8)); PackageCommon.CheckManifest(manifest);
      if (!test && MessageBox.Show("Удалить файлы приложения WelneNo?\nИсходные документы, задания, результаты и изменённые файлы будут сохранены.", "Удаление WelneNo", MessageBoxButtons.YesNo) != DialogResult.Yes) return 2;
      string currentExe = Assembly.GetExecutingAssembly().Location; List<string> removedFiles = new List<string>(); List<string> report = new List<string>();
      foreach (PackageFile item in manifest.files) {
        string target = PackageCommon.Child(root, item.path);
        // Leaves the running executable in place.
        if (String.Equals(target, currentExe, StringComparison.OrdinalIgnoreCase)) continue;
        if (!File.Exists(target)) continue;
        if (PackageCommon.Hash(target) != item.sha256) { report.Add(item.path); continue; }
        // An exclusive open throws if another process holds the file, which sends control to the
        // catch before any deletion.
        using (FileStream lockProbe = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        removedFiles.Add(target);
      }
      foreach (string file in removedFiles) File.Delete(file);
      HashSet<string> directories = new HashSet<string>();
      // Collects every ancestor folder between each removed file and the root, leaving out the
      // root itself.
      foreach (string file in removedFiles) { string d = Path.GetDirectoryName(file); while (d != root && d.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) { directories.Add(d); d = Path.GetDirectoryName(d); } }
      // Deletes the deepest folders first, so a parent can become empty once its children are
      // gone.
      foreach (string directory in directories.OrderByDescending((d) => d.Length)) { if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory, false); }
      if (!test) report.AddRange(UserIntegration.Remove(root, manifest));
      // The report lists files whose hash changed, followed by any integration warnings.
      File.WriteAllText(Path.Combine(root, "UNINSTALL-REPORT.txt"), "Application files removed. Documents, jobs, results, modified files, manifest and running uninstaller retained.\n" + String.Join("\n", report), PackageCommon.Utf8);
      if (!test) MessageBox.Show("Приложение удалено. Документы, результаты и изменённые файлы сохранены. Остались отчёт и файл удаления, который сейчас запущен.", "WelneNo");
      return 0;
    } catch (Exception e) { if (!test) MessageBox.Show(e.Message, "Удаление не завершено"); return 1; }
  }
}
