/*
 * Tests the package checks and the per-user integration. CheckManifest must accept allowed paths
 * with lowercase 64-digit hashes and sizes up to 512 MiB. It must throw IOException with a fixed
 * message for case-only duplicates, disallowed paths, bad hashes or sizes, a total over the limit,
 * or a changed version. Allowed matches paths exactly and case-sensitively. InstallAt and RemoveAt
 * run against a per-test registry key under the current user and a temporary programs folder. They
 * must remove only what the install recorded in the manifest and still recognises as its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class PackageCommonTests
{
    static readonly string Sha = new string('a', 64);

    static PackageManifest Manifest(params PackageFile[] files)
    {
        var manifest = new PackageManifest();
        manifest.files.AddRange(files);
        return manifest;
    }

    /// <summary>
    /// The defaults make a valid entry: 10 bytes and a lowercase 64-character hash.
    /// </summary>
    static PackageFile File(string path, long bytes = 10, string sha = null)
    {
        return new PackageFile { path = path, bytes = bytes, sha256 = sha ?? Sha };
    }

    [Fact]
    public void GoodManifestPasses()
    {
        // 10 + 10 + 512 MiB + (512 MiB − 40) = 1 GiB − 20 bytes in all, which must pass.
        PackageCommon.CheckManifest(Manifest(File(".local/bin/LocalOCR.exe"), File("Start-LocalOCR.cmd"),
            File("localocr/controller.py", 512L * 1024 * 1024), File(".local/models/a.onnx", 512L * 1024 * 1024 - 40)));
    }

    public static IEnumerable<object[]> BadManifests()
    {
        // Paths that differ only in letter case count as a duplicate.
        yield return new object[] { Manifest(File("localocr/a.py"), File("LocalOCR/A.py")), "Invalid manifest entry" };
        yield return new object[] { Manifest(File(".local/bin/Setup.exe")), "Invalid manifest entry" };
        // Only the exact-case LocalOCR.exe name is allowed under .local/bin.
        yield return new object[] { Manifest(File(".local/bin/localocr.exe")), "Invalid manifest entry" };
        yield return new object[] { Manifest(File("localocr/a.py", sha: Sha.ToUpperInvariant())), "Invalid manifest entry" };
        yield return new object[] { Manifest(File("localocr/a.py", sha: "abc")), "Invalid manifest entry" };
        yield return new object[] { Manifest(File("localocr/a.py", -1)), "Invalid manifest entry" };
        // One byte over 512 MiB for a single file.
        yield return new object[] { Manifest(File("localocr/a.py", 512L * 1024 * 1024 + 1)), "Invalid manifest entry" };
        // Each file is within the per-file cap, but 1 GiB + 1 in total is refused with its own
        // message.
        yield return new object[] { Manifest(File("localocr/a", 512L * 1024 * 1024), File("localocr/b", 512L * 1024 * 1024), File("localocr/c", 1)), "Package expansion exceeds limit" };
        var wrongVersion = Manifest(File("localocr/a.py"));
        wrongVersion.version = "0.2.7";
        yield return new object[] { wrongVersion, "Invalid manifest" };
    }

    [Theory]
    [MemberData(nameof(BadManifests))]
    public void BadManifestsAreRefused(PackageManifest manifest, string message)
    {
        // The cases differ only by message, so the message must match exactly.
        Assert.Equal(message, Assert.Throws<IOException>(() => PackageCommon.CheckManifest(manifest)).Message);
    }

    [Theory]
    [InlineData("Start-LocalOCR.cmd", true)]
    [InlineData(".local/runtime/python.exe", true)]
    [InlineData(".local/bin/Uninstall.exe", true)]
    [InlineData(".local/bin/Uninstall.exe.config", false)]
    [InlineData(".local/jobs/x", false)]
    [InlineData("start-localocr.cmd", false)]
    public void AllowedIsExactAndCaseSensitive(string path, bool allowed)
    {
        Assert.Equal(allowed, PackageCommon.Allowed(path));
    }
}

public sealed class UserIntegrationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own random key and folder,
    /// and Dispose removes both.
    /// </summary>
    readonly string key = @"Software\LocalOCR.Tests\" + Guid.NewGuid().ToString("N");
    readonly string programs = Path.Combine(Path.GetTempPath(), "programs-" + Guid.NewGuid().ToString("N"));
    const string Root = @"C:\Apps\WelneNo";

    public UserIntegrationTests() { Directory.CreateDirectory(programs); }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(key, false);
        Directory.Delete(programs, true);
    }

    [Fact]
    public void NewEntryIsRecordedAndRemovedOnlyWhileItIsOurs()
    {
        var manifest = new PackageManifest();
        // Registering without a shortcut gives no warnings and records the key in the manifest.
        Assert.Empty(UserIntegration.InstallAt(Root, manifest, false, true, programs, key));
        Assert.Equal(key, manifest.registryKey);
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(key))
        {
            Assert.Equal(Root, entry.GetValue("InstallLocation"));
            Assert.Equal("0.2.8", entry.GetValue("DisplayVersion"));
        }
        // Another install location makes the entry foreign, so it is kept with a warning.
        Assert.Equal(new[] { "Чужая или изменённая запись удаления сохранена." }, UserIntegration.RemoveAt(@"C:\Apps\Other", manifest, programs, key));
        // An added subkey also makes the entry count as changed, even with the right location.
        Registry.CurrentUser.CreateSubKey(key + @"\Child").Dispose();
        Assert.Equal(new[] { "Чужая или изменённая запись удаления сохранена." }, UserIntegration.RemoveAt(Root, manifest, programs, key));
        Registry.CurrentUser.DeleteSubKey(key + @"\Child");
        // The lowercased root still matches, so the location comparison ignores case. A second
        // removal after the key is gone gives no warning.
        Assert.Empty(UserIntegration.RemoveAt(Root.ToLowerInvariant(), manifest, programs, key));
        Assert.Null(Registry.CurrentUser.OpenSubKey(key));
        Assert.Empty(UserIntegration.RemoveAt(Root, manifest, programs, key));
    }

    [Fact]
    public void ExistingEntryAndShortcutAreKeptAndNotRecorded()
    {
        // A key and a shortcut that exist before install are kept with two warnings and left out
        // of the manifest, so removal leaves both in place.
        using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(key)) entry.SetValue("InstallLocation", Root);
        string shortcut = Path.Combine(programs, "WelneNo.lnk");
        System.IO.File.WriteAllText(shortcut, "someone else's");
        var manifest = new PackageManifest();
        Assert.Equal(new[] { "Существующий ярлык сохранён.", "Существующая запись удаления сохранена." },
            UserIntegration.InstallAt(Root, manifest, true, true, programs, key));
        Assert.Null(manifest.registryKey);
        Assert.Null(manifest.shortcut);
        Assert.Empty(UserIntegration.RemoveAt(Root, manifest, programs, key));
        Assert.True(System.IO.File.Exists(shortcut));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(key));
        // A shortcut recorded by the install is removed only while its content still has the recorded hash.
        manifest.shortcut = shortcut; manifest.shortcutSha256 = new string('0', 64);
        Assert.Equal(new[] { "Изменённый ярлык сохранён." }, UserIntegration.RemoveAt(Root, manifest, programs, key));
        // With the real hash recorded, removal deletes the shortcut.
        manifest.shortcutSha256 = PackageCommon.Hash(shortcut);
        UserIntegration.RemoveAt(Root, manifest, programs, key);
        Assert.False(System.IO.File.Exists(shortcut));
    }
}
