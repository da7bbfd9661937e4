using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LorbeNo.Service;
/// <summary>
/// Owns the guard process handle. Complete and AbortAfterFailure both dispose it, so only one of
/// them should be called, once.
/// </summary>
internal sealed class GuardProcess
{
    internal const uint WaitFailed = uint.MaxValue;
    internal const uint WaitTimeout = 258;
    private const uint ExitTimeoutMilliseconds = 5000;
    private KernelHandle process;
    private readonly Action<string>? logger;
    public GuardProcess(KernelHandle process, Action<string>? logger = null)
    {
        this.process = process;
        this.logger = logger;
    }
    internal static GuardProcess Start(string executable, string pipe, uint session, CancellationToken token)
    {
        // The guard is given this service's PID as its parent.
        var arguments = "--input-guard " + pipe + " --parent " + Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
        var launched = WorkerProcess.StartHostMode(executable, arguments, session, null);
        var owned = new GuardProcess(launched.Process);
        try
        {
            var started = Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // A zero timeout only polls. A result of 0 means the guard has already exited,
                // which is reported with its exit code.
                var alive = Native.WaitForSingleObject(launched.Process, 0);
                if (alive == WaitFailed) throw new Win32Exception(Marshal.GetLastWin32Error());
                if (alive == 0)
                {
                    Native.Check(Native.GetExitCodeProcess(launched.Process, out var code));
                    throw new InvalidOperationException($"入力解放役が起動中に終了しました（{code}）。");
                }
                // Each poll waits up to 100 ms for the guard's pipe, with 20 ms pauses between
                // polls and a 10 s limit overall.
                if (Native.WaitNamedPipeW(@"\\.\pipe\" + pipe, 100)) break;
                var error = Marshal.GetLastWin32Error();
                // Only these two errors are treated as not ready yet; any other error ends
                // startup.
                if (error is not (2 or 121)) throw new Win32Exception(error);
                if (started.Elapsed >= TimeSpan.FromSeconds(10))
                    throw new TimeoutException("入力解放役の起動を確認できませんでした。");
                Thread.Sleep(20);
            }
            return owned;
        }
        catch (Exception exception)
        {
            // Any startup failure, including cancellation, terminates the guard before rethrowing.
            // Cancellation caused by service stop is not logged.
            owned.AbortAfterFailure(exception, false,
                exception is OperationCanceledException && token.IsCancellationRequested);
            throw;
        }
    }
    /// <summary>
    /// Waits up to 5 s for a normal exit. On timeout the guard is terminated and the timeout
    /// thrown, or both failures are thrown if termination also fails. A nonzero exit code also
    /// throws, and the handle is disposed in every case.
    /// </summary>
    internal void Complete()
    {
        try
        {
            var result = Native.WaitForSingleObject(process, ExitTimeoutMilliseconds);
            if (result == WaitFailed) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (result == WaitTimeout)
            {
                var timeout = new TimeoutException("入力解放役の正常終了を確認できませんでした。");
                Log("GUARD_EXIT_TIMEOUT: 入力解放役が期限内に終了しませんでした。");
                try { StopConfirmed(); }
                catch (Exception cleanup)
                {
                    throw new AggregateException("入力解放役の終了期限と強制終了の両方で失敗しました。",
                        timeout, cleanup);
                }
                throw timeout;
            }
            Native.Check(Native.GetExitCodeProcess(process, out var code));
            if (code != 0) throw new InvalidOperationException($"入力解放役が異常終了しました（{code}）。");
        }
        finally { process.Dispose(); Program.ReportStopProgress(); }
    }
    internal void AbortAfterFailure(Exception original, bool workerReady, bool expectedCancellation = false)
    {
        if (!expectedCancellation) Log("GUARD_SESSION_ABORT: " + original.Message);
        try
        {
            // Once the worker was ready, the guard is allowed to finish on its own; before that it
            // is terminated at once.
            if (workerReady) Complete();
            else
            {
                try { StopConfirmed(); }
                finally { process.Dispose(); }
            }
        }
        catch (Exception cleanup)
        {
            Log("GUARD_ABORT_FAILED: " + cleanup.Message);
            // Original first, cleanup second. When cleanup succeeds nothing is thrown, and the
            // caller rethrows the original unchanged.
            throw new AggregateException("セッションの元の失敗と入力解放役の後始末の両方で失敗しました。",
                original, cleanup);
        }
    }
    private void StopConfirmed()
    {
        var state = Native.WaitForSingleObject(process, 0);
        if (state == WaitFailed) throw new Win32Exception(Marshal.GetLastWin32Error());
        // Terminates only if still running. A failed terminate is ignored when the process has
        // exited in the meantime.
        if (state == WaitTimeout &&
            !Native.TerminateProcess(process, 1))
        {
            var error = Marshal.GetLastWin32Error();
            if (Native.WaitForSingleObject(process, 0) != 0)
                throw new Win32Exception(error);
        }
        // Termination completes asynchronously, so the exit is confirmed with a 5 s wait.
        if (Native.WaitForSingleObject(process, ExitTimeoutMilliseconds) != 0)
            throw new InvalidOperationException("入力解放役の終了を確認できませんでした。");
        Program.ReportStopProgress();
    }
    private void Log(string message) => (logger ?? Native.LogError)(message);
    /// <summary>
    /// Exercises both abort paths against a child process that has already exited.
    /// </summary>
    internal static void SelfTest()
    {
        var executable = Environment.ProcessPath!;
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        // Under the dotnet host, the assembly path is passed so that the same program runs.
        if (Path.GetFileNameWithoutExtension(startInfo.FileName)
            .Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            startInfo.ArgumentList.Add(typeof(Program).Assembly.Location);
        startInfo.ArgumentList.Add("--invalid-cleanup-test");
        using var child = Process.Start(startInfo) ??
            throw new Exception("終了確認用processを作れません。");
        if (!child.WaitForExit(5000))
        {
            child.Kill();
            if (!child.WaitForExit(5000)) throw new Exception("終了確認用processを停止できません。");
            throw new Exception("終了確認用processが終了しません。");
        }
        child.StandardError.ReadToEnd();
        Native.Check(Native.DuplicateHandle(Native.GetCurrentProcess(), child.Handle, Native.GetCurrentProcess(), out var handle, 0, false, 2));
        var logs = new List<string>();
        // Not-ready path: the exited child needs no termination, so the original exception must
        // come back unchanged and reach the supplied logger.
        var owned = new GuardProcess(handle, logs.Add);
        var original = new TimeoutException("起動確認の元の原因");
        Exception? caught = null;
        try { try { throw original; }
        catch (Exception exception) { owned.AbortAfterFailure(exception, false); throw; } }
        catch (Exception exception) { caught = exception; }
        if (!ReferenceEquals(caught, original))
            throw new Exception("起動失敗の元の原因が上書きされました: " + caught?.Message);
        if (!logs.Any(x => x.Contains(original.Message, StringComparison.Ordinal)))
            throw new Exception("起動失敗が正規ログへ渡りません。");

        Native.Check(Native.DuplicateHandle(Native.GetCurrentProcess(), child.Handle, Native.GetCurrentProcess(), out var secondHandle, 0, false, 2));
        var second = new GuardProcess(secondHandle, logs.Add);
        try
        {
            // Ready path: Complete runs on the exited child. The check expects the nonzero-exit
            // error, whose message carries the exit code, as the second inner exception and looks
            // for "2" in it.
            second.AbortAfterFailure(original, true);
            throw new Exception("後始末の失敗を成功扱いにしました。");
        }
        catch (AggregateException error)
        {
            if (error.InnerExceptions.Count != 2 || !ReferenceEquals(error.InnerExceptions[0], original) ||
                !error.InnerExceptions[1].Message.Contains("2", StringComparison.Ordinal))
                throw new Exception("元の失敗と後始末の失敗を両方保持していません。");
        }
        Console.WriteLine("入力解放役の起動失敗で元の例外と終了確認を保持できました。");
    }
}
