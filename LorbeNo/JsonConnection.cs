/*
 * Keeps a newline-delimited JSON conversation over one stream, with UTF-8 JSON lines going out and
 * each incoming line parsed and passed to a callback. Writes are serialized by a one-slot
 * semaphore so that concurrent sends never interleave their bytes. ReadAsync stores its loop task
 * so that DisposeAsync can wait for it. Disposal cancels the shared lifetime token to stop both
 * directions, then waits for any in-flight write before it closes the stream.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace LorbeNo;
/// <summary>Windowsサービスとのローカルメッセージを1回の読取・1回の書込みへ固定します。</summary>
public sealed class JsonConnection : IAsyncDisposable
{
    private Stream stream;
    private readonly StreamReader reader;
    private readonly SemaphoreSlim writing = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    private Task? reading, disposing;

    public JsonConnection(Stream stream)
    {
        this.stream = stream;
        // The reader does not detect byte order marks, uses a 4096-character buffer and leaves the
        // stream open, so the stream is closed only by its own disposal in DisposeCoreAsync.
        reader = new(this.stream, Encoding.UTF8, false, 4096, true);
    }

    public async Task SendAsync(object message, CancellationToken cancellation = default)
    {
        var line = Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(message) + "\n");
        // A linked source is built only when the caller's token can actually cancel; otherwise the
        // lifetime token alone governs the wait and the write, and the null source is simply
        // skipped by using.
        using var linked = cancellation.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellation)
            : null;
        var wait = linked?.Token ?? lifetime.Token;
        // Holding the semaphore for the whole write keeps each line contiguous on the stream, and
        // it lets disposal wait for an in-flight write by taking the same slot.
        await writing.WaitAsync(wait).ConfigureAwait(false);
        try { await stream.WriteAsync(line, wait).ConfigureAwait(false); }
        finally { writing.Release(); }
    }
    /// <summary>
    /// The task is kept in reading so that DisposeCoreAsync can await it and collect its failures.
    /// </summary>
    public Task ReadAsync(Action<JsonElement> received, CancellationToken token) =>
        reading = ReadCoreAsync(received, token);
    private async Task ReadCoreAsync(Action<JsonElement> received, CancellationToken token)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, token);
        for (;;)
        {
            var line = await reader.ReadLineAsync(linked.Token).ConfigureAwait(false);
            if (line is null) break;
            // The limit is checked on the UTF-8 size of a line that has already been read in full,
            // so a line of 1,048,577 bytes is rejected with an exception that ends the loop.
            if (Encoding.UTF8.GetByteCount(line) > 1_048_576)
                throw new InvalidDataException("通信部品から大きすぎる応答を受信しました。");
            using var document = JsonDocument.Parse(line);
            // The root is cloned because the JsonDocument that owns its memory is disposed at the
            // end of this iteration.
            received(document.RootElement.Clone());
        }
    }

    /// <summary>
    /// The first call starts the shutdown and every later call returns the same task, so shutdown
    /// runs once.
    /// </summary>
    public ValueTask DisposeAsync() => new(disposing ??= DisposeCoreAsync());
    private async Task DisposeCoreAsync()
    {
        lifetime.Cancel();
        // This waits without a token because the lifetime token is already cancelled; it returns
        // once any writer has released the slot.
        await writing.WaitAsync().ConfigureAwait(false);
        var failures = new List<Exception>();
        try
        {
            if (reading is not null)
            {
                // Cancellation caused by the lifetime token is expected here; any other exception
                // from the read loop is reported.
                try { await reading.ConfigureAwait(false); }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                catch (Exception exception) { failures.Add(exception); }
            }
            try { await stream.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { failures.Add(exception); }
            try { reader.Dispose(); }
            catch (Exception exception) { failures.Add(exception); }
        }
        finally
        {
            writing.Release();
            lifetime.Dispose();
        }
        // A single failure is rethrown with its original stack trace, while two or more are
        // wrapped together in one AggregateException.
        if (failures.Count == 1) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures.Count > 0) throw new AggregateException(
            "ローカル通信の終了中に複数のエラーが発生しました。", failures);
    }
}
