using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jallevan.LoginBilling.Desktop;

/// <summary>One route's entry and role, as the server answers them.</summary>
public sealed record KeyholeEntry(string Entry, string Role);

public sealed class KeyholeClient
{
    private readonly string appId;
    private readonly DeviceKeys keys;
    private readonly Wire wire;
    private readonly string baseUrl;
    private readonly string origin;
    private long offsetMs;

    public KeyholeClient(Uri origin, string appId, DeviceKeys keys, HttpMessageHandler? transport = null)
    {
        // The app id must be 1 to 128 characters with no line feed, or nothing is built.
        if (appId.Length is 0 or > 128 || appId.Contains('\n')) throw new LoginBillingException("bad_request");
        this.appId = appId;
        this.keys = keys;
        // With no trailing slash, route paths join with exactly one slash.
        baseUrl = origin.AbsoluteUri.TrimEnd('/');
        wire = new Wire(baseUrl, transport);
        this.origin = Keyholes.Origin(origin);
    }

    /// <summary>
    /// The authentication header for a request to this client's server, or null
    /// for any other URL or when there is no device key.
    /// </summary>
    public string? Header(string method, Uri url, ReadOnlySpan<byte> body)
    {
        return Header(method, url, body, expectedKey: null, account: null);
    }

    private string? Header(string method, Uri url, ReadOnlySpan<byte> body,
        string? expectedKey, string? account)
    {
        // Relative URLs and URLs that Wire.IsBase rejects get no header.
        if (!url.IsAbsoluteUri || !wire.IsBase(url)) return null;
        var path = url.PathAndQuery;
        // Server time as best known: local clock plus the offset, read atomically since another
        // call may reset it.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Interlocked.Read(in offsetMs);
        var nonce = Keyholes.NewNonce();
        // A span cannot be captured by the lambda, so the body is copied.
        var bodyCopy = body.ToArray();
        return keys.With((signer, pub) =>
        {
            if (expectedKey != null && expectedKey != pub) return null;
            return Keyholes.HeaderValue(pub, now, nonce,
                Keyholes.Sign(signer, Keyholes.RequestText(appId, pub, method, path, bodyCopy, origin, now, nonce)));
        }, account);
    }

    /// <summary>
    /// For example, server 1,000,500 ms against local 1,000,000 gives +500, added to every later
    /// timestamp.
    /// </summary>
    public void UseServerTime(long nowMs) =>
        Interlocked.Exchange(ref offsetMs, nowMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>The route this key opens on the account.</summary>
    public async Task<KeyholeEntry> MeAsync(CancellationToken ct = default)
    {
        return Entry(await Call("me", new JsonObject(), ct).ConfigureAwait(false));
    }

    public async Task<KeyholeEntry> SendAddAsync(Add add, CancellationToken ct = default)
    {
        return Entry(await Call("accept", new JsonObject { ["add"] = add.ToJson() }, ct).ConfigureAwait(false));
    }

    /// <summary>Signs out every route except the one the key opens.</summary>
    public async Task<int> SignOutOthersAsync(CancellationToken ct = default)
    {
        var answer = await Call("others", new JsonObject(), ct).ConfigureAwait(false);
        return (answer["removed"] ?? throw new LoginBillingException("bad_response")).GetValue<int>();
    }

    /// <summary>
    /// Signs this device out on the server and deletes the device key either way.
    /// Delivered when the server took the sign-out or had nothing to sign out.
    /// </summary>
    public async Task<SignOutResult> LeaveAsync(CancellationToken ct = default)
    {
        var result = SignOutResult.NotDelivered;
        try
        {
            // With no key, nothing is sent and the result stays NotDelivered.
            if (keys.Pub != null)
            {
                try
                {
                    await Call("leave", new JsonObject(), ct).ConfigureAwait(false);
                    result = SignOutResult.Delivered;
                }
                catch (LoginBillingException error)
                {
                    // Any other server code leaves NotDelivered; the key is still deleted below.
                    if (error.Code == "not_signed_in") result = SignOutResult.Delivered;
                }
            }
        }
        finally
        {
            // Whatever else is true, this machine signs in again from a clean key.
            keys.DeleteKey();
        }
        return result;
    }

    private static KeyholeEntry Entry(JsonNode answer)
    {
        var entry = answer["entry"]?.GetValue<string>();
        var role = answer["role"]?.GetValue<string>();
        if (entry == null || role == null) throw new LoginBillingException("bad_response");
        return new KeyholeEntry(entry, role);
    }

    /// <summary>
    /// Posts to a key route. When the server refuses the timestamp and sends its
    /// clock, the offset is reset and the request is signed again once, with a
    /// fresh nonce over the same bytes.
    /// </summary>
    private async Task<JsonNode> Call(string route, JsonObject body, CancellationToken ct)
    {
        var json = body.ToJsonString();
        var data = Encoding.UTF8.GetBytes(json);
        var url = new Uri(baseUrl + "/keys/" + route);
        for (var attempt = 0; ; attempt++)
        {
            // Built anew each attempt, so a retry carries a fresh nonce and the corrected offset.
            var header = Header("POST", url, data)
                ?? throw new LoginBillingException("no_key");
            // For example, sent at local 10,000 and told now 12,000: the offset becomes +2,000.
            var sentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var (status, text) = await wire.Send(url.AbsoluteUri, HttpMethod.Post, json,
                "application/json", ct, header).ConfigureAwait(false);
            if (status is >= 200 and < 300)
            {
                try
                {
                    // A body of JSON null is also bad_response.
                    return JsonNode.Parse(text) ?? throw new LoginBillingException("bad_response", status);
                }
                catch (JsonException)
                {
                    throw new LoginBillingException("bad_response", status);
                }
            }
            // An error body with no readable code counts as internal.
            var code = Wire.ErrorCode(text) ?? "internal";
            // Only the first attempt retries, so at most two requests go out.
            if (code == "time_off" && attempt == 0 && Now(text) is { } now)
            {
                // The offset is measured from when the request was sent.
                Interlocked.Exchange(ref offsetMs, now - sentAt);
                continue;
            }
            throw new LoginBillingException(code, status);
        }
    }

    private static long? Now(string? body)
    {
        // A body that does not parse or lacks now gives null, and no retry.
        try { return JsonNode.Parse(body!)?["now"]?.GetValue<long>(); }
        catch (Exception) { return null; }
    }
}
