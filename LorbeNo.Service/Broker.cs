using System.Collections.Concurrent;
using System.IO.Pipes;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
namespace LorbeNo.Service;

/// <summary>
/// Accepts clients on the public pipe and runs one privileged session per connection, with at most
/// one active session per Windows session.
/// </summary>
internal sealed class Broker
{
    internal const string PipeName = "LorbeNo.Service.v1";
    private readonly string executable;
    /// <summary>
    /// Used as a set of session IDs that currently own a worker; the byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<uint, byte> sessions = new();
    public Broker(string executable) => this.executable = executable;
    internal async Task RunAsync(CancellationToken token, Action? ready = null)
    {
        // Linked so that leaving RunAsync for any reason also cancels every ServeAsync started
        // here.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        token = lifetime.Token;
        var tasks = new List<Task>();
        // Created with the first-instance flag, so startup fails if another pipe with this name
        // already exists.
        var listener = CreatePipe(PipeName, PublicAcl(), true);
        try
        {
            ready?.Invoke();
            while (!token.IsCancellationRequested)
            {
                using var refreshStop = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The DACL of the waiting instance keeps being rewritten while no client is
                // connected, so a session that logs on later can still reach it.
                var refresh = RefreshAclAsync(listener, refreshStop.Token);
                try
                {
                    var connection = listener.WaitForConnectionAsync(token);
                    // The refresh task ends only on failure or cancellation. If it finishes first,
                    // the listener cannot be kept, so it is disposed to release the pending wait
                    // before the refresh result is awaited.
                    if (await Task.WhenAny(connection, refresh) == refresh)
                    {
                        listener.Dispose();
                        try { await connection; } catch (ObjectDisposedException) { }
                        // A refresh failure is rethrown here and ends the accept loop.
                        await refresh;
                    }
                    await connection;
                }
                finally
                {
                    // Stop and drain the refresh before the handle is served, so the DACL is never
                    // rewritten on a connected instance.
                    refreshStop.Cancel();
                    await refresh;
                }
                var client = listener;
                // The next instance is created before the connected one is served, so another
                // client can connect in the meantime. Only the first instance uses the
                // first-instance flag.
                listener = CreatePipe(PipeName, PublicAcl(), false);
                // Drop finished sessions so the list holds only running ones.
                tasks.RemoveAll(t => t.IsCompleted);
                tasks.Add(ServeAsync(client, token));
            }
        }
        finally
        {
            // Cancel the sessions before waiting for them, so shutdown is not held up by live
            // bridges.
            lifetime.Cancel();
            listener.Dispose();
            Program.ReportStopProgress();
            await Task.WhenAll(tasks);
        }
    }
    /// <summary>
    /// Built fresh on every call from the current interactive sessions. With no interactive
    /// session, only SYSTEM gets access, and Distinct keeps one entry per SID.
    /// </summary>
    private static string PublicAcl()
    {
        // SYはDACL修復用に常に残す。対話セッションだけへ Connect/Read/Write を与える。
        return "D:P(A;;GA;;;SY)" + string.Concat(Native.InteractiveSessions().Values.Distinct()
            .Select(sid => "(A;;0x0012019b;;;" + sid + ")"));
    }
    private static NamedPipeServerStream CreatePipe(string name, string acl, bool first)
    {
        // The descriptor is freed whether or not pipe creation succeeds.
        var descriptor = Native.Descriptor(acl);
        try
        {
            var attributes = new Native.SecurityAttributes
            { Length = Marshal.SizeOf<Native.SecurityAttributes>(), Descriptor = descriptor };
            // 双方向・重複I/O・WRITE_DAC、初回はFIRST_PIPE_INSTANCE。バイトモードでリモート接続を拒否する。
            var handle = Native.CreateNamedPipeW(@"\\.\pipe\" + name,
                0x40040003u | (first ? 0x80000u : 0u),
                0x8u,
                255, 65536, 65536, 0, ref attributes);
            if (handle.IsInvalid) { handle.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
            // isAsync is true to match the overlapped flag the handle was created with. The stream
            // starts unconnected.
            return new NamedPipeServerStream(PipeDirection.InOut, true, false, handle);
        }
        finally { Native.LocalFree(descriptor); }
    }
    /// <summary>一般GUIはUIPIと上限で再接続まで拒否できるため、同じハンドルのDACLを直近の対話セッションで更新し続ける。</summary>
    private static async Task RefreshAclAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        try
        {
            while (true)
            {
                // The first rewrite happens only after the first 2 s delay.
                await Task.Delay(TimeSpan.FromSeconds(2), token);
                var descriptor = Native.Descriptor(PublicAcl());
                try
                {
                    Native.Check(Native.SetKernelObjectSecurity(pipe.SafePipeHandle, 4, descriptor));
                }
                finally { Native.LocalFree(descriptor); }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    /// <summary>
    /// Returns the caller's session only if its image path equals the installed executable and its
    /// token belongs to that session's interactive logon.
    /// </summary>
    private uint ValidateClient(NamedPipeServerStream pipe)
    {
        Native.Check(Native.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid));
        Native.Check(Native.GetNamedPipeClientSessionId(pipe.SafePipeHandle, out var session));
        using var process = Native.OpenProcess(0x1000, false, pid);
        if (process.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        // length is in/out. It starts at the buffer capacity and holds the written count
        // afterwards.
        var path = new StringBuilder(32768);
        var length = (uint)path.Capacity;
        Native.Check(Native.QueryFullProcessImageNameW(process, 0, path, ref length));
        // 攻撃者が起動正規名に偽装しても、確定済みの絶対パスが本体と一致しなければ拒否する。
        if (!path.ToString().Equals(executable, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("接続元がインストール済みのホストではありません。");

        Native.Check(Native.OpenProcessToken(process.DangerousGetHandle(), 8, out var token));
        using (token)
        {
            // Session 0 is refused outright. The token's session must match the one the pipe
            // reports, and its logon SID must equal the one recorded for that interactive session.
            if (session == 0 || Native.TokenSession(token) != session ||
                !Native.InteractiveSessions().TryGetValue(session, out var logon) ||
                Native.LogonSid(token) != logon)
                throw new InvalidDataException("接続元の対話ログオンを検証できません。");
        }
        return session;
    }

    private async Task ServeAsync(NamedPipeServerStream client, CancellationToken serviceStop)
    {
        var session = 0u;
        // Stays false unless this call added the session, so the finally never removes another
        // connection's reservation.
        var reserved = false;
        using (client)
        {
            try
            {
                session = ValidateClient(client);
                reserved = sessions.TryAdd(session, 0);
                if (!reserved) throw new InvalidDataException("このWindowsセッションは既に利用中です。");
                // 32 random bytes give 64 hex characters, so the worker and guard pipe names
                // cannot be predicted.
                var workerToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                var guardToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                var pipe = "LorbeNo.Worker." + workerToken;
                var guardPipe = "LorbeNo.Guard." + guardToken;
                // The guard is started and its pipe confirmed before the worker, because the
                // worker receives the guard pipe name.
                var guard = GuardProcess.Start(executable, guardPipe, session, serviceStop);
                var workerReady = false;
                try
                {
                    // Only SYSTEM may open the worker pipe, and creation fails if the name already
                    // exists.
                    using var workerPipe = CreatePipe(pipe, "D:P(A;;GA;;;SY)", true);
                    using var worker = WorkerProcess.Start(executable, pipe, guardPipe, session);
                    try
                    {
                        using (var startup = CancellationTokenSource.CreateLinkedTokenSource(serviceStop))
                        {
                            // One 15 s budget covers both the worker's connect and its ready line.
                            startup.CancelAfter(TimeSpan.FromSeconds(15));
                            await workerPipe.WaitForConnectionAsync(startup.Token);
                            Native.Check(Native.GetNamedPipeClientProcessId(workerPipe.SafePipeHandle, out var pid));
                            // Compared with the process started above, so a different process
                            // cannot stand in for the worker.
                            if (pid != worker.Id) throw new InvalidDataException("workerの接続元PIDが一致しません。");
                            var workerLines = new JsonLines(workerPipe);
                            var readyLine = await workerLines.ReadAsync(startup.Token) ??
                                throw new EndOfStreamException("workerが起動中に終了しました。");
                            if (Protocol.Validate(readyLine, true) != "worker_ready")
                                throw new InvalidDataException("workerの起動通知がありません。");
                            using (var ready = JsonDocument.Parse(readyLine))
                            {
                                // The PID inside the message must agree with the pipe-level check
                                // above.
                                if (ready.RootElement.GetProperty("processId").GetUInt32() != worker.Id)
                                    throw new InvalidDataException("workerの通知PIDが一致しません。");
                            }
                            // Set before forwarding. From here on, a failure lets the guard finish
                            // normally instead of being terminated.
                            workerReady = true;
                            await JsonLines.WriteAsync(client, readyLine, startup.Token);

                            using var bridgeStop = CancellationTokenSource.CreateLinkedTokenSource(serviceStop);
                            // Each direction is validated for its own side. The first to end,
                            // through end of stream, fault/shutdown or an error, ends both.
                            var upstream = CopyAsync(new JsonLines(client), workerPipe, false, bridgeStop.Token);
                            var downstream = CopyAsync(workerLines, client, true, bridgeStop.Token);
                            // The double await rethrows the exception of the first direction to
                            // finish, if any.
                            try { await await Task.WhenAny(upstream, downstream); }
                            finally
                            {
                                bridgeStop.Cancel();
                                // Cancellation caused by bridgeStop is expected here; other
                                // failures propagate.
                                try { await Task.WhenAll(upstream, downstream); }
                                catch (OperationCanceledException) when (bridgeStop.IsCancellationRequested) { }
                            }
                        }
                    }
                    finally
                    {
                        // Shutdown is attempted only on a connected pipe and for at most 1 s.
                        // Failures are logged, not thrown, so cleanup continues.
                        if (workerPipe.IsConnected)
                        {
                            using var notice = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                            try
                            {
                                await JsonLines.WriteAsync(workerPipe,
                                    Encoding.UTF8.GetBytes("{\"type\":\"shutdown\"}"), notice.Token);
                            }
                            catch (Exception exception) when (exception is
                                IOException or OperationCanceledException or ObjectDisposedException)
                            {
                                Native.LogError("workerへの終了通知を送れませんでした: " + exception.Message);
                            }
                        }
                        // Waits up to 2 s and continues whether or not the worker has exited.
                        worker.WaitForExit(2000);
                        Program.ReportStopProgress();
                    }
                }
                catch (Exception failure)
                {
                    // When the service is stopping, the abort is not logged. The original
                    // exception is rethrown unless guard cleanup also fails, in which case an
                    // AggregateException holding both escapes instead.
                    guard.AbortAfterFailure(failure, workerReady,
                        failure is OperationCanceledException && serviceStop.IsCancellationRequested);
                    throw;
                }
                // Reached only after a clean bridge. Throws if the guard does not exit within 5 s
                // or exits with a nonzero code.
                guard.Complete();
            }
            catch (OperationCanceledException) when (serviceStop.IsCancellationRequested) { }
            catch (Exception exception)
            {
                // Any other failure, including a rejected caller, is logged and reported to the
                // client as a fault message within 1 s.
                Native.LogError("権限セッションを終了しました: " + exception);
                using var fault = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                try
                {
                    await JsonLines.WriteAsync(client, JsonSerializer.SerializeToUtf8Bytes(
                        new { type = "fault", code = "SERVICE_SESSION_FAILED", message = exception.Message }),
                        fault.Token);
                }
                catch (Exception notificationFailure) when (notificationFailure is
                    IOException or OperationCanceledException or ObjectDisposedException)
                {
                    Native.LogError("GUIへのエラー通知を送れませんでした: " + notificationFailure.Message);
                }
            }
            finally { if (reserved) sessions.TryRemove(session, out _); }
        }
    }
    private static async Task CopyAsync(JsonLines source, Stream destination, bool fromWorker, CancellationToken token)
    {
        // A null read means end of stream and ends this direction normally.
        while (await source.ReadAsync(token) is { } bytes)
        {
            // An invalid line throws and ends the bridge before anything is forwarded.
            var type = Protocol.Validate(bytes, fromWorker);
            if (fromWorker && type == "worker_ready")
                throw new InvalidDataException("workerの起動通知が重複しました。");
            await JsonLines.WriteAsync(destination, bytes, token);
            // Forwarded first, so the peer still receives the fault or shutdown before this
            // direction stops.
            if (type is "fault" or "shutdown") return;
        }
    }
    /// <summary>
    /// Round-trips one message each way through a pipe that uses the service's creation flags and
    /// DACL replacement, all within 5 s.
    /// </summary>
    internal static async Task SelfTestPipeAsync()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var name = "LorbeNo.Test." + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using var server = CreatePipe(name, "D:P(A;;GA;;;SY)(A;;0x0012019b;;;" + identity.User!.Value + ")", true);
        var replacement = Native.Descriptor("D:P(A;;GA;;;SY)(A;;0x0012019b;;;" + identity.User!.Value + ")");
        try { Native.Check(Native.SetKernelObjectSecurity(server.SafePipeHandle, 4, replacement)); }
        finally { Native.LocalFree(replacement); }
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var accept = server.WaitForConnectionAsync(deadline.Token);
        // 読み書き接続、OPEN_EXISTING、重複I/Oと識別レベルのSQOSで開く。
        var handle = Native.CreateFileW(@"\\.\pipe\" + name,
            0x0012019Bu, 0, 0, 3, 0x40110000u, 0);
        if (handle.IsInvalid) { handle.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
        using var client = new NamedPipeClientStream(PipeDirection.InOut, true, true, handle);
        await accept;
        Native.Check(Native.GetNamedPipeClientProcessId(server.SafePipeHandle, out var pid));
        // Both ends live in this process, so the reported client PID must be our own.
        if (pid != Environment.ProcessId)
            throw new InvalidOperationException("パイプ接続PIDを取得できません。");
        await JsonLines.WriteAsync(client, Encoding.UTF8.GetBytes("{\"type\":\"stop\",\"stopId\":1}"), deadline.Token);
        var forwarded = await new JsonLines(server).ReadAsync(deadline.Token);
        if (forwarded is null || Protocol.Validate(forwarded, false) != "stop")
            throw new InvalidOperationException("パイプの命令転送に失敗しました。");
        await JsonLines.WriteAsync(server, Encoding.UTF8.GetBytes(
            "{\"type\":\"worker_ready\",\"processId\":1,\"sessionId\":1,\"isSystem\":true,\"uiAccess\":true,\"desktopThreadId\":2}"), deadline.Token);
        var received = await new JsonLines(client).ReadAsync(deadline.Token);
        if (received is null || Protocol.Validate(received, true) != "worker_ready")
            throw new InvalidOperationException("パイプのイベント転送に失敗しました。");
    }
}
