/*
 * Runs one pending local handoff. The constructor binds an ephemeral dual-mode TCP listener and
 * builds a QR string and, without keyPub, a code from the id, key, addresses and port. Begin then
 * arms the lifetime timer and starts accepting. A peer must complete the sealed open, hello, reply
 * exchange; the first valid reply, over TCP or through TakeSealedAsync, wins the claimed flag and
 * is passed to take. The settled flag lets the first Settle finish the request. Payment, failure,
 * expiry or Dispose completes the result task, which AwaitPaidAsync and AwaitOutcomeAsync observe.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Numerics;
using System.Security.Cryptography;

namespace Jallevan.LoginBilling.Desktop;

public sealed class LocalRequest : IDisposable
{
    /// <summary>
    /// Used both as the listen backlog and as the cap on concurrent Serve calls.
    /// </summary>
    private const int MaxConnections = 8;
    private readonly string id;
    private readonly byte[] key;
    private readonly string provider;
    private readonly string token;
    private readonly CancellationToken stop;
    private readonly TimeSpan lifetime;
    private readonly TimeSpan openTimeout;
    private readonly Func<LocalReply, CancellationToken, Task<LocalPaid>> take;
    private readonly Action<string> release;
    private readonly Func<TcpListener, CancellationToken, ValueTask<TcpClient>> accept;
    /// <summary>
    /// Count of in-flight Serve calls; claimed and settled are 0/1 flags flipped by Interlocked.
    /// </summary>
    private int active;
    private int claimed, settled;
    /// <summary>
    /// Captures the bound port and app ids; turns a proof string into the code text.
    /// </summary>
    private readonly Func<string, string> buildCode;

    /// <summary>
    /// Normalises addresses for the allowed-set lookup: IPv4-mapped IPv6 becomes IPv4, and
    /// rebuilding IPv6 from its bytes drops the scope id, so the same address matches regardless of
    /// scope.
    /// </summary>
    private static IPAddress Plain(IPAddress a) => a.IsIPv4MappedToIPv6 ? a.MapToIPv4()
        : a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? new IPAddress(a.GetAddressBytes())
        : a;

    public string Qr { get; internal set; }
    public string? Code { get; }
    internal Func<string, CancellationToken, Task<string>>? IdentifyCode { get; set; }

    /// <summary>
    /// When keyPub was given, Code stays null and the code must be built from an identity proof
    /// whose nonce binds id, key and role.
    /// </summary>
    public async Task<string> BoundCodeAsync(CancellationToken ct = default)
    {
        if (IsSettled) throw new LoginBillingException("request_gone");
        if (Code is not null) return Code;
        if (IdentifyCode is null) throw new LoginBillingException("bad_request");
        // Requires a trial build with an empty proof to yield a code before any identity proof is
        // requested.
        if (KeyPub is null || KeyRole is null || buildCode("") is null) throw new LoginBillingException("bad_request");
        var proof = await IdentifyCode(LocalWire.CodeIdentityNonce(id, KeyPub, KeyRole), ct).ConfigureAwait(false);
        // Rechecked because the request may end while the proof is awaited.
        if (IsSettled) throw new LoginBillingException("request_gone");
        return buildCode(proof) ?? throw new LoginBillingException("bad_request");
    }

    public DateTimeOffset ExpiresAt { get; }
    internal string OwnSub { get; }
    internal string Provider { get => provider; }
    internal string Id { get => id; }
    internal string? KeyPub { get; }
    internal string? KeyRole { get; }

    public Add Add { get; internal set; }
    /// <summary>
    /// Set from outside; OutcomeOf turns matching failures into outcomes instead of exceptions.
    /// </summary>
    internal volatile bool NoneReply;
    internal volatile string? RefusedCode;
    internal bool IsSettled => Volatile.Read(ref settled) == 1;
    private readonly List<TcpListener> listeners = [];
    private readonly HashSet<IPAddress> allowed = [];
    private readonly CancellationTokenSource life = new();
    private readonly TaskCompletionSource<LocalPaid> result = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal LocalRequest(string id, byte[] key, string provider, string token, string hash, string ownSub, IReadOnlyList<IPAddress> addresses, DateTimeOffset expiresAt, TimeSpan lifetime, TimeSpan openTimeout, Func<LocalReply, CancellationToken, Task<LocalPaid>> take, Action<string> release, Func<TcpListener, CancellationToken, ValueTask<TcpClient>> accept, string? keyPub = null, string? keyRole = null, string? parentAppId = null, string? ownAppId = null, string? wantingAppId = null)
    {
        stop = life.Token;
        KeyPub = keyPub;
        KeyRole = keyRole;
        this.id = id;
        this.key = key;
        this.provider = provider;
        this.token = token;
        this.lifetime = lifetime;
        this.openTimeout = openTimeout;
        this.take = take;
        this.release = release;
        this.accept = accept;
        OwnSub = ownSub;
        ExpiresAt = expiresAt;
        // Fails before any socket is opened.
        if (addresses.Count == 0) throw new LoginBillingException("unreachable_same_wifi");
        foreach (var a in addresses) allowed.Add(Plain(a));
        // One dual-mode IPv6 listener accepts both IPv6 and IPv4 clients.
        var l = new TcpListener(IPAddress.IPv6Any, 0);
        try
        {
            // DualMode must be set before Start.
            l.Server.DualMode = true;
            if (OperatingSystem.IsWindows()) l.ExclusiveAddressUse = true;
            // Port 0 lets the OS choose a free port.
            l.Start(MaxConnections);
        }
        catch (SocketException) { l.Dispose(); throw new LoginBillingException("unreachable_same_wifi"); }
        listeners.Add(l);
        // The real port is known only after Start.
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        Qr = LocalWire.MakeQr(id, key, addresses, port, hash);
        buildCode = proof => LocalWire.MakeCode(parentAppId ?? ownAppId!, id, key, addresses, port, proof, keyPub, keyRole, wantingAppId ?? ownAppId!);
        // Without keyPub the code is built at once from the token; otherwise BoundCodeAsync builds
        // it later.
        Code = keyPub is null ? buildCode(token) : null;
    }

    internal void Begin()
    {
        // Any cancellation of life, whether expiry, Finish or Dispose, tries to settle with
        // request_expired; if already settled, TryClaim fails and nothing happens.
        _ = stop.Register(() => Settle(null, new LoginBillingException("request_expired")));
        // The lifetime counts from Begin, not from construction.
        life.CancelAfter(lifetime);
        foreach (var l in listeners) _ = Listen(l);
    }

    public Task<LocalPaid> AwaitPaidAsync(CancellationToken ct = default) => result.Task.WaitAsync(ct);
    public Task<LocalOutcome> AwaitOutcomeAsync(CancellationToken ct = default) => OutcomeOf(result.Task.WaitAsync(ct));

    private async Task<LocalOutcome> OutcomeOf(Task<LocalPaid> ended)
    {
        // With NoneReply set, a not_paid failure yields an outcome holding only Add; a failure
        // whose code equals RefusedCode yields an outcome carrying that code; other exceptions
        // propagate.
        try { return new(Add, await ended.ConfigureAwait(false)); }
        catch (LoginBillingException e) when (NoneReply && e.Code == "not_paid") { return new(Add); }
        catch (LoginBillingException e) when (RefusedCode is not null && e.Code == RefusedCode) { return new(Add, null, RefusedCode); }
    }

    internal Action<LocalRequest>? Keep { get; set; }
    public void KeepSignIn() => (Keep ?? throw new LoginBillingException("request_gone")).Invoke(this);
    /// <summary>
    /// Finish cancels life before it is disposed here.
    /// </summary>
    public void Dispose() { Settle(null, new ObjectDisposedException(nameof(LocalRequest))); life.Dispose(); }

    internal void Settle(LocalPaid? paid, Exception? error) { if (TryClaim()) Finish(paid, error); }
    internal bool TryClaim() => Interlocked.CompareExchange(ref settled, 1, 0) == 0;
    /// <summary>
    /// Complete and Fail finish without claiming, so a caller pairs them with a won TryClaim.
    /// </summary>
    internal void Complete(LocalPaid paid) => Finish(paid, null);
    internal void Fail(Exception error) => Finish(null, error);

    private void Finish(LocalPaid? paid, Exception? error)
    {
        // Stops accepting, frees the id, completes the result, then cancels life so in-flight
        // reads, writes and take stop.
        foreach (var l in listeners) l.Stop();
        release(id);
        if (paid is not null) result.TrySetResult(paid); else result.TrySetException(error!);
        try { life.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task Listen(TcpListener l)
    {
        while (true)
        {
            TcpClient c;
            try { c = await accept(l, stop).ConfigureAwait(false); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { break; }
            // A transient accept error must not end the request.
            catch (Exception) { if (IsSettled) return; try { await Task.Delay(50, stop).ConfigureAwait(false); } catch (OperationCanceledException) { break; } continue; }
            // Accepts only connections that arrived on one of the advertised local addresses; the
            // remote end is not checked.
            if (c.Client.LocalEndPoint is not IPEndPoint local || !allowed.Contains(Plain(local.Address))) { c.Dispose(); continue; }
            // Over the cap, the increment is undone and the client dropped.
            if (Interlocked.Increment(ref active) > MaxConnections) { Interlocked.Decrement(ref active); c.Dispose(); continue; }
            // Not awaited; Serve decrements active in its finally.
            _ = Serve(c);
        }
    }

    // The open frame must arrive within openTimeout.
    private async Task Serve(TcpClient client)
    {
        try
        {
            using var _ = client;
            var stream = client.GetStream();
            LocalReply reply;
            try
            {
                // The open frame must carry v == 1; the linked source applies both openTimeout and
                // the request lifetime, while later reads use only stop.
                using (var due = CancellationTokenSource.CreateLinkedTokenSource(stop)) { due.CancelAfter(openTimeout); if (JsonNode.Parse(await LocalWire.ReadFrameAsync(stream, key, id, "open", due.Token).ConfigureAwait(false))!["v"]!.GetValue<int>() != 1) return; }
                var hello = new JsonObject { ["v"] = 1, ["t"] = token };
                // k and r are sent only when both are present.
                if (KeyPub is not null && KeyRole is not null) { hello["k"] = KeyPub; hello["r"] = KeyRole; }
                await stream.WriteAsync(LocalWire.Seal(key, id, "hello", hello.ToJsonString()), stop).ConfigureAwait(false);
                reply = LocalReply.Parse(await LocalWire.ReadFrameAsync(stream, key, id, "reply", stop).ConfigureAwait(false));
                // A reply for another id drops this connection silently.
                if (reply.Id != id) return;
            }
            catch (Exception) { return; }
            // Any handshake failure above ends only this connection; the request keeps listening.
            await Claim(reply, stream).ConfigureAwait(false);
        }
        finally { Interlocked.Decrement(ref active); }
    }

    private async Task<bool> Claim(LocalReply reply, System.Net.Sockets.NetworkStream? stream)
    {
        async Task Ack() { if (stream is not null) await Taken(stream).ConfigureAwait(false); }
        // Only the first claim proceeds; later TCP replies or sealed bodies get false.
        if (Interlocked.Exchange(ref claimed, 1) == 1) return false;
        var none = reply.Store == "none";
        // For a none store, the ack is sent before take; otherwise it is sent after take succeeds,
        // or after take fails when Add is set.
        if (none) await Ack().ConfigureAwait(false);
        try { await take(reply, stop).ConfigureAwait(false); }
        catch (Exception e) { if (!none && Add is not null) await Ack().ConfigureAwait(false); Settle(null, e); return true; }
        if (!none) await Ack().ConfigureAwait(false);
        return true;
    }

    internal async Task<LocalOutcome> TakeSealedAsync(byte[] sealedBody)
    {
        LocalReply reply;
        try { reply = LocalReply.Parse(LocalWire.Open(key, id, "reply", sealedBody)); }
        catch (Exception e) when (LocalProofs.IsBadInput(e)) { throw new LoginBillingException("request_invalid"); }
        // request_gone covers a wrong id, a request already stopping, or one already claimed.
        if (reply.Id != id || stop.IsCancellationRequested || !await Claim(reply, null).ConfigureAwait(false)) throw new LoginBillingException("request_gone");
        // Waits without a cancellation token until the request settles.
        return await OutcomeOf(result.Task).ConfigureAwait(false);
    }

    // Bounded so a stuck peer cannot hold the request.
    private async Task Taken(System.Net.Sockets.NetworkStream stream)
    {
        // Five seconds bound the write.
        using var write = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await stream.WriteAsync(LocalWire.Seal(key, id, "taken", "{\"v\":1,\"taken\":true}"), write.Token).ConfigureAwait(false); }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

}
