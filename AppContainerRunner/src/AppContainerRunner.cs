/*
 * Runs a worker program inside a per-job AppContainer and also manages that container's profile
 * and folder access. The first argument picks the mode. Every mode except protect, cleanup and
 * delete first creates or looks up the profile and its SID. The grant mode adds read-only ACL
 * entries for the SID over a fixed folder layout, and cleanup removes them and deletes the
 * profile. The run mode locks down the profile folder and starts the worker suspended, with four
 * inheritable handles and a built environment. It then places the worker in a job object with
 * memory, process-count and one-hour limits and passes its pipes to a QuotaWriter. Main owns every
 * native handle and buffer and releases them in its finally block on every return path.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

public static class AppContainerRunner
{
    /// <summary>
    /// Matches SECURITY_CAPABILITIES: only the container SID is set and Count stays 0, so the child
    /// runs in the container with no capabilities.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Caps { public IntPtr Sid; public IntPtr Capabilities; public int Count; public int Reserved; }
    /// <summary>
    /// Matches STARTUPINFOW field for field, because CreateProcessW reads it by reference; a wrong
    /// field order or size would shift the handle fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] private struct SI {
        public int cb; public string reserved; public string desktop; public string title;
        public int x, y, xsize, ysize, xcount, ycount, fill, flags; public short show, reservedSize;
        public IntPtr reservedPtr, input, output, error;
    }
    /// <summary>
    /// Matches STARTUPINFOEX; setting cb to this struct's size tells CreateProcessW that the
    /// attribute list pointer follows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct SIEx { public SI Startup; public IntPtr Attributes; }
    /// <summary>
    /// Matches SECURITY_ATTRIBUTES; Inherit = 1 makes every pipe and NUL handle created with it
    /// inheritable by default.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct SA { public int Length; public IntPtr Descriptor; public int Inherit; }
    [StructLayout(LayoutKind.Sequential)] private struct PI { public IntPtr Process, Thread; public uint Pid, Tid; }
    [StructLayout(LayoutKind.Sequential)] private struct BasicLimits { public long ProcessTime, JobTime; public uint Flags; public UIntPtr MinWorking, MaxWorking; public uint ActiveProcesses; public UIntPtr Affinity; public uint Priority, Scheduling; }
    [StructLayout(LayoutKind.Sequential)] private struct IO { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }
    /// <summary>
    /// Matches JOBOBJECT_EXTENDED_LIMIT_INFORMATION; UIntPtr fields keep pointer-sized slots on
    /// both 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Limits { public BasicLimits Basic; public IO Io; public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory; }

    /// <summary>
    /// These userenv imports return HRESULTs, so callers treat any negative value as failure rather
    /// than checking last error.
    /// </summary>
    [DllImport("userenv.dll", CharSet=CharSet.Unicode)] private static extern int CreateAppContainerProfile(string name, string display, string description, IntPtr caps, uint count, out IntPtr sid);
    [DllImport("userenv.dll", CharSet=CharSet.Unicode)] private static extern int DeriveAppContainerSidFromAppContainerName(string name, out IntPtr sid);
    [DllImport("userenv.dll", CharSet=CharSet.Unicode)] private static extern int DeleteAppContainerProfile(string name);
    [DllImport("advapi32.dll")] private static extern IntPtr FreeSid(IntPtr sid);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returned);
    [DllImport("kernel32.dll")] private static extern void DeleteProcThreadAttributeList(IntPtr list);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool CreateProcessW(string app, StringBuilder command, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr environment, string cwd, ref SIEx startup, out PI info);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool SetInformationJobObject(IntPtr job, int kind, ref Limits limits, uint size);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern uint ResumeThread(IntPtr thread);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr handle, uint ms);
    [DllImport("kernel32.dll")] private static extern bool GetExitCodeProcess(IntPtr process, out uint code);
    [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr process, uint code);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool CreatePipe(out IntPtr read, out IntPtr write, ref SA security, uint size);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);
    [DllImport("userenv.dll", CharSet=CharSet.Unicode)] private static extern int GetAppContainerFolderPath(string sid, out IntPtr folder);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern IntPtr CreateFileW(string name, uint access, uint share, ref SA security, uint disposition, uint flags, IntPtr template);

    /// <summary>
    /// Only meaningful for imports declared with SetLastError=true, since the error code comes from
    /// Marshal.GetLastWin32Error.
    /// </summary>
    private static void Check(bool success) { if (!success) throw new Win32Exception(Marshal.GetLastWin32Error()); }
    /// <summary>
    /// SetAccessRule replaces any earlier Allow rule for the same SID rather than adding a second
    /// one. With children false the rule covers only the directory itself, enough to open and list
    /// it but not its contents. Reparse points are refused so the ACL change cannot land on a link
    /// target.
    /// </summary>
    private static void Grant(string path, SecurityIdentifier sid, FileSystemRights rights, bool children)
    {
        var info = new DirectoryInfo(path);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Sandbox path is a reparse point");
        var security = info.GetAccessControl();
        security.SetAccessRule(new FileSystemAccessRule(sid, rights, children ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
        info.SetAccessControl(security);
    }
    /// <summary>
    /// Both paths are normalized and stripped of trailing backslashes before comparison. For
    /// example, R\.local\jobs\42\ becomes R\.local\jobs\42, whose parent equals R\.local\jobs, so
    /// it passes; R\.local\jobs\42\x has the wrong parent and throws.
    /// </summary>
    private static void GrantJob(string root, string directory, SecurityIdentifier sid)
    {
        root = Path.GetFullPath(root).TrimEnd('\\');
        directory = Path.GetFullPath(directory).TrimEnd('\\');
        string jobs = Path.Combine(root, ".local\\jobs");
        if (!string.Equals(Path.GetDirectoryName(directory), jobs, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Job must be a direct child of app jobs directory");
        // The grants on root, .local and jobs do not inherit, so sibling job folders stay
        // unreadable; only the listed subtrees and this one job directory get inheriting read
        // access.
        Grant(root, sid, FileSystemRights.ReadAndExecute, false);
        Grant(Path.Combine(root, ".local"), sid, FileSystemRights.ReadAndExecute, false);
        foreach (string name in new[] { "runtime", "models", "fonts", "licenses" })
            Grant(Path.Combine(root, ".local", name), sid, FileSystemRights.ReadAndExecute, true);
        Grant(Path.Combine(root, "localocr"), sid, FileSystemRights.ReadAndExecute, true);
        Grant(jobs, sid, FileSystemRights.ReadAndExecute, false);
        Grant(directory, sid, FileSystemRights.ReadAndExecute, true);
    }
    /// <summary>
    /// The container folder path is returned for the SID and its parent is taken as the profile
    /// directory. That directory's name must equal the profile name, and the name must carry the
    /// job prefix, before any ACL is changed. The returned string must be released with
    /// FreeCoTaskMem, which the finally does.
    /// </summary>
    private static void SealProfile(IntPtr sid, string name)
    {
        IntPtr folder;
        int rc = GetAppContainerFolderPath(new SecurityIdentifier(sid).Value, out folder);
        if (rc < 0) Marshal.ThrowExceptionForHR(rc);
        try
        {
            string profile = Path.GetDirectoryName(Marshal.PtrToStringUni(folder));
            if (!string.Equals(Path.GetFileName(profile), name, StringComparison.OrdinalIgnoreCase) || !name.StartsWith("LocalOCR.Job.", StringComparison.Ordinal))
                throw new IOException("Unexpected own profile path");
            SealDirectory(profile, new SecurityIdentifier(sid));
        }
        finally { Marshal.FreeCoTaskMem(folder); }
    }
    /// <summary>
    /// Works top-down and recursively. Each directory goes through PrivateDirectories.Protect and
    /// then gets an inheriting read grant. Each file gets a fresh protected DACL: inherited rules
    /// are dropped, full control goes to the current user, SYSTEM and Administrators, and the
    /// container SID gets read and execute only. Any reparse point anywhere aborts the walk.
    /// </summary>
    private static void SealDirectory(string folder, SecurityIdentifier sid)
    {
        PrivateDirectories.Protect(folder);
        Grant(folder, sid, FileSystemRights.ReadAndExecute, true);
        foreach (string child in Directory.GetFileSystemEntries(folder))
        {
            if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) throw new IOException("Profile contains reparse point");
            if (Directory.Exists(child)) { SealDirectory(child, sid); continue; }
            FileSecurity security = new FileSecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (SecurityIdentifier principal in new[] { WindowsIdentity.GetCurrent().User, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
                security.AddAccessRule(new FileSystemAccessRule(principal, FileSystemRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            File.SetAccessControl(child, security);
        }
    }
    /// <summary>
    /// Walks the same directories that GrantJob touched, deepest first and root last, and applies
    /// the same parent check to the job directory. PurgeAccessRules removes every explicit rule
    /// naming the SID. The ACL is then read again, and any explicit rule still naming the SID
    /// throws.
    /// </summary>
    private static void RevokeJob(string root, string directory, SecurityIdentifier sid)
    {
        root = Path.GetFullPath(root).TrimEnd('\\');
        directory = Path.GetFullPath(directory).TrimEnd('\\');
        string jobs = Path.Combine(root, ".local\\jobs");
        if (!string.Equals(Path.GetDirectoryName(directory), jobs, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Invalid cleanup directory");
        string[] paths = new[] { directory, jobs, Path.Combine(root, "localocr"), Path.Combine(root, ".local\\runtime"), Path.Combine(root, ".local\\models"), Path.Combine(root, ".local\\fonts"), Path.Combine(root, ".local\\licenses"), Path.Combine(root, ".local"), root };
        foreach (string path in paths)
        {
            DirectoryInfo info = new DirectoryInfo(path);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Cleanup path is a reparse point");
            DirectorySecurity rules = info.GetAccessControl();
            rules.PurgeAccessRules(sid);
            info.SetAccessControl(rules);
            foreach (FileSystemAccessRule rule in info.GetAccessControl().GetAccessRules(true, false, typeof(SecurityIdentifier)))
                if (rule.IdentityReference.Equals(sid)) throw new IOException("Sandbox ACL cleanup incomplete");
        }
    }
    /// <summary>
    /// Quotes one argument for standard Windows command-line parsing. Backslashes are literal
    /// except before a quote: before an embedded quote they are doubled plus one escape, and
    /// trailing ones are doubled before the closing quote. For example, a\b"c\ becomes "a\b\"c\\".
    /// </summary>
    private static string Quote(string value)
    {
        StringBuilder result = new StringBuilder("\""); int slashes = 0;
        foreach (char ch in value)
        {
            if (ch == '\\') slashes++;
            else if (ch == '"') { result.Append('\\', slashes * 2 + 1); result.Append(ch); slashes = 0; }
            else { result.Append('\\', slashes); result.Append(ch); slashes = 0; }
        }
        result.Append('\\', slashes * 2); result.Append('"'); return result.ToString();
    }

    /// <summary>
    /// Exit codes: 0 for the admin modes. The run mode returns the worker's own exit code, which is
    /// 124 after a timeout kill. A storage quota or IO failure returns 126. Any exception is
    /// written to stderr, kills a started worker and returns 125.
    /// </summary>
    public static int Main(string[] args)
    {
        // Every handle and buffer starts at zero, and each is reset to zero when ownership moves,
        // so the finally block releases exactly what is still held.
        IntPtr sid = IntPtr.Zero, attrs = IntPtr.Zero, caps = IntPtr.Zero, environment = IntPtr.Zero;
        IntPtr outRead = IntPtr.Zero, outWrite = IntPtr.Zero, nul = IntPtr.Zero, handleList = IntPtr.Zero;
        bool attrsCreated = false; PI pi = new PI(); bool started = false; IntPtr job = IntPtr.Zero;
        IntPtr inRead = IntPtr.Zero, inWrite = IntPtr.Zero, ackRead = IntPtr.Zero, ackWrite = IntPtr.Zero;
        QuotaWriter quota = null;
        try
        {
            if (args.Length < 2) throw new ArgumentException("sid PROFILE | run PROFILE EXE WORKDIR ARG...");
            if (args[0] == "protect" && args.Length == 2)
            {
                PrivateDirectories.PrepareApplicationState(args[1]);
                return 0;
            }
            if (args[0] == "cleanup")
            {
                // Only names carrying the job prefix and at most 100 characters are accepted. ACLs
                // are revoked before the profile is deleted, so if revocation throws, the profile
                // stays and 125 is returned.
                if (args.Length != 4 || !args[1].StartsWith("LocalOCR.Job.", StringComparison.Ordinal) || args[1].Length > 100)
                    throw new ArgumentException("Only own job cleanup is supported");
                int cleanupResult = DeriveAppContainerSidFromAppContainerName(args[1], out sid);
                if (cleanupResult < 0) Marshal.ThrowExceptionForHR(cleanupResult);
                RevokeJob(args[2], args[3], new SecurityIdentifier(sid));
                cleanupResult = DeleteAppContainerProfile(args[1]);
                if (cleanupResult < 0) Marshal.ThrowExceptionForHR(cleanupResult);
                return 0;
            }
            if (args[0] == "delete")
            {
                if (!args[1].StartsWith("LocalOCR.Job.", StringComparison.Ordinal) || args[1].Length > 100)
                    throw new ArgumentException("Only own per-job profiles may be removed");
                int deleted = DeleteAppContainerProfile(args[1]);
                if (deleted < 0) Marshal.ThrowExceptionForHR(deleted);
                return 0;
            }
            // 0x800700b7 is the HRESULT for ERROR_ALREADY_EXISTS. In that case sid stays zero and
            // is derived from the name instead, so repeated calls with one profile name reuse the
            // same SID.
            int result = CreateAppContainerProfile(args[1], args[1], "LocalOCR isolated document worker", IntPtr.Zero, 0, out sid);
            if (result < 0 && result != unchecked((int)0x800700b7)) Marshal.ThrowExceptionForHR(result);
            if (sid == IntPtr.Zero)
            {
                result = DeriveAppContainerSidFromAppContainerName(args[1], out sid);
                if (result < 0) Marshal.ThrowExceptionForHR(result);
            }
            if (args[0] == "sid")
            {
                Console.WriteLine(new SecurityIdentifier(sid).Value);
                return 0;
            }
            if (args[0] == "grant" && args.Length == 4)
            {
                GrantJob(args[2], args[3], new SecurityIdentifier(sid));
                Console.WriteLine(new SecurityIdentifier(sid).Value);
                return 0;
            }
            // The run mode needs PROFILE, EXE, WORKDIR and at least one worker argument. WORKDIR
            // becomes the child's current directory and is not passed on its command line.
            if (args[0] != "run" || args.Length < 5) throw new ArgumentException("Invalid run arguments");
            // The quota writer is created on the work directory before anything is launched, so a
            // failure here stops the run with 125 and no worker.
            quota = new QuotaWriter(args[3]);
            SealProfile(sid, args[1]);

            // The first call only reports the required size and fails by design, so its result is
            // ignored. The list holds two attributes: the capabilities and the handle list.
            IntPtr size = IntPtr.Zero; InitializeProcThreadAttributeList(IntPtr.Zero, 2, 0, ref size);
            attrs = Marshal.AllocHGlobal(size); Check(InitializeProcThreadAttributeList(attrs, 2, 0, ref size)); attrsCreated = true;
            Caps grant = new Caps { Sid = sid };
            caps = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Caps))); Marshal.StructureToPtr(grant, caps, false);
            // Attribute 0x00020009 carries the security capabilities; this is what places the
            // child inside the AppContainer.
            Check(UpdateProcThreadAttribute(attrs, 0, new IntPtr(0x00020009), caps, new IntPtr(Marshal.SizeOf(typeof(Caps))), IntPtr.Zero, IntPtr.Zero));

            SIEx startup = new SIEx();
            startup.Startup.cb = Marshal.SizeOf(typeof(SIEx));
            startup.Attributes = attrs;

            // Pipe directions: the worker writes inWrite and the launcher reads inRead; the
            // launcher writes ackWrite and the worker reads ackRead; the worker's stdout and
            // stderr go to outWrite, read back through outRead. Each launcher-side end has its
            // inherit flag cleared so the child cannot get it.
            SA sa = new SA { Length = Marshal.SizeOf(typeof(SA)), Inherit = 1 };
            Check(CreatePipe(out inRead, out inWrite, ref sa, 65536)); Check(SetHandleInformation(inRead, 1, 0));
            Check(CreatePipe(out ackRead, out ackWrite, ref sa, 4096)); Check(SetHandleInformation(ackWrite, 1, 0));
            Check(CreatePipe(out outRead, out outWrite, ref sa, 4096)); Check(SetHandleInformation(outRead, 1, 0));
            // NUL is opened for reading as the worker's stdin, so console reads return end-of-file
            // instead of blocking. CreateFileW reports failure as -1, not zero.
            nul = CreateFileW("NUL", 0x80000000, 3, ref sa, 3, 0x80, IntPtr.Zero);
            if (outWrite == new IntPtr(-1) || nul == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Flag 0x100 makes the standard handle fields take effect, and stdout and stderr share
            // one pipe.
            startup.Startup.flags = 0x100; startup.Startup.input = nul; startup.Startup.output = outWrite; startup.Startup.error = outWrite;
            // Attribute 0x00020002 limits inheritance to exactly these four handles, even though
            // bInheritHandles is true, so no other inheritable launcher handle reaches the worker.
            handleList = Marshal.AllocHGlobal(IntPtr.Size * 4);
            Marshal.WriteIntPtr(handleList, 0, outWrite); Marshal.WriteIntPtr(handleList, IntPtr.Size, nul); Marshal.WriteIntPtr(handleList, IntPtr.Size * 2, inWrite); Marshal.WriteIntPtr(handleList, IntPtr.Size * 3, ackRead);
            Check(UpdateProcThreadAttribute(attrs, 0, new IntPtr(0x00020002), handleList, new IntPtr(IntPtr.Size * 4), IntPtr.Zero, IntPtr.Zero));

            StringBuilder command = new StringBuilder(Quote(args[2]));
            for (int i = 4; i < args.Length; i++) command.Append(" " + Quote(args[i]));
            string systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string appLocal = Path.Combine(args[3], "temp");
            Directory.CreateDirectory(appLocal);
            // The environment is built from scratch, with nothing inherited from the launcher. The
            // pipe handle values are passed as decimal numbers so the worker can find its
            // inherited ends. PATH holds only the executable's folder and System32, and the
            // profile and temp variables all point under WORKDIR\temp.
            string[] variables = new[] {
                "LOCALOCR_WRITE_HANDLE=" + inWrite.ToInt64(), "LOCALOCR_ACK_HANDLE=" + ackRead.ToInt64(), "HF_HUB_DISABLE_TELEMETRY=1", "HF_HUB_OFFLINE=1", "LOCALAPPDATA=" + appLocal,
                "OMP_NUM_THREADS=4", "OPENBLAS_NUM_THREADS=1", "OPENCV_LOG_LEVEL=ERROR", "OPENCV_OPENCL_RUNTIME=disabled", "ORT_DISABLE_TELEMETRY=1",
                "PATH=" + Path.GetDirectoryName(args[2]) + ";" + Path.Combine(systemRoot, "System32"), "PYTHONDONTWRITEBYTECODE=1", "SYSTEMDRIVE=" + Path.GetPathRoot(systemRoot).TrimEnd('\\'),
                "SYSTEMROOT=" + systemRoot, "TEMP=" + appLocal, "TMP=" + appLocal, "USERPROFILE=" + appLocal, "WINDIR=" + systemRoot };
            // A Unicode environment block must be sorted case-insensitively, with each entry
            // NUL-terminated and one extra NUL at the end, which the Join plus the trailing pair
            // provides.
            Array.Sort(variables, StringComparer.OrdinalIgnoreCase);
            environment = Marshal.StringToHGlobalUni(string.Join("\0", variables) + "\0\0");
            // The flags request the extended startup info, a suspended start, a Unicode
            // environment and no console window. The suspended start lets the job limits apply
            // before any worker code runs.
            Check(CreateProcessW(args[2], command, IntPtr.Zero, IntPtr.Zero, true, 0x00080004 | 0x00000400 | 0x08000000, environment, args[3], ref startup, out pi));
            started = true;
            // The child-side ends are closed here because the worker now holds its own copies;
            // keeping them open would stop the parent from seeing end-of-file when the worker
            // exits.
            CloseHandle(inWrite); inWrite = IntPtr.Zero;
            CloseHandle(ackRead); ackRead = IntPtr.Zero;
            CloseHandle(outWrite); outWrite = IntPtr.Zero;
            // The three launcher-side ends now belong to the quota writer and are zeroed so the
            // finally block does not close them.
            quota.Start(inRead, ackWrite, outRead); outRead = ackWrite = inRead = IntPtr.Zero;

            job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            Limits limits = new Limits();
            // The flags set kill-on-job-close, a per-process memory limit and an active-process
            // limit. With ActiveProcesses at 1 the worker cannot start child processes, and
            // 0xC0000000 caps it at 3 GiB. Kind 9 is the extended limit information.
            limits.Basic.Flags = 0x2000 | 0x0100 | 0x0008;
            limits.Basic.ActiveProcesses = 1;
            limits.ProcessMemory = new UIntPtr(0xC0000000UL);
            Check(SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(Limits))));
            Check(AssignProcessToJobObject(job, pi.Process));
            // ResumeThread signals failure with uint.MaxValue; the worker stays suspended until
            // this call.
            if (ResumeThread(pi.Thread) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Flushed immediately so a caller reading redirected stdout sees the PID while the
            // worker is still running.
            Console.WriteLine("worker_pid=" + pi.Pid); Console.Out.Flush();
            int seconds = 0;
            // 258 is WAIT_TIMEOUT, so the loop runs once per second while the worker lives. After
            // about 3600 polls it kills the worker with 124, or sooner with 126 once the quota
            // writer reports a failure, then waits up to 10 seconds for it to exit.
            while (WaitForSingleObject(pi.Process, 1000) == 258)
            {
                if (quota.Failure != null || ++seconds >= 3600) { TerminateProcess(pi.Process, quota.Failure != null ? 126u : 124u); WaitForSingleObject(pi.Process, 10000); break; }
            }
            // Finish runs only after the worker has exited or been killed. The receipt is written
            // even when a failure occurred, without a byte-order mark.
            quota.Finish();
            File.WriteAllText(Path.Combine(args[3], "storage-receipt.json"), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(quota.Receipt()), new UTF8Encoding(false));
            // A quota failure overrides the worker's exit code and overwrites progress.json with
            // an error phase.
            if (quota.Failure != null)
            {
                File.WriteAllText(Path.Combine(args[3], "progress.json"),
                    "{\"phase\":\"error\",\"code\":\"storage_quota_or_io_error\"}", new UTF8Encoding(false));
                return 126;
            }
            // The exit code is reinterpreted as a signed int, so codes above int.MaxValue come out
            // negative.
            uint code; Check(GetExitCodeProcess(pi.Process, out code)); return unchecked((int)code);
        }
        catch (Exception failure) { Console.Error.WriteLine("AppContainer launcher: " + failure.Message); if (started) TerminateProcess(pi.Process, 125); return 125; }
        finally
        {
            // Because the job was created with kill-on-close, closing its handle here also ends a
            // worker that is still alive.
            if (pi.Thread != IntPtr.Zero) CloseHandle(pi.Thread); if (pi.Process != IntPtr.Zero) CloseHandle(pi.Process); if (job != IntPtr.Zero) CloseHandle(job);
            // The attribute list must be deleted before its memory is freed, and only if it was
            // initialized.
            if (attrsCreated) DeleteProcThreadAttributeList(attrs);
            if (attrs != IntPtr.Zero) Marshal.FreeHGlobal(attrs); if (caps != IntPtr.Zero) Marshal.FreeHGlobal(caps); if (sid != IntPtr.Zero) FreeSid(sid);
            if (environment != IntPtr.Zero) Marshal.FreeHGlobal(environment);
            if (handleList != IntPtr.Zero) Marshal.FreeHGlobal(handleList);
            if (outWrite != IntPtr.Zero && outWrite != new IntPtr(-1)) CloseHandle(outWrite); if (nul != IntPtr.Zero && nul != new IntPtr(-1)) CloseHandle(nul);
            // Closes only the pipe ends never handed to the quota writer; ends already passed on
            // are zero here and skipped.
            foreach (IntPtr handle in new[] { inRead, inWrite, ackRead, ackWrite, outRead }) if (handle != IntPtr.Zero) CloseHandle(handle);
            // The quota writer is disposed last, after every handle the launcher still owned has
            // been closed.
            if (quota != null) quota.Dispose();
        }
    }
}
