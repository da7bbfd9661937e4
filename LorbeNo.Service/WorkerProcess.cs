using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace LorbeNo.Service;

/// <summary>
/// Owns the worker process and its job. Dispose ends the job and all its processes.
/// </summary>
internal sealed class WorkerProcess:IDisposable
{
    private KernelHandle process;
    private KernelHandle job;
    internal const uint SessionTokenAccess = 0x18B;
    public WorkerProcess(KernelHandle process,KernelHandle job,uint id)
    {
        this.process = process;
        this.job = job;
        Id = id;
    }
    internal uint Id { get; }
    internal static WorkerProcess Start(string executable,string pipe,string guardPipe,uint session)
    {
        var job = Native.CreateJobObjectW(0,null);
        if(job.IsInvalid)
        {
            job.Dispose();
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        try
        {
            var limits = new Native.ExtendedLimits
            {
                Basic = new Native.BasicLimits { Flags = 0x00002000 }
            };
            Native.Check(Native.SetInformationJobObject(
                    job,
                    9,
                    ref limits,
                    (uint)Marshal.SizeOf<Native.ExtendedLimits>()),
                "SetInformationJobObject");
            var (handle, id) = StartHostMode(
                executable,
                $"--worker {pipe} --guard {guardPipe}",
                session,
                job);
            return new WorkerProcess(handle, job, id);
        }
        catch
        {
            job.Dispose();
            throw;
        }
    }
    /// <summary>
    /// The service's own token is duplicated as a primary token and moved to the target session.
    /// The process runs as this account on that session's interactive desktop.
    /// </summary>
    internal static (KernelHandle Process, uint Id) StartHostMode(string executable,string arguments,
        uint session,KernelHandle? job)
    {
        Native.Check(Native.OpenProcessToken(Native.GetCurrentProcess(),
            0xB,
            out var original), "OpenProcessToken");
        using(original)
        {
            Native.Check(Native.DuplicateTokenEx(original,SessionTokenAccess,0,
                2,1,out var token),
                "DuplicateTokenEx");
            using(token)
            {
                // Information class 12 sets the token's session id.
                Native.Check(Native.SetTokenInformation(token,12,
                    ref session,sizeof(uint)),"SetTokenInformation");
                KernelHandle? process = null;
                try
                {
                    var startup = new Native.StartupInfo
                    {
                        Size = Marshal.SizeOf<Native.StartupInfo>(),
                        Desktop = @"winsta0\default"
                    };
                    // The process starts suspended and is assigned to the job before its thread
                    // resumes, so no child can be created outside the job. The executable is
                    // quoted because its path may contain spaces.
                    Native.Check(Native.CreateProcessAsUserW(token,executable,
                        new StringBuilder($"\"{executable}\" {arguments}"),0,0,false,
                        0x08000004,0,
                        Path.GetDirectoryName(executable)!,ref startup,out var info),
                        "CreateProcessAsUserW");
                    process = new(info.Process);
                    using var thread = new KernelHandle(info.Thread);
                    if(job is not null)
                        Native.Check(Native.AssignProcessToJobObject(job,process),
                            "AssignProcessToJobObject");
                    if(Native.ResumeThread(thread) == uint.MaxValue) 
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    return (process, info.ProcessId);
                }
                catch
                {
                    try
                    {
                        // A timeout means still running. A failure after creation terminates the
                        // suspended process instead of leaving it behind.
                        if(process is not null && Native.WaitForSingleObject(process,0) == GuardProcess.WaitTimeout)
                            Native.Check(Native.TerminateProcess(process,1),"TerminateProcess");
                    }
                    finally { process?.Dispose(); }
                    throw;
                }
            }
        }
    }
    /// <summary>
    /// A timeout returns silently; only a failed wait throws.
    /// </summary>
    internal void WaitForExit(uint milliseconds)
    {
        if(Native.WaitForSingleObject(process,milliseconds) == GuardProcess.WaitFailed)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }
    public void Dispose()
    {
        try
        {
            Native.Check(Native.TerminateJobObject(job,1),"TerminateJobObject");
            var timer = Stopwatch.StartNew();
            while(true)
            {
                Native.Check(Native.QueryInformationJobObject(job,
                    1,out var accounting,
                    (uint)Marshal.SizeOf<Native.JobAccounting>(),0),
                    "QueryInformationJobObject");
                // Terminating the job is asynchronous. Processes are counted until none remain,
                // polling every 20 ms for up to 5 s.
                if(accounting.ActiveProcesses == 0) break;
                if(timer.Elapsed > TimeSpan.FromSeconds(5))
                    throw new InvalidOperationException(
                        "workerと子processの終了を確認できませんでした。");
                Thread.Sleep(20);
            }
        }
        finally
        {
            job.Dispose();
            process.Dispose();
            // Stop progress is reported even when termination could not be confirmed.
            Program.ReportStopProgress();
        }
    }
}
