using System.Collections.Generic;
using System.IO;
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

    static PackageFile File(string path, long bytes = 10, string sha = null)
    {
        return new PackageFile { path = path, bytes = bytes, sha256 = sha ?? Sha };
    }

    [Fact]
    public void GoodManifestPasses()
    {
        PackageCommon.CheckManifest(Manifest(File(".local/bin/LocalOCR.exe"), File("Start-LocalOCR.cmd"),
            File("localocr/controller.py", 512L * 1024 * 1024), File(".local/models/a.onnx", 512L * 1024 * 1024 - 40)));
    }

    public static IEnumerable<object[]> BadManifests()
    {
        yield return new object[] { Manifest(File("localocr/a.py"), File("LocalOCR/A.py")), "Invalid manifest entry" };
        yield return new object[] { Manifest(File(".local/bin/Setup.exe")), "Invalid manifest entry" };
        yield return new object[] { Manifest(File(".local/bin/localocr.exe")), "Invalid manifest entry" };
        yield return new object[] { Manifest(File("localocr/a.py", sha: Sha.ToUpperInvariant())), "Invalid manifest entry" };
        yield return new object[] { Manifest(File("localocr/a.py", sha: "abc")), "Invalid manifest entry" };
        yield return new object[] { Manifest(File("localocr/a.py", -1)), "Invalid manifest entry" };
        yield return new object[] { Manifest(File("localocr/a.py", 512L * 1024 * 1024 + 1)), "Invalid manifest entry" };
        yield return new object[] { Manifest(File("localocr/a", 512L * 1024 * 1024), File("localocr/b", 512L * 1024 * 1024), File("localocr/c", 1)), "Package expansion exceeds limit" };
        var wrongVersion = Manifest(File("localocr/a.py"));
        wrongVersion.version = "0.2.7";
        yield return new object[] { wrongVersion, "Invalid manifest" };
    }

    [Theory]
    [MemberData(nameof(BadManifests))]
    public void BadManifestsAreRefused(PackageManifest manifest, string message)
    {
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
