/*
 * Runs one scripted session against the service channel and writes a JSON report. It waits for
 * worker_ready, sends a start request with fixed ports, quality and encoder, waits for the windows
 * message, requests shutdown, and waits for the read loop to end, all within one 20-second
 * timeout. A fault message fails both pending waits, so the probe ends with that fault rather than
 * timing out.
 */
using System.Security.Principal;

namespace LorbeNo;

internal static class NativeDiagnostics
{
    internal static async Task ProbeServiceAsync(string report)
    {
        await using var connection = ServiceChannel.Connect();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Asynchronous continuations keep awaiting code from running inline inside the read
        // callback.
        var ready = new TaskCompletionSource<System.Text.Json.JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var windows = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var read = connection.ReadAsync(message =>
        {
            var type = JsonFields.RequiredString(message, "type");
            if (type is "worker_ready")
            {
                // Cloned so the element stays usable after the callback's message is gone.
                ready.TrySetResult(message.Clone());
                return;
            }
            if (type is "send" && JsonFields.RequiredString(message.GetProperty("message"), "type") is "windows")
            {
                // Only the array length is kept as the window count.
                windows.TrySetResult(message.GetProperty("message").GetProperty("windows").GetArrayLength());
            }
            else if (type == "fault")
            {
                var fault = new RemoteFault(JsonFields.RequiredString(message, "code"), JsonFields.RequiredString(message, "message"));
                ready.TrySetException(fault);
                windows.TrySetException(fault);
            }
        }, timeout.Token);
        var identity = await ready.Task.WaitAsync(timeout.Token);
        await connection.SendAsync(new
        {
            type = "start",
            videoPort = 5004,
            audioPort = 5006,
            quality = "smooth",
            encoder = "auto",
        });
        var count = await windows.Task.WaitAsync(timeout.Token);
        await connection.SendAsync(new { type = "shutdown" });
        // Completes when the service ends the connection after shutdown, or throws on timeout.
        await read.WaitAsync(timeout.Token);
        File.WriteAllText(report, System.Text.Json.JsonSerializer.Serialize(new
        {
            processId = JsonFields.RequiredInt(identity, "processId"),
            identity,
            count,
            active = false,
            videoCaptured = false,
            workerExited = true,
        }));
    }
}
