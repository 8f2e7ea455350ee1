/*
 * Runs AppContainerRunner.Main in-process with its console captured and checks exit codes and
 * messages. A profile name must give the same SID on two calls and can then be deleted. Malformed,
 * foreign-prefixed, lowercase or overlong arguments must end with exit code 125 and an
 * "AppContainer launcher:" message.
 */
using System;
using System.IO;
using Xunit;

public class AppContainerRunnerTests
{
    /// <summary>
    /// Output and error go into one StringWriter. The finally block restores both writers and hands
    /// out the captured text even when Main throws.
    /// </summary>
    static int Main(out string output, params string[] args)
    {
        TextWriter console = Console.Out, errors = Console.Error;
        var written = new StringWriter();
        Console.SetOut(written); Console.SetError(written);
        try { return AppContainerRunner.Main(args); }
        finally { Console.SetOut(console); Console.SetError(errors); output = written.ToString(); }
    }

    [Fact]
    public void SidIsStableForOneName()
    {
        string name = "LocalOCR.Job." + Guid.NewGuid().ToString("N").Substring(0, 16), first, second, deleted;
        Assert.Equal(0, Main(out first, "sid", name));
        Assert.Equal(0, Main(out second, "sid", name));
        // S-1-15-2 followed by exactly seven numeric parts, then a line end.
        Assert.Matches("^S-1-15-2(-[0-9]+){7}\r?\n$", first);
        Assert.Equal(first, second);
        Assert.Equal(0, Main(out deleted, "delete", name));
    }

    [Theory]
    [InlineData("Only own per-job profiles may be removed", "delete", "Other")]
    [InlineData("Only own per-job profiles may be removed", "delete", "localocr.job.0123456789abcdef")]
    [InlineData("Only own job cleanup is supported", "cleanup", "Other", "root", "job")]
    [InlineData("Only own job cleanup is supported", "cleanup", "LocalOCR.Job.0123456789abcdef", "root")]
    [InlineData("Invalid run arguments", "run", "LocalOCR.Job.0123456789abcdef", "worker.exe", "workdir")]
    [InlineData("sid PROFILE | run PROFILE EXE WORKDIR ARG...")]
    public void RefusedArgumentsExitWith125(string message, params string[] args)
    {
        string output;
        Assert.Equal(125, Main(out output, args));
        Assert.Contains("AppContainer launcher: " + message, output);
    }

    [Fact]
    public void OverlongProfileNamesAreRefused()
    {
        // The 13-character prefix plus 88 letters gives a 101-character name, which both delete
        // and cleanup refuse.
        string name = "LocalOCR.Job." + new string('a', 88), output;
        Assert.Equal(125, Main(out output, "delete", name));
        Assert.Equal(125, Main(out output, "cleanup", name, "root", "job"));
        Assert.Contains("Only own job cleanup is supported", output);
    }
}
