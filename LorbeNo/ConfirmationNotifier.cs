using System.Text.Json;
using System.Threading.Channels;

namespace LorbeNo;

/// <summary>
/// Posts each confirmation change to the keyhole server, one at a time and in order, so a phone
/// never sees an end before its start. A retried fault holds the queue on the same change; a
/// stopping fault ends notifications for this run while connections are still accepted.
/// </summary>
internal sealed class ConfirmationNotifier : IDisposable
{
    private readonly LoginPlatform platform;
    private readonly NotificationOptions options;
    private readonly Action<NotificationFault?> reported;
    private readonly Channel<ConfirmationChange> queue = Channel.CreateUnbounded<ConfirmationChange>();
    private readonly CancellationTokenSource life = new();
    private readonly Task running;

    /// <param name="reported">Called with each new fault, and with null when sending works again.</param>
    internal ConfirmationNotifier(LoginPlatform platform, NotificationOptions options, Action<NotificationFault?> reported)
    {
        this.platform = platform;
        this.options = options;
        this.reported = reported;
        running = Task.Run(RunAsync);
    }

    /// <summary>Once notifications stopped, changes are dropped.</summary>
    internal void Post(ConfirmationChange change) => queue.Writer.TryWrite(change);

    private async Task RunAsync()
    {
        NotificationFault? last = null;
        var delay = options.RetryInitial;
        try
        {
            await foreach (var change in queue.Reader.ReadAllAsync(life.Token))
                for (;;)
                {
                    NotificationFault? fault;
                    try { fault = await SendAsync(change); }
                    catch (Exception) when (!life.IsCancellationRequested) { fault = NotificationFault.Internal; }
                    // A fault that repeats on every retry is shown once.
                    if (fault?.Code != last?.Code) reported(fault);
                    last = fault;
                    if (fault is null) { delay = options.RetryInitial; break; }
                    if (fault.Stopped) { queue.Writer.TryComplete(); return; }
                    await Task.Delay(delay, life.Token);
                    delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, options.RetryMax.Ticks));
                }
        }
        catch (OperationCanceledException) when (life.IsCancellationRequested) { }
    }

    private async Task<NotificationFault?> SendAsync(ConfirmationChange change)
    {
        Uri url;
        try { url = new Uri(platform.NotificationBase, Uri.EscapeDataString(change.EventId)); }
        catch (UriFormatException) { return NotificationFault.InvalidServer; }
        if (url.Scheme is not ("http" or "https")) return NotificationFault.InvalidServer;
        var body = JsonSerializer.SerializeToUtf8Bytes(new { active = change.Active });
        string? header;
        // Signed anew on every attempt: each carries a fresh nonce and the server's time as last known.
        try { header = platform.Header(HttpMethod.Post, url, body); }
        catch (Exception) { header = null; }
        if (header is null) return NotificationFault.SecretUnavailable;
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new("application/json");
        request.Headers.TryAddWithoutValidation("Login-Billing-Key", header);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
        timeout.CancelAfter(options.Timeout);
        try
        {
            using var response = await platform.SendAsync(request, timeout.Token);
            return FaultOf((int)response.StatusCode);
        }
        catch (OperationCanceledException) when (!life.IsCancellationRequested) { return NotificationFault.Timeout; }
        catch (HttpRequestException) { return NotificationFault.Network; }
    }

    /// <summary>Only a busy server is asked again; any other refusal would be refused again.</summary>
    internal static NotificationFault? FaultOf(int status) => status switch
    {
        >= 200 and < 300 => null,
        >= 300 and < 400 => NotificationFault.Redirect(status),
        401 or 403 => NotificationFault.Auth(status),
        429 or >= 500 => NotificationFault.Busy(status),
        _ => NotificationFault.Rejected(status)
    };

    public void Dispose()
    {
        life.Cancel();
        queue.Writer.TryComplete();
        running.Wait();
        life.Dispose();
    }
}
