// Stand-in for the keyhole server (the product's backend, which cannot be had): a loopback HTTP
// server for the key routes KeyholeClient calls, the signal socket the transport registers on and the
// confirmation notifications the tray program posts, checking every signed request as the real one must.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Jallevan.LoginBilling.Desktop;

namespace Stubs;

public sealed class KeyholeServer : IDisposable
{
    // A signed request is taken within a minute of this clock. Its nonce is remembered that long:
    // an older one fails the clock check anyway.
    const long WindowMs = 60_000;
    const int MaxBody = 65_536;
    const string KeysPath = "/v1/keys/";
    const string NotificationsPath = "/v1/notifications/";
    const string SignalPath = "/v1/signal";
    static readonly Regex KeyHeader = new(@"^v1 k=(\S+) t=(\d{1,15}) n=(\S+) s=(\S+)$");

    readonly HttpListener listener = new();
    readonly string appId;
    readonly string origin;
    readonly object gate = new();
    // Each device key's entry: the account it is on, the entry's id and its role.
    readonly Dictionary<string, (string Account, string Entry, string Role)> keys = [];
    readonly Dictionary<string, long> nonces = [];
    // The signed key routes by name; each runs under the gate with the verified key and the body.
    readonly Dictionary<string, Func<string, JsonObject, (int, JsonObject)>> keyRoutes;
    // Each account's confirmation changes, every verified post in the order it came, repeats too.
    readonly Dictionary<string, List<(string EventId, bool Active)>> notified = [];
    // The open signal sockets: a host is registered while its socket stays open.
    readonly HashSet<WebSocket> registered = [];

    /// <summary>The base the clients are given, e.g. http://127.0.0.1:5123/v1.</summary>
    public string BaseUrl { get; }

    /// <summary>Starts listening on 127.0.0.1 (port 0: a free one) for the given app.</summary>
    public KeyholeServer(string appId, int port = 0)
    {
        this.appId = appId;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}/v1";
        origin = Keyholes.Origin(new Uri(BaseUrl));
        keyRoutes = new() { ["me"] = Me, ["accept"] = Accept, ["others"] = Others, ["leave"] = Leave };
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = ServeAsync();
    }

    /// <summary>
    /// Puts a key on a new account, as the phone app's own sign-in does on routes the desktop never
    /// calls; the adds it signs then bring other keys onto that account.
    /// </summary>
    public string Enroll(string pub)
    {
        lock (gate)
        {
            var entry = NewId();
            keys[pub] = (NewId(), entry, "parent");
            return entry;
        }
    }

    public void Dispose()
    {
        listener.Close();
        lock (gate) foreach (var socket in registered.ToList()) socket.Abort();
    }

    async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    async Task AnswerAsync(HttpListenerContext context)
    {
        try
        {
            var request = context.Request;
            var path = request.Url!.AbsolutePath;
            Func<string, JsonObject, (int, JsonObject)>? route = null;
            var post = request.HttpMethod == "POST";
            if (post && path.StartsWith(KeysPath, StringComparison.Ordinal)) keyRoutes.TryGetValue(path[KeysPath.Length..], out route);
            else if (post && path.StartsWith(NotificationsPath, StringComparison.Ordinal))
                route = (pub, body) => Notify(pub, path[NotificationsPath.Length..], body);
            else if (request.HttpMethod == "GET" && path == SignalPath && request.IsWebSocketRequest)
                route = (pub, body) => keys.ContainsKey(pub) ? (101, body) : NotSignedIn();
            var answer = route is null ? Error(404, "not_found")
                : await ReadBodyAsync(request).ConfigureAwait(false) is { } bytes ? Signed(request, bytes, route) : Error(413, "too_large");
            if (answer.Item1 == 101) await HoldAsync(context).ConfigureAwait(false);
            else Respond(context.Response, answer);
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException or WebSocketException or OperationCanceledException) { }
    }

    /// <summary>Holds the host's registration until either side closes; nothing it sends is needed.</summary>
    async Task HoldAsync(HttpListenerContext context)
    {
        var socket = (await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
        lock (gate) registered.Add(socket);
        try { while ((await socket.ReceiveAsync(new byte[4096], CancellationToken.None).ConfigureAwait(false)).MessageType != WebSocketMessageType.Close) { } }
        finally
        {
            lock (gate) registered.Remove(socket);
            socket.Dispose();
        }
    }

    /// <summary>Verifies the Login-Billing-Key header over this very request, then runs the route.</summary>
    (int, JsonObject) Signed(HttpListenerRequest request, byte[] body, Func<string, JsonObject, (int, JsonObject)> route)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var m = KeyHeader.Match(request.Headers["Login-Billing-Key"] ?? "");
        if (!m.Success) return Error(401, "bad_key");
        var (pub, t, nonce, sig) = (m.Groups[1].Value, long.Parse(m.Groups[2].Value), m.Groups[3].Value, m.Groups[4].Value);
        // The app id, method, path, body hash and origin are all inside the signed text, so a
        // request replayed anywhere else fails here.
        if (Keyholes.Canonical(nonce)?.Length != 16
            || !Keyholes.Verify(pub, Keyholes.RequestText(appId, pub, request.HttpMethod, request.RawUrl!, body, origin, t, nonce), sig))
            return Error(401, "bad_key");
        if (Math.Abs(now - t) > WindowMs) return (401, new() { ["error"] = "time_off", ["now"] = now });
        JsonObject? json;
        // A GET, the signal route's upgrade, signs an empty body.
        try { json = request.HttpMethod == "GET" && body.Length == 0 ? [] : JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { json = null; }
        lock (gate)
        {
            foreach (var old in nonces.Where(n => now - n.Value > WindowMs).Select(n => n.Key).ToList()) nonces.Remove(old);
            if (!nonces.TryAdd(nonce, t)) return Error(401, "nonce_reused");
            return json is null ? Error(400, "bad_request") : route(pub, json);
        }
    }

    (int, JsonObject) Me(string pub, JsonObject body) => keys.TryGetValue(pub, out var own) ? Entry(own) : NotSignedIn();

    (int, JsonObject) Accept(string pub, JsonObject body)
    {
        Add add;
        try { add = Add.FromJson(body["add"]!); }
        catch (LoginBillingException) { return Error(400, "bad_request"); }
        // Only the added key itself brings its add, signed for this app by a key on an account.
        if (add.Key != pub || add.Role is not ("parent" or "child") || !Keyholes.VerifyAdd(appId, add)) return Error(403, "bad_add");
        if (!keys.TryGetValue(add.Signer, out var signer)) return NotSignedIn();
        return Entry(keys[pub] = (signer.Account, NewId(), add.Role));
    }

    (int, JsonObject) Others(string pub, JsonObject body)
    {
        if (!keys.TryGetValue(pub, out var own)) return NotSignedIn();
        var others = keys.Where(k => k.Value.Account == own.Account && k.Key != pub).Select(k => k.Key).ToList();
        foreach (var key in others) keys.Remove(key);
        return (200, new() { ["removed"] = others.Count });
    }

    (int, JsonObject) Leave(string pub, JsonObject body) => keys.Remove(pub) ? (200, new()) : NotSignedIn();

    /// <summary>The host names each confirmation by a fresh GUID.</summary>
    (int, JsonObject) Notify(string pub, string eventId, JsonObject body)
    {
        if (!keys.TryGetValue(pub, out var own)) return NotSignedIn();
        if (!Guid.TryParseExact(eventId, "N", out _) || body["active"]?.GetValueKind() is not (JsonValueKind.True or JsonValueKind.False))
            return Error(400, "bad_request");
        var changes = notified.TryGetValue(own.Account, out var list) ? list : notified[own.Account] = [];
        changes.Add((eventId, body["active"]!.GetValue<bool>()));
        return (200, new());
    }

    /// <summary>The confirmation changes posted to the account that the key is on, oldest first.</summary>
    public IReadOnlyList<(string EventId, bool Active)> Notifications(string pub)
    {
        lock (gate) return keys.TryGetValue(pub, out var own) && notified.TryGetValue(own.Account, out var list) ? [.. list] : [];
    }

    static (int, JsonObject) Entry((string Account, string Entry, string Role) e) => (200, new() { ["entry"] = e.Entry, ["role"] = e.Role });
    static (int, JsonObject) NotSignedIn() => Error(401, "not_signed_in");
    static (int, JsonObject) Error(int status, string code) => (status, new() { ["error"] = code });
    static string NewId() => Keyholes.NewNonce();

    static async Task<byte[]?> ReadBodyAsync(HttpListenerRequest request)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await request.InputStream.ReadAsync(chunk).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > MaxBody) return null;
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    static void Respond(HttpListenerResponse response, (int Status, JsonObject Body) answer)
    {
        var bytes = Encoding.UTF8.GetBytes(answer.Body.ToJsonString());
        response.StatusCode = answer.Status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }
}
