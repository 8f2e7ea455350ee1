/*
 * Tests the installer assembly reached through the setup alias: its embedded resources must match
 * the listed names exactly, and an over-long install root must raise an IOException before any
 * progress is reported or the folder is created.
 */
extern alias setup;
using System;
using System.IO;
using System.Linq;
using Xunit;

public class SetupTests
{
    [Fact]
    public void PackageHoldsTheFourFilesAndIsCheckedBeforeAnythingIsWritten()
    {
        // Ordinal sorting ignores culture, so the expected array must stay in ordinal order.
        var names = typeof(setup::Setup).Assembly.GetManifestResourceNames().OrderBy(n => n, StringComparer.Ordinal);
        Assert.Equal(new[] { "LocalOCR.License", "package/.local/bin/AppContainerRunner.exe", "package/.local/bin/LocalOCR.exe",
            "package/.local/bin/Uninstall.exe", "package/Start-LocalOCR.cmd" }, names);
        // The manifest of the package passes CheckManifest; the long path is then refused before the folder exists.
        string root = Path.Combine(Path.GetTempPath(), new string('w', 250));
        // The progress callback fails the test if called, so the refusal must come before any file
        // is written.
        var error = Assert.Throws<IOException>(() => setup::Setup.Install(root, false, false, p => Assert.Fail("progress " + p)));
        Assert.StartsWith("Путь установки слишком длинный", error.Message);
        Assert.False(Directory.Exists(root));
    }
}
