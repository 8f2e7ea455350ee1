using System; using System.IO; using System.Reflection; using System.Windows.Forms;
/// <summary>
/// Setup.exe: shows SetupForm and installs the package that this program carries as embedded resources
/// named "package/" plus the file's path, with the checks of PackageCommon, then the user integration.
/// </summary>
public static class Setup {
  const string Package = "package/";
  public static string IntegrationWarning = "";
  [STAThread]
  public static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new SetupForm()); }
  public static void Install(string root, bool shortcut, bool register, Action<int> progress) {
    Assembly self = Assembly.GetExecutingAssembly(); PackageManifest manifest = new PackageManifest(); root = Path.GetFullPath(root); IntegrationWarning = "";
    foreach (string name in self.GetManifestResourceNames()) if (name.StartsWith(Package, StringComparison.Ordinal)) using (Stream s = self.GetManifestResourceStream(name)) manifest.files.Add(new PackageFile { path = name.Substring(Package.Length), sha256 = PackageCommon.Hash(s), bytes = s.Length });
    // Both checks run before any file is written, so a bad entry or a too-long path stops the install with nothing changed.
    PackageCommon.CheckManifest(manifest); PackageCommon.ValidateExpansionPaths(root, manifest);
    for (int i = 0; i < manifest.files.Count; i++) {
      PackageFile file = manifest.files[i]; string target = PackageCommon.Child(root, file.path);
      // A file that already exists is kept as it is; CreateNew also refuses one that appears meanwhile.
      if (!File.Exists(target)) { Directory.CreateDirectory(Path.GetDirectoryName(target)); using (Stream s = self.GetManifestResourceStream(Package + file.path)) using (FileStream o = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) s.CopyTo(o); if (PackageCommon.Hash(target) != file.sha256) throw new IOException("Файл установлен с ошибкой: " + file.path); }
      progress((i + 1) * 100 / manifest.files.Count);
    }
    IntegrationWarning = String.Join(" ", UserIntegration.Install(root, manifest, shortcut, register)); PackageCommon.Save(Path.Combine(root, ".install-manifest.json"), manifest);
  }
}
