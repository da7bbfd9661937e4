/*
 * Receives a browser sign-in callback on a one-shot HTTP listener bound to the IPv4 loopback
 * address. The constructor binds an OS-assigned port, draws a random path and exposes both as
 * Address. AwaitAsync then accepts one connection at a time and hands each to ReadRequest. Every
 * request except a well-formed GET or form POST to that exact path gets a 404 or 400, and the wait
 * goes on. The first matching request, with a matching state when one is given, gets a short HTML
 * page via Respond, and its parsed parameters are returned. The listener is stopped when
 * AwaitAsync ends.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Jallevan.LoginBilling.Desktop;

internal sealed class LoopbackReturn : IDisposable
{
    private readonly string path;
    private readonly byte[] pathBytes;
    /// <summary>
    /// Port 0 lets the OS choose a free port; the real port is read back from LocalEndpoint once
    /// the listener has started.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Upper bound in bytes on a POSTed form body; a larger declared Content-Length is answered 400
    /// without reading the body.
    /// </summary>
    private const int MaxForm = 16_384;

    public string Address { get; }

    public LoopbackReturn()
    {
        // Exclusive use on Windows stops another socket from also binding this address and port.
        if (OperatingSystem.IsWindows())
            listener.ExclusiveAddressUse = true;
        // A backlog of one matches the one-at-a-time accept loop in AwaitAsync.
        listener.Start(1);
        // 16 random bytes encode to 22 base64 characters once padding is stripped; swapping + and
        // / for - and _ makes the segment URL-safe.
        path = "/" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        pathBytes = Encoding.ASCII.GetBytes(path);
        Address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + path;
    }

    /// <summary>
    /// Returns the callback's parameters, or null when the timeout elapses first; cancellation of
    /// ct itself propagates. With a non-null state, requests whose state parameter differs get 404
    /// and are ignored.
    /// </summary>
    public async Task<Dictionary<string, string>?> AwaitAsync(
        TimeSpan timeout, CancellationToken ct, string? state = null)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout covers the whole wait across all connections, not each one.
        deadline.CancelAfter(timeout);
        try
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync(deadline.Token).ConfigureAwait(false);
                var stream = client.GetStream();
                stream.ReadTimeout = 5_000;
                Request? request;
                try
                {
                    request = await ReadRequest(stream, path, deadline.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when ((ex is OperationCanceledException or IOException) && !deadline.IsCancellationRequested)
                {
                    // A connection abandoned mid-request is not the callback;
                    // keep listening until the owning budget expires.
                    continue;
                }
                // A null request (wrong method, malformed request line or wrong path) gets 404; a
                // POST with unacceptable headers carries status 400.
                if (request is null || request.Status != 0)
                {
                    await Respond(stream, request?.Status ?? 404,
                        request?.Status == 400 ? "Bad request." : "Not found.").ConfigureAwait(false);
                    continue;
                }
                var query = Parse(request.Query);
                if (state is not null && query.GetValueOrDefault("state") != state)
                {
                    await Respond(stream, 404, "Not found.").ConfigureAwait(false);
                    continue;
                }
                // Only a result parameter selects the success page; any other matching request
                // still ends the wait and returns its parameters.
                var text = query.ContainsKey("result")
                    ? "You are signed in. You can close this window and return to the app."
                    : "The sign-in ended. Return to the app.";
                // Provider error text appears only for POST callbacks, HTML-encoded and cut to its
                // first 64 characters.
                if (request.Post && query.TryGetValue("error", out var providerError))
                    text += "</p><p>Apple: " + WebUtility.HtmlEncode(providerError.Length > 64 ? providerError[..64] : providerError);
                await Respond(stream, 200, text).ConfigureAwait(false);
                return query;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        finally
        {
            // Runs on success, timeout and cancellation alike, so each instance serves a single
            // wait.
            listener.Stop();
        }
    }

    public void Dispose()
    {
        listener.Stop();
    }

    // Only the exact ASCII token bytes select the callback path. Any other
    // request stays the indistinguishable 404.
    private sealed record Request(int Status, bool Post, string Query);

    /// <summary>
    /// Reads the header block one byte at a time, so nothing past the blank line is consumed before
    /// the body read. At most 8,192 bytes are scanned, and the whole read, body included, must
    /// finish within 5 seconds.
    /// </summary>
    private static async Task<Request?> ReadRequest(NetworkStream stream, string path, CancellationToken ct)
    {
        // Apple's native handler can POST before any HTML is returned.
        // Content-Length is mandatory; this path responds only to its own
        // random token and imposes strict bounds on the request and the form.
        var line = new List<byte>();
        var headers = new List<string>();
        var one = new byte[1];
        var lines = 0;
        var length = 0;
        using var bounds = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bounds.CancelAfter(5_000);
        for (var i = 0; i < 8_192; i++)
        {
            if (await stream.ReadAsync(one, bounds.Token).ConfigureAwait(false) == 0)
                break;
            // Dropping CR accepts both CRLF and bare LF line endings.
            if (one[0] == (byte)'\r')
                continue;
            if (one[0] != (byte)'\n')
            {
                line.Add(one[0]);
                length++;
                continue;
            }
            // An empty line after the request line ends the headers; an empty first line is kept
            // and then fails the three-part check.
            if (length == 0 && lines > 0)
                break;
            headers.Add(Encoding.ASCII.GetString(line.ToArray()));
            line.Clear();
            lines++;
            length = 0;
        }
        var parts = headers.Count > 0 ? headers[0].Split(' ') : [];
        if (parts.Length != 3 || !parts[2].StartsWith("HTTP/", StringComparison.Ordinal) ||
            parts[0] is not ("GET" or "POST"))
            return null;
        var targetParts = parts[1].Split('?', 2);
        // FixedTimeEquals returns false for differing lengths, and for equal lengths its timing
        // does not depend on where the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(targetParts[0]), Encoding.ASCII.GetBytes(path)))
            return null;
        // For GET the parameters come from the query string; for POST they come only from the
        // body, and any query on the target is ignored.
        if (parts[0] == "GET")
            return new Request(0, false, targetParts.Length > 1 ? targetParts[1] : "");
        string? contentType = null;
        string? contentLength = null;
        foreach (var header in headers.Skip(1))
        {
            var headerParts = header.Split(':', 2);
            if (headerParts.Length != 2)
                continue;
            if (headerParts[0].Trim().Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                contentType = headerParts[1].Trim();
            else if (headerParts[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                contentLength = headerParts[1].Trim();
        }
        // NumberStyles.None accepts digits only, so a sign, spaces or a missing header all fail:
        // "16384" passes, while "16385" and "-1" get 400. Content-Type parameters such as charset
        // are ignored.
        if (!int.TryParse(contentLength, NumberStyles.None, CultureInfo.InvariantCulture, out var bodyLength) ||
            bodyLength > MaxForm ||
            !"application/x-www-form-urlencoded".Equals(contentType?.Split(';')[0].Trim(), StringComparison.OrdinalIgnoreCase))
            return new Request(400, true, "");
        var body = new byte[bodyLength];
        // A body shorter than declared throws EndOfStreamException, an IOException, which
        // AwaitAsync treats as an abandoned connection.
        await stream.ReadExactlyAsync(body, bounds.Token).ConfigureAwait(false);
        return new Request(0, true, Encoding.UTF8.GetString(body));
    }

    /// <summary>
    /// Splits on &amp;, skips empty pairs, splits each pair at the first =, and turns + into a
    /// space before percent-decoding. A repeated key keeps its last value. Example:
    /// "state=a+b&amp;code=x%3D1&amp;flag" gives state "a b", code "x=1" and flag "".
    /// </summary>
    private static Dictionary<string, string> Parse(string query)
    {
        var output = new Dictionary<string, string>();
        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            output[Uri.UnescapeDataString(pair[0].Replace('+', ' '))] =
                pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
        }
        return output;
    }

    /// <summary>
    /// Text is inserted as HTML, which AwaitAsync relies on for its paragraph break. Write failures
    /// from a client that already closed are ignored.
    /// </summary>
    private static async Task Respond(NetworkStream stream, int status, string text)
    {
        var body = Encoding.UTF8.GetBytes(
            "<!doctype html><meta charset=\"utf-8\">" +
            "<link rel=\"icon\" href=\"data:,\"><title>Sign-in</title><p>" +
            text + "</p>");
        var headers = Encoding.ASCII.GetBytes(
            "HTTP/1.1 " + status +
            (status == 200 ? " OK" : status == 400 ? " Bad Request" : " Not Found") +
            "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length +
            "\r\nReferrer-Policy: no-referrer\r\nCache-Control: no-store" +
            "\r\nConnection: close\r\n\r\n");
        try
        {
            await stream.WriteAsync(headers).ConfigureAwait(false);
            await stream.WriteAsync(body).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }
        catch (IOException) {}
    }
}
