/*
 * Runs the transport component as a child process with its standard streams redirected. Messages
 * go to standard input as JSON lines, each standard output line is parsed as JSON for the caller,
 * and standard error lines are passed on as diagnostics. Writes share one semaphore with disposal,
 * and two cancellation sources let disposal stop senders and readers separately. DisposeAsync
 * sends a stop message, gives the child time to exit, kills it if needed, and releases resources
 * only once the exit is confirmed.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace LorbeNo;

/// <summary>通信部品を、自分の子プロセスとして管理します。</summary>
public sealed class TransportProcess : IAsyncDisposable
{
    private readonly Process process;
    private readonly StreamWriter input;
    private readonly SemaphoreSlim writing = new(1, 1);
    private readonly CancellationTokenSource sending = new(), receiving = new();
    /// <summary>
    /// Set when a send is cancelled during its write; disposal then skips the stop message, since
    /// the input may hold an unfinished line.
    /// </summary>
    private bool interruptedWrite;
    private Task? disposing, reading;
    /// <summary>
    /// Set through AcceptSessionExit, after which disposal treats the child's nonzero-exit fault as
    /// expected.
    /// </summary>
    private bool acceptedExit;

    internal int ProcessId => process.Id;
    /// <summary>
    /// True when reading was never started or its task has completed.
    /// </summary>
    internal bool ReadFinished => reading?.IsCompleted != false;
    /// <summary>
    /// Becomes true only after disposal has seen the child exit and released the process and token
    /// sources.
    /// </summary>
    internal bool CleanupCompleted { get; private set; }
    internal int? ExitCode { get; private set; }
    internal void AcceptSessionExit() => acceptedExit = true;

    public TransportProcess() : this(DefaultStart())
    {
    }
    internal TransportProcess(ProcessStartInfo start)
    {
        // A null result from Process.Start becomes a RemoteFault, so input and process are always
        // set once construction succeeds.
        process = Process.Start(start) ??
            throw new RemoteFault("TRANSPORT_START_FAILED", "通信部品を起動できませんでした。");
        input = process.StandardInput;
    }

    private static ProcessStartInfo DefaultStart()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "LorbeNo.Transport.exe");
        if (!File.Exists(path)) throw new RemoteFault("TRANSPORT_NOT_INSTALLED", "通信部品が見つかりません。インストーラーで修復してください。");
        // The child is started with the single argument host, without a window, and with all three
        // streams redirected; standard input uses UTF-8 without a BOM.
        return new(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            ArgumentList = { "host" }
        };
    }

    public async Task SendAsync(object message)
    {
        var token = sending.Token;
        // Both the wait and the write use the sending token, so disposal makes waiting and
        // in-flight sends fail.
        await writing.WaitAsync(token).ConfigureAwait(false);
        try { await WriteAsync(message, token).ConfigureAwait(false); }
        catch (Exception) when (token.IsCancellationRequested) { interruptedWrite = true; throw; }
        finally { writing.Release(); }
    }
    private async Task WriteAsync(object message, CancellationToken token)
    {
        // Each message is one serialized line followed by a flush, so the child receives it at
        // once and not when the buffer fills.
        await input.WriteLineAsync(JsonSerializer.Serialize(message).AsMemory(), token).ConfigureAwait(false);
        await input.FlushAsync(token).ConfigureAwait(false);
    }

    public Task ReadAsync(Action<JsonElement> received, Action<string> diagnostic, CancellationToken cancellation)
    {
        // The task is stored so that disposal can await it and report its failure.
        return reading = ReadCoreAsync(received, diagnostic, cancellation);
    }
    private async Task ReadCoreAsync(Action<JsonElement> received, Action<string> diagnostic,
        CancellationToken cancellation)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(receiving.Token, cancellation);
        var token = linked.Token;
        // Standard error is read at the same time as standard output, because a child whose unread
        // error pipe fills up can block while writing to it.
        var errors = Task.Run(async () =>
        {
            for (;;)
            {
                var line = await process.StandardError.ReadLineAsync(token).ConfigureAwait(false);
                if (line is null) break;
                diagnostic(line);
            }
        }, token);
        Exception? failure = null;
        try
        {
            for (;;)
            {
                var line = await process.StandardOutput.ReadLineAsync(token).ConfigureAwait(false);
                if (line is null) break;
                using var document = JsonDocument.Parse(line);
                received(document.RootElement.Clone());
            }
            // Once standard output ends, the loop waits for the exit and records the code; a
            // nonzero code becomes TRANSPORT_EXITED.
            await process.WaitForExitAsync(token).ConfigureAwait(false);
            ExitCode = process.ExitCode;
            if (process.ExitCode != 0)
                throw new RemoteFault("TRANSPORT_EXITED", $"通信部品が終了しました（{process.ExitCode}）。");
        }
        catch (Exception exception) { failure = exception; }
        finally
        {
            // Cancelling the linked source ends the stderr loop; an error from it is added to the
            // main failure, so a parse error plus a stderr read error surfaces as an
            // AggregateException of two.
            linked.Cancel();
            try { await errors.ConfigureAwait(false); }
            catch (OperationCanceledException) when (linked.IsCancellationRequested) { }
            catch (Exception exception)
            { failure = failure is null ? exception : new AggregateException(failure, exception); }
        }
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Repeated calls share one shutdown task.
    /// </summary>
    public ValueTask DisposeAsync() => new(disposing ??= DisposeCoreAsync());
    private async Task DisposeCoreAsync()
    {
        var failures = new List<Exception>();
        // Cancelling sending first makes waiting or in-flight senders give up, so disposal can
        // take the writer slot; cancelling receiving stops the read loop.
        sending.Cancel();
        receiving.Cancel();
        // One five-second budget covers taking the writer, sending the stop message and waiting
        // for a normal exit.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            var ownsWriter = false;
            var childExited = false;
            try
            {
                try
                {
                    await writing.WaitAsync(limit.Token).ConfigureAwait(false);
                    ownsWriter = true;
                }
                catch (OperationCanceledException)
                { failures.Add(new TimeoutException("通信部品への先行書込みが終了しませんでした。")); }

                if (interruptedWrite)
                    failures.Add(new OperationCanceledException("通信終了のため、途中だった書込みを中止しました。"));
                // A graceful stop is tried only when the writer is held, nothing has failed yet
                // and the child is still running; after an interrupted write, failures already has
                // one entry, so the child is killed instead.
                if (ownsWriter && failures.Count == 0 && !process.HasExited)
                {
                    try
                    {
                        await WriteAsync(new { type = "stop" }, limit.Token).ConfigureAwait(false);
                        await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    { failures.Add(new TimeoutException("通信部品の停止要求と通常終了が5秒で完了しませんでした。")); }
                    catch (Exception exception) { failures.Add(exception); }
                }
                if (!process.HasExited)
                {
                    // The whole process tree is killed, and the wait for it gets its own
                    // two-second budget.
                    try { process.Kill(true); }
                    catch (Exception exception) { failures.Add(exception); }
                    using var killed = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    try { await process.WaitForExitAsync(killed.Token).ConfigureAwait(false); }
                    catch (Exception exception) { failures.Add(exception); }
                }
                // All resource release below depends on this: if the child is still running, the
                // process and token sources are kept and CleanupCompleted stays false.
                childExited = process.HasExited;
                if (!childExited) failures.Add(new RemoteFault("TRANSPORT_NOT_STOPPED",
                    $"通信部品の終了を確認できませんでした（PID {process.Id}）。"));
                // If the writer slot timed out earlier but the child has exited, the slot is taken
                // now without a time limit, so input is closed only while no send holds it.
                if (!ownsWriter && childExited)
                {
                    await writing.WaitAsync().ConfigureAwait(false);
                    ownsWriter = true;
                }
                // Cancellation from receiving is expected, and TRANSPORT_EXITED is ignored only
                // after AcceptSessionExit; every other read failure is collected.
                if (reading is not null)
                {
                    try { await reading.ConfigureAwait(false); }
                    catch (OperationCanceledException) when (receiving.IsCancellationRequested) { }
                    // 任意の停止要求が成功して本プロセスが停止した場合は、その通常終了も期待動作。
                    catch (RemoteFault fault) when (acceptedExit && fault.Code == "TRANSPORT_EXITED") { }
                    catch (Exception exception) { failures.Add(exception); }
                }
                if (ownsWriter && childExited)
                {
                    try { input.Close(); }
                    catch (Exception exception) { failures.Add(exception); }
                }
            }
            finally
            {
                // The writer slot is released only if it was taken, and the process and token
                // sources are disposed only when the child's exit was confirmed.
                if (ownsWriter)
                {
                    if (childExited)
                    {
                        process.Dispose();
                        sending.Dispose();
                        receiving.Dispose();
                        CleanupCompleted = true;
                    }
                    writing.Release();
                }
            }
        }
        finally { limit.Dispose(); }
        // As in JsonConnection, one failure is rethrown with its original stack trace and several
        // are combined into an AggregateException.
        if (failures.Count == 1) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures.Count > 1) throw new AggregateException(
            "通信部品の終了中に複数のエラーが発生しました。", failures);
    }
}
