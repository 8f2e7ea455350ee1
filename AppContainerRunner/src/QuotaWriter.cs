/*
 * Enforces per-job and shared-pool byte quotas on files a worker writes into a job directory. The
 * constructor validates the path, holds an exclusive pool lock file, measures current usage and
 * creates the output folders. Start then runs one thread applying framed write requests and one
 * copying a log stream. Each request is written to a temporary file and swapped in under a shared
 * lock, with bytes reserved first and released on failure, while Finish and Receipt report the
 * peaks, counts and first failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

public sealed class QuotaWriter:IDisposable{
 /// <summary>
 /// Defaults are 2 GiB per job and 8 GiB for all jobs; ControlReserve (2 MiB) is kept free below
 /// each limit, and LogLimit (1 MiB) caps the startup log.
 /// </summary>
 public const long JobLimit=2147483648L;
 public const long PoolLimit=8589934592L;
 public const long ControlReserve=2097152L;
 public const long LogLimit=1048576L;
 private readonly string directory,export;
 private readonly long jobLimit,poolLimit;
 private long used,pool;
 private int files;
 private FileStream lease,requests,acks,logs;
 private Thread writer,logger;
 public volatile string Failure;
 public long PeakJob,PeakPool,LogBytes;
 public int Commits;
 private string failureStage,failureType;
 private int failureNativeCode,failureHresult;
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool MoveFileEx(string from,string to,uint flags);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetFileInformationByHandle(IntPtr handle,out Info info);
 [StructLayout(LayoutKind.Sequential,Pack=4)]
 private struct Info { public uint attributes; public long creation,access,write; public uint volume,sizeHigh,sizeLow,links,indexHigh,indexLow; }
 /// <summary>
 /// Rejects reparse points, and files with more than one hard link as read from an open handle.
 /// </summary>
 private static void PlainFile(string path) {
  if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new IOException("Reparse file");
  FileStream verified=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);
  try { Info info;if(!GetFileInformationByHandle(verified.SafeFileHandle.DangerousGetHandle(),out info)||info.links!=1)throw new IOException("Non-plain file"); }
  finally{ if(verified!=null)verified.Dispose(); }
 }
 /// <summary>
 /// Recursively sums file lengths with checked addition, throwing on any reparse entry, linked
 /// file, or more than 100000 files counted through count.
 /// </summary>
 private static long Measure(string path,ref int count) {
  PrivateDirectories.CheckParents(path);long total=0;
  foreach(string entry in Directory.GetFileSystemEntries(path)){
   FileAttributes attributes=File.GetAttributes(entry);
   if((attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("Reparse storage entry");
   if((attributes&FileAttributes.Directory)!=0) total=checked(total+Measure(entry,ref count));
   else {PlainFile(entry);if(++count>100000)throw new IOException("Storage file count exceeded");total=checked(total+new FileInfo(entry).Length);}
  }
  return total;
 }
 public QuotaWriter(string job):this(job,JobLimit,PoolLimit){}
 private readonly object gate=new object(),failureGate=new object();
 /// <summary>
 /// The job must be jobs/&lt;16 hex chars&gt;; the lock file sits beside jobs and, opened with
 /// FileShare.None, blocks a second writer until Dispose.
 /// </summary>
 public QuotaWriter(string job,long limit,long poolMaximum){
  directory=Path.GetFullPath(job);string jobs=Path.GetDirectoryName(directory),root=Path.GetDirectoryName(jobs);
  if(Path.GetFileName(jobs)!="jobs"||!Regex.IsMatch(Path.GetFileName(directory),"^[a-f0-9]{16}$"))throw new IOException("Invalid quota job");
  PrivateDirectories.CheckParents(directory);jobLimit=limit;poolLimit=poolMaximum;
  lease=new FileStream(Path.Combine(root,"storage-pool.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  try{
   // For example, a job already at 2 GiB minus 1 MiB exceeds JobLimit minus the 2 MiB reserve and
   // is refused.
   int count=0;pool=Measure(jobs,ref count);used=Measure(directory,ref files);PeakJob=used;PeakPool=pool;
   if(used>jobLimit-ControlReserve||pool>poolLimit-ControlReserve||files>10000)throw new IOException("Storage quota exhausted");
   // An interrupted commit's temporary is renamed to a unique orphan name so Commit can proceed;
   // Measure has already counted its bytes.
   string temporary=Path.Combine(directory,".quota-write.tmp");if(File.Exists(temporary)){PlainFile(temporary);File.Move(temporary,Path.Combine(directory,".quota-orphan-"+Guid.NewGuid().ToString("N")+".tmp"));}
   string json=File.ReadAllText(Path.Combine(directory,"request.json"),System.Text.Encoding.UTF8);if(json.Length>65536)throw new IOException("Request limit");
   Dictionary<string,object> request=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(json);export=(string)request["export_folder"];
   if(!Regex.IsMatch(export,"^exports-[a-f0-9]{8}$"))throw new IOException("Invalid export folder");
   foreach(string child in new[]{"rasters","raw-layout","temp",export}){string path=Path.Combine(directory,child);PrivateDirectories.CheckParents(path);Directory.CreateDirectory(path);}
  }catch{lease.Dispose();throw;}
 }
 /// <summary>
 /// Maps a relative name to its byte cap and throws for any other name, so it also filters paths
 /// for Commit; rasters/page-0001.png gets 32 MiB, progress.json 64 KiB.
 /// </summary>
 private long Maximum(string name){
  if(Regex.IsMatch(name,"^(sandbox|progress|runtime-info|metrics|geometry|failure-trace)\\.json$")) return name=="progress.json"?65536L:67108864L;
  if(name=="result.json") return 67108864L;
  if(Regex.IsMatch(name,"^rasters/page-[0-9]{4}\\.png$")) return 33554432L;
  if(Regex.IsMatch(name,"^raw-layout/page-[0-9]{4}\\.json$")) return 67108864L;
  if(name.StartsWith(export+"/",StringComparison.Ordinal)){string leaf=name.Substring(export.Length+1);
   if(leaf=="LICENSE.indra-model.txt"||leaf=="export-status.json") return 65536L;
   if(leaf=="numeric-review.txt") return LogLimit;
   if(Regex.IsMatch(leaf,"^(INCOMPLETE-)?result\\.(pdf|docx|txt|md)$")) return 536870912L;
   if(Regex.IsMatch(leaf,"^(INCOMPLETE-)?result-text\\.pdf$")) return 536870912L;
  }
  throw new IOException("Storage destination refused");
 }
 /// <summary>
 /// Refuses negative sizes, overruns of either limit minus the reserve, or leaving under 256 MiB
 /// free on the volume, then raises both counters and peaks.
 /// </summary>
 private void Reserve(long bytes){if(bytes < 0 || used+bytes>jobLimit-ControlReserve||pool+bytes>poolLimit-ControlReserve) throw new IOException("Storage quota exhausted");if(new DriveInfo(Path.GetPathRoot(directory)).AvailableFreeSpace<bytes+268435456L) throw new IOException("Insufficient free storage before reservation");used+=bytes;pool+=bytes;PeakJob=Math.Max(PeakJob,used);PeakPool=Math.Max(PeakPool,pool);}
 private static void Replace(string temporary,string target){
  // Replaces the target with write-through. Only codes 32 and 33, or 5 while the target exists and
  // isn't read-only, are retried, every 10 ms for 2 seconds, rechecking parents and both files
  // first.
  Stopwatch retry=Stopwatch.StartNew();while(true){if(MoveFileEx(temporary,target,MOVEFILE_REPLACE_EXISTING|MOVEFILE_WRITE_THROUGH)) return; int error=Marshal.GetLastWin32Error();if(!((error==32||error==33)||(error==5&&File.Exists(target)&&(File.GetAttributes(target)&FileAttributes.ReadOnly)==0))||retry.ElapsedMilliseconds>=2000)throw new System.ComponentModel.Win32Exception(error);Thread.Sleep(10);PrivateDirectories.CheckParents(Path.GetDirectoryName(target));PlainFile(temporary);if(File.Exists(target))PlainFile(target);}
 }
 private void RecordFailure(string code,Exception error,string fallback){
  // Only the first failure is kept. The stage comes from the localocr_stage data Commit attaches,
  // else the fallback.
  lock(failureGate){ if(Failure!=null)return; failureStage=(error!=null&&error.Data["localocr_stage"] is string)?(string)error.Data["localocr_stage"]:fallback; failureType=error==null?null:error.GetType().Name; failureHresult=error==null?0:error.HResult; System.ComponentModel.Win32Exception native=error as System.ComponentModel.Win32Exception; failureNativeCode=native==null?0:native.NativeErrorCode; Failure=code; }
 }
 private const uint MOVEFILE_REPLACE_EXISTING=1,MOVEFILE_WRITE_THROUGH=8;
 private static byte[] Exact(Stream stream,int n){byte[] b=new byte[n];int r=0;while(r<n){int c=stream.Read(b,r,n-r);if(c==0)throw new EndOfStreamException();r+=c;}return b;}
 public void Commit(string name,long length,Stream incoming){
  string stage="frame_validation";
  try{
  long maxBytes=Maximum(name);if(length<0||length>maxBytes)throw new IOException("Storage frame exceeded");
  string target=Path.Combine(directory,name.Replace('/',Path.DirectorySeparatorChar)),temporary=Path.Combine(directory,".quota-write.tmp");
  lock(gate){
   stage="target_validation";
   // An existing target's old length is credited back after the replace; a new file is refused
   // once 10000 exist.
   PrivateDirectories.CheckParents(Path.GetDirectoryName(target));long old=0;bool existing=File.Exists(target);if(existing){PlainFile(target);old=new FileInfo(target).Length;}else if(files>=10000)throw new IOException("Job file count exceeded");
   if(File.Exists(temporary))throw new IOException("Interrupted quota temporary file must be accounted before resume");
   // The full new length is reserved before writing, so old and new count together: replacing 10
   // MiB with 12 MiB needs 12 MiB headroom, then used drops by 10 MiB.
   stage="reservation";Reserve(length);bool committed=false;try{
    stage="temporary_write";
    using(FileStream output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.Read)){byte[] buffer=new byte[65536];long remaining=length;while(remaining>0){int count=incoming.Read(buffer,0,(int)Math.Min(buffer.Length,remaining));if(count==0)throw new EndOfStreamException();output.Write(buffer,0,count);remaining-=count;}output.Flush(true);}
    // If any step before this fails, the finally deletes the temporary and releases the
    // reservation.
    stage="atomic_replace";Replace(temporary,target);committed=true;used-=old;pool-=old;if(!existing)files++;Commits++;
   }finally{if(!committed){if(File.Exists(temporary))File.Delete(temporary);used-=length;pool-=length;}}
  }
  }catch(Exception error){error.Data["localocr_stage"]=stage;throw;}
 }
 /// <summary>
 /// A frame is a 16-byte header (ASCII LQ01, a name length 1 to 160, a data length up to 512 MiB),
 /// the ASCII name, then data that Commit reads from the same stream; one ack byte follows each
 /// commit. A clean end before a header stops the loop, and any error is recorded.
 /// </summary>
 private void WriteLoop(){try{while(true){int first=requests.ReadByte();if(first<0)return;byte[] rest=Exact(requests,15),header=new byte[16];header[0]=(byte)first;Buffer.BlockCopy(rest,0,header,1,15);if(System.Text.Encoding.ASCII.GetString(header,0,4)!="LQ01")throw new IOException("Invalid storage protocol");uint nameLength=BitConverter.ToUInt32(header,4);ulong length=BitConverter.ToUInt64(header,8);if(nameLength==0||nameLength>160||length>536870912UL)throw new IOException("Storage frame exceeded");string name=System.Text.Encoding.ASCII.GetString(Exact(requests,(int)nameLength));
 Commit(name,(long)length,requests);acks.WriteByte(1);acks.Flush();}}catch(Exception error){RecordFailure("storage_quota_or_protocol_error",error,"storage_protocol");}}
 /// <summary>
 /// Bytes already in the log count toward LogLimit, and each chunk is reserved under gate so log
 /// and commit accounting never interleave.
 /// </summary>
 private void LogLoop(){try{string log=Path.Combine(directory,"worker-startup.log");long existing=File.Exists(log)?new FileInfo(log).Length:0;using(FileStream output=new FileStream(log,FileMode.Append,FileAccess.Write,FileShare.Read)){byte[] buffer=new byte[4096];int count;while((count=logs.Read(buffer,0,buffer.Length))>0){lock(gate){if(existing+LogBytes+count>LogLimit)throw new IOException("Log limit");Reserve(count);output.Write(buffer,0,count);output.Flush();LogBytes+=count;}}}}catch(Exception error){RecordFailure("storage_log_error",error,"startup_log");}}
 public void Start(IntPtr requestRead,IntPtr ackWrite,IntPtr logRead){
  requests=new FileStream(new SafeFileHandle(requestRead,true),FileAccess.Read);acks=new FileStream(new SafeFileHandle(ackWrite,true),FileAccess.Write);logs=new FileStream(new SafeFileHandle(logRead,true),FileAccess.Read);
  writer=new Thread(WriteLoop){IsBackground=true};logger=new Thread(LogLoop){IsBackground=true};writer.Start();logger.Start();
 }
 /// <summary>
 /// Waits 2 seconds per thread for its pipe to close; one still running is recorded unless a
 /// failure already was.
 /// </summary>
 public void Finish(){if(writer!=null&&!writer.Join(2000))RecordFailure("storage_pipe_not_closed",null,"writer_drain");if(logger!=null&&!logger.Join(2000))RecordFailure("storage_log_not_closed",null,"log_drain");}
 public object Receipt(){return new{ schema_version=1,job_limit=jobLimit,pool_limit=poolLimit,control_reserve=ControlReserve,peak_job=PeakJob,peak_pool=PeakPool,commits=Commits,log_bytes=LogBytes,failure=Failure,failure_stage=failureStage,failure_type=failureType,failure_native_code=failureNativeCode,failure_hresult=failureHresult,scope="logical file data in jobs, including replacement temporary files; OS writes excluded"};}
 public void Dispose(){if(requests!=null)requests.Dispose();if(acks!=null)acks.Dispose();if(logs!=null)logs.Dispose();if(lease!=null)lease.Dispose();}
}
