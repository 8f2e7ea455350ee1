/*
 * Tests QuotaWriter on a temporary job folder root/.local/jobs/<16 lowercase hex digits> whose
 * request.json names its export folder. The constructor must refuse a wrong job path, an escaping
 * export folder, a used-up quota and a hard-linked request file, and it must create the job's
 * working folders. Commit accepts only known names within per-name caps, counts replaced bytes,
 * and stops new files at a file count. Run writes the worker's pipe input to files ahead of time,
 * passes their raw handles to Start, and checks acknowledgements, written files, the startup log
 * limit and the receipt after Finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public sealed class QuotaWriterTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "quota-" + Guid.NewGuid().ToString("N"));
    readonly string job;
    /// <summary>
    /// request.json is the only file in a fresh job, so its length is the starting usage. A job
    /// limit of ControlReserve + Request.Length − 1 is therefore already exhausted at construction.
    /// </summary>
    const string Request = "{\"export_folder\":\"exports-0123abcd\"}";

    public QuotaWriterTests()
    {
        job = Job("0123456789abcdef", Request);
    }

    public void Dispose() { Directory.Delete(root, true); }

    string Job(string name, string request, string jobs = "jobs")
    {
        string path = Path.Combine(root, ".local", jobs, name);
        Directory.CreateDirectory(path);
        File.WriteAllText(Path.Combine(path, "request.json"), request);
        return path;
    }

    static void Commit(QuotaWriter quota, string name, int length)
    {
        quota.Commit(name, length, new MemoryStream(new byte[length]));
    }

    /// <summary>
    /// link creates a hard link and returns 0 on success.
    /// </summary>
    [DllImport("libc")] static extern int link(string from, string to);

    // A handle that QuotaWriter takes over and closes; the stream only opens it.
    static IntPtr Handle(string path, FileMode mode, FileAccess access)
    {
        var stream = new FileStream(path, mode, access, FileShare.ReadWrite);
        IntPtr handle = stream.SafeFileHandle.DangerousGetHandle();
        // SetHandleAsInvalid stops the SafeFileHandle from closing the OS handle, and
        // SuppressFinalize stops the stream's finalizer. The raw handle is left to QuotaWriter.
        stream.SafeFileHandle.SetHandleAsInvalid();
        GC.SuppressFinalize(stream);
        return handle;
    }

    /// <summary>
    /// The layout is a 4-byte ASCII magic, the name length as a 4-byte uint, and the body length as
    /// an 8-byte ulong, both in BitConverter's machine byte order. Then come the ASCII name and the
    /// body. For "progress.json" that is 16 header bytes plus 13 name bytes before the body.
    /// </summary>
    static byte[] Frame(string magic, string name, byte[] body)
    {
        var frame = new MemoryStream();
        frame.Write(Encoding.ASCII.GetBytes(magic), 0, 4);
        frame.Write(BitConverter.GetBytes((uint)name.Length), 0, 4);
        frame.Write(BitConverter.GetBytes((ulong)body.Length), 0, 8);
        frame.Write(Encoding.ASCII.GetBytes(name), 0, name.Length);
        frame.Write(body, 0, body.Length);
        return frame.ToArray();
    }

    [Fact]
    public void ConstructorRefusesBadJobsAndUsedUpQuota()
    {
        // An uppercase hex name, a job under .local/work instead of .local/jobs, and an export
        // folder starting with ../ are each refused.
        Assert.Equal("Invalid quota job", Assert.Throws<IOException>(() => new QuotaWriter(Job("0123456789ABCDEF", Request))).Message);
        Assert.Equal("Invalid quota job", Assert.Throws<IOException>(() => new QuotaWriter(Job("0123456789abcdef", Request, "work"))).Message);
        Assert.Equal("Invalid export folder", Assert.Throws<IOException>(() => new QuotaWriter(Job("1123456789abcdef", "{\"export_folder\":\"../exports-0123abcd\"}"))).Message);
        Assert.Equal("Storage quota exhausted", Assert.Throws<IOException>(() => new QuotaWriter(job, QuotaWriter.ControlReserve + Request.Length - 1, QuotaWriter.PoolLimit)).Message);
        // The hard link gives request.json a second name outside the job, and the constructor then
        // refuses it as a non-plain file.
        Assert.Equal(0, link(Path.Combine(job, "request.json"), Path.Combine(root, "outside.json")));
        Assert.Equal("Non-plain file", Assert.Throws<IOException>(() => new QuotaWriter(job)).Message);
    }

    [Fact]
    public void ConstructorCreatesTheJobFolders()
    {
        using (new QuotaWriter(job))
            foreach (string folder in new[] { "rasters", "raw-layout", "temp", "exports-0123abcd" })
                Assert.True(Directory.Exists(Path.Combine(job, folder)));
    }

    /// <summary>
    /// progress.json is capped at 65536 bytes and metrics.json is not. Raster names need a
    /// four-digit page number. Only the export folder named in request.json is accepted, and
    /// export-status.json there has the same 64 KiB cap.
    /// </summary>
    [Theory]
    [InlineData("progress.json", 65536, null)]
    [InlineData("progress.json", 65537, "Storage frame exceeded")]
    [InlineData("metrics.json", 65537, null)]
    [InlineData("rasters/page-0001.png", 100, null)]
    [InlineData("rasters/page-1.png", 100, "Storage destination refused")]
    [InlineData("exports-0123abcd/INCOMPLETE-result.docx", 100, null)]
    [InlineData("exports-0123abcd/export-status.json", 65537, "Storage frame exceeded")]
    [InlineData("exports-ffffffff/result.txt", 100, "Storage destination refused")]
    [InlineData("../result.json", 100, "Storage destination refused")]
    [InlineData("notes.txt", 1, "Storage destination refused")]
    public void CommitAcceptsOnlyKnownNamesWithinTheirCaps(string name, int length, string refusal)
    {
        using (var quota = new QuotaWriter(job))
        {
            if (refusal == null)
            {
                Commit(quota, name, length);
                Assert.Equal(length, new FileInfo(Path.Combine(job, name)).Length);
                Assert.Equal(1, quota.Commits);
            }
            else Assert.Equal(refusal, Assert.Throws<IOException>(() => Commit(quota, name, length)).Message);
        }
    }

    [Fact]
    public void ReplacingReleasesOldBytesAndRefusalsChangeNothing()
    {
        long start = Request.Length;
        // The job limit leaves 2500 bytes above the starting usage.
        using (var quota = new QuotaWriter(job, QuotaWriter.ControlReserve + start + 2500, QuotaWriter.PoolLimit))
        {
            // The first commit raises usage to start + 1000. Each replacement briefly holds old
            // and new copies, so PeakJob reaches start + 2000 and the old 1000 bytes are then
            // released.
            Commit(quota, "result.json", 1000);
            Commit(quota, "result.json", 1000);
            Commit(quota, "result.json", 1000);
            Assert.Equal(start + 2000, quota.PeakJob);
            // start + 1000 + 1501 is one byte over the limit, so it is refused at the reservation
            // stage before any file is created. 1500 fits exactly, bringing PeakJob to start +
            // 2500, and the refused call adds no commit.
            var error = Assert.Throws<IOException>(() => Commit(quota, "metrics.json", 1501));
            Assert.Equal("Storage quota exhausted", error.Message);
            Assert.Equal("reservation", error.Data["localocr_stage"]);
            Assert.False(File.Exists(Path.Combine(job, "metrics.json")));
            Commit(quota, "metrics.json", 1500);
            Assert.Equal(start + 2500, quota.PeakJob);
            Assert.Equal(4, quota.Commits);
        }
    }

    [Fact]
    public void NewFilesStopAtTheFileCount()
    {
        Directory.CreateDirectory(Path.Combine(job, "temp"));
        // 9998 files in temp plus request.json and progress.json make 10 000 files in the job.
        for (int i = 0; i < 9998; i++) File.WriteAllText(Path.Combine(job, "temp", i.ToString()), "");
        File.WriteAllText(Path.Combine(job, "progress.json"), "{}");
        using (var quota = new QuotaWriter(job))
        {
            // Replacing an existing name adds no file, so this passes while a new metrics.json is
            // refused.
            Commit(quota, "progress.json", 10);
            Assert.Equal("Job file count exceeded", Assert.Throws<IOException>(() => Commit(quota, "metrics.json", 10)).Message);
        }
        // One more file leaves the next construction refusing with the quota message.
        File.WriteAllText(Path.Combine(job, "temp", "extra"), "");
        Assert.Equal("Storage quota exhausted", Assert.Throws<IOException>(() => new QuotaWriter(job)).Message);
    }

    // The worker's side of the three pipes: the frames it sends and its log output, written ahead;
    // returns the acknowledgement bytes and the receipt that Main would save.
    byte[] Run(byte[] frames, byte[] log, out Dictionary<string, object> receipt)
    {
        string requests = Path.Combine(root, "requests"), acks = Path.Combine(root, "acks"), logs = Path.Combine(root, "logs");
        File.WriteAllBytes(requests, frames); File.WriteAllBytes(logs, log);
        using (var quota = new QuotaWriter(job))
        {
            // The requests and logs files already hold all their data, and acks is created empty
            // to collect the replies.
            quota.Start(Handle(requests, FileMode.Open, FileAccess.Read), Handle(acks, FileMode.Create, FileAccess.Write), Handle(logs, FileMode.Open, FileAccess.Read));
            quota.Finish();
            var serializer = new JavaScriptSerializer();
            // The round trip through JSON gives the receipt the same dictionary shape, int numbers
            // and nulls that a saved receipt would have when read back.
            receipt = serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(quota.Receipt()));
        }
        return File.ReadAllBytes(acks);
    }

    static byte[] Frames(params byte[][] frames)
    {
        var all = new MemoryStream();
        foreach (byte[] frame in frames) all.Write(frame, 0, frame.Length);
        return all.ToArray();
    }

    [Fact]
    public void FramesAreWrittenAndAcknowledged()
    {
        Dictionary<string, object> receipt;
        byte[] acks = Run(Frames(Frame("LQ01", "progress.json", Encoding.ASCII.GetBytes("{\"phase\":\"x\"}")),
            Frame("LQ01", "exports-0123abcd/result.txt", Encoding.ASCII.GetBytes("text"))), Encoding.ASCII.GetBytes("ABC"), out receipt);
        // Each committed frame gets one acknowledgement byte of 1. The log bytes end up in
        // worker-startup.log.
        Assert.Equal(new byte[] { 1, 1 }, acks);
        Assert.Equal("{\"phase\":\"x\"}", File.ReadAllText(Path.Combine(job, "progress.json")));
        Assert.Equal("text", File.ReadAllText(Path.Combine(job, "exports-0123abcd", "result.txt")));
        Assert.Equal("ABC", File.ReadAllText(Path.Combine(job, "worker-startup.log")));
        Assert.Equal(2, receipt["commits"]);
        Assert.Equal(3, receipt["log_bytes"]);
        Assert.Null(receipt["failure"]);
    }

    [Fact]
    public void BadMagicIsRecordedAndLaterFramesAreNotAcknowledged()
    {
        Dictionary<string, object> receipt;
        // The bad magic on the first frame stops the stream. The valid frame after it is neither
        // written nor acknowledged, and the receipt names the protocol stage and exception type.
        byte[] acks = Run(Frames(Frame("LQ02", "progress.json", new byte[4]), Frame("LQ01", "metrics.json", new byte[4])), new byte[0], out receipt);
        Assert.Empty(acks);
        Assert.Equal("storage_quota_or_protocol_error", receipt["failure"]);
        Assert.Equal("storage_protocol", receipt["failure_stage"]);
        Assert.Equal("IOException", receipt["failure_type"]);
        Assert.Equal(0, receipt["commits"]);
        Assert.False(File.Exists(Path.Combine(job, "metrics.json")));
    }

    [Fact]
    public void LogStopsAtItsLimitCountingEarlierRuns()
    {
        // Earlier log content already fills all but 10 bytes, so the 16 new bytes are not appended
        // at all. log_bytes stays 0 and the file keeps its length.
        File.WriteAllText(Path.Combine(job, "worker-startup.log"), new string('x', (int)QuotaWriter.LogLimit - 10));
        Dictionary<string, object> receipt;
        Run(new byte[0], new byte[16], out receipt);
        Assert.Equal("storage_log_error", receipt["failure"]);
        Assert.Equal("startup_log", receipt["failure_stage"]);
        Assert.Equal(0, receipt["log_bytes"]);
        Assert.Equal(QuotaWriter.LogLimit - 10, new FileInfo(Path.Combine(job, "worker-startup.log")).Length);
    }
}
