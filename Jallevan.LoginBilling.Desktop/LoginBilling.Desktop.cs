/*
 * Signs this computer in through Google or Apple in the browser and keeps the result in the store
 * as a "local" pass: a JSON record of provider, sub, an optional stored purchase reply and an
 * optional issue time. MakeRequestAsync signs in with a nonce bound to a fresh request id,
 * registers a LocalRequest in open and starts it. Another computer's reply reaches AcceptOne,
 * through the request's callback or TakeAsync, and is checked against cached provider keys and the
 * store proof before Keep writes it. PaidUntil re-verifies the kept proof on every call. One gate
 * lock guards open, keys, generation and store access.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Jallevan.LoginBilling.Desktop;

/// <summary>Signs this computer in and opens local sign-in requests for other computers on the same Wi-Fi.</summary>
public sealed class DesktopLocal
{
    /// <summary>
    /// KeysAsync reuses a provider's key set fetched less than an hour ago and fetches it again
    /// after that.
    /// </summary>
    static readonly TimeSpan KeysTtl = TimeSpan.FromHours(1);

    readonly LocalConfig config;
    readonly IPassStore store;
    readonly HttpClient http;
    readonly object gate = new();
    /// <summary>
    /// Requests by id: added by MakeRequestAsync only when generation has not moved, removed by
    /// Release or by AcceptOne as it takes a reply.
    /// </summary>
    readonly Dictionary<string, LocalRequest> open = [];
    /// <summary>
    /// Bumped by SettleOpen; MakeRequestAsync compares it before and after the provider round trip
    /// to spot a sign-out or switch in between.
    /// </summary>
    int generation;
    /// <summary>
    /// Per provider: the key set and when it was fetched. KeysAsync honours KeysTtl, but CachedKeys
    /// returns the entry whatever its age.
    /// </summary>
    readonly Dictionary<string, (JsonNode Set, DateTimeOffset Fetched)> keys = [];
    /// <summary>
    /// Lowercased on load, because IsFree compares against lowercase hex, so uppercase entries in
    /// config.FreeAccounts still match.
    /// </summary>
    readonly HashSet<string> free;
    /// <summary>
    /// When null, SwitchKeyAsync returns no key and KeepAdd ignores every add.
    /// </summary>
    LocalKeyholes? keyholeSetup;

    // Replaceable hooks for the route tests.
    internal Func<DateTimeOffset> Clock { get; set; } = static () => DateTimeOffset.UtcNow;
    public Action<string>? Log { get; init; }
    /// <summary>Whether this computer signs in holding its own, with the source passes (null: it may not).</summary>
    public LocalKeyholes? KeyholeSetup { get => keyholeSetup; init => keyholeSetup = value; }
    /// <summary>
    /// MakeRequestAsync puts at most the first four of these in the QR.
    /// </summary>
    internal Func<IReadOnlyList<IPAddress>> Addresses { get; set; } = LocalWire.PrivateAddresses;
    /// <summary>
    /// A request expires at Clock() + Lifetime.
    /// </summary>
    internal TimeSpan Lifetime { get; set; } = TimeSpan.FromMinutes(10);
    /// <summary>
    /// How long GoogleTokenAsync and AppleTokenAsync wait for the browser to come back to the
    /// loopback listener.
    /// </summary>
    internal TimeSpan ReturnTimeout { get; set; } = TimeSpan.FromMinutes(10);
    internal TimeSpan OpenTimeout { get; set; } = TimeSpan.FromSeconds(5);
    internal Func<TcpListener, CancellationToken, ValueTask<TcpClient>> AcceptConnection { get; set; } = static (l, c) => l.AcceptTcpClientAsync(c);

    const string GoogleKeysUrl = "https://www.googleapis.com/oauth2/v3/certs";
    /// <summary>
    /// Provider error codes pass through as exception detail only if they match, so arbitrary
    /// provider text is never copied out.
    /// </summary>
    static readonly Regex OAuthError = new("^[a-z_]{1,40}\\z");
    static readonly Regex AppleError = new("^[a-z_]{1,64}\\z");
    /// <summary>
    /// Upper bound in bytes on any response body Send will buffer.
    /// </summary>
    const int MaxBody = 65_536;
    const string AppleKeysUrl = "https://appleid.apple.com/auth/keys";
    const string GoogleAuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
    const string GoogleTokenUrl = "https://oauth2.googleapis.com/token";
    const string AppleAuthUrl = "https://appleid.apple.com/auth/authorize";
    /// <summary>
    /// PaidUntil returns this for accounts listed in FreeAccounts: no product id and no end.
    /// </summary>
    static readonly LocalPaid FreePaid = new("", null, "free");

    public DesktopLocal(LocalConfig config, IPassStore store, HttpMessageHandler? transport = null)
    {
        // GoogleDays below 1 is refused, since Google passes last iat + GoogleDays.
        if (config.GoogleDays < 1) throw new ArgumentOutOfRangeException(nameof(config));
        // Apple is optional, but when a services id is set it must also be an accepted token
        // audience and the return address an absolute https URL.
        if (config.AppleServicesId is { } servicesId
            && (!config.Audiences.Contains(servicesId) || !Uri.TryCreate(config.AppleReturnUrl, UriKind.Absolute, out var returned) || returned.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("AppleServicesId must be among the audiences and AppleReturnUrl an https address", nameof(config));
        this.config = config;
        this.store = store;
        free = (config.FreeAccounts ?? []).Select(h => h.ToLowerInvariant()).ToHashSet();
        // Redirects are off, so a 3xx reaches Send as-is and is refused there instead of being
        // followed.
        var handler = transport ?? new SocketsHttpHandler { AllowAutoRedirect = false };
        http = new(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>Who this computer is signed in as, for free: decides which provider to ask of a request without spending a sign-in.</summary>
    public string? SignedInProvider => KeptSignIn()?.Provider;

    /// <summary>The sign-in this computer keeps, or null.</summary>
    public LocalSignIn? KeptSignIn()
    {
        var kept = Kept();
        var p = Field("provider");
        var s = Field("sub");
        // Both fields must be non-empty strings; the account is exposed only as
        // DeviceKeys.AccountHash, never the raw sub.
        return !string.IsNullOrEmpty(p) && !string.IsNullOrEmpty(s) ? new(p, DeviceKeys.AccountHash(p, s)) : null;

        string? Field(string name)
        {
            // GetValue<string> throws InvalidOperationException when the node is not a string, so
            // a malformed record reads as not signed in.
            try { return kept?[name]?.GetValue<string>(); }
            catch (InvalidOperationException) { return null; }
        }
    }

    /// <summary>Signs in here for itself (the sign-in surface).</summary>
    public async Task SignInLocalAsync(string provider, Func<Uri, Task>? openBrowser = null, CancellationToken ct = default)
    {
        if (provider is not ("google" or "apple")) throw new ArgumentException("provider", nameof(provider));
        if (provider == "apple") NeedApple();
        // 16 random bytes; the provider token must echo this nonce or verification in
        // GoogleTokenAsync or AppleTokenAsync fails.
        var nonce = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        var (pt, claims) = provider == "google" ? await GoogleTokenAsync(nonce, openBrowser, ct).ConfigureAwait(false) : await AppleTokenAsync(nonce, openBrowser, ct).ConfigureAwait(false);
        // Runs before the lock, since it may await the key store.
        await SwitchKeyAsync(provider, claims.Sub, ct).ConfigureAwait(false);
        lock (gate)
        {
            // Kept while signed in: a sign-in here replaces what it reached, and the passes held under the old one are nobody's.
            var was = Kept();
            var same = was?["provider"]?.GetValue<string>() == provider && was["sub"]?.GetValue<string>() == claims.Sub;
            // A different account invalidates open requests; the stored reply is carried over only
            // when provider and sub both match.
            if (!same) SettleOpen();
            Keep(provider, claims.Sub, same ? was!["reply"] : null, was?["iat"]?.GetValue<long>());
        }
    }

    /// <summary>
    /// Used only by the IdentifyCode callback of a request; any other provider is rejected with
    /// provider_unsupported.
    /// </summary>
    Task<(string, IdentityClaims)> IdentifyAsync(string provider, string nonce, Func<Uri, Task>? openBrowser, CancellationToken ct)
        => provider switch
        {
            "google" => GoogleTokenAsync(nonce, openBrowser, ct),
            "apple" => AppleTokenAsync(nonce, openBrowser, ct),
            _ => throw new LoginBillingException("provider_unsupported"),
        };

    /// <summary>Finishes a sign-in that stayed on the applying computer (the applying side).</summary>
    void KeepRequestSignIn(LocalRequest request)
    {
        lock (gate)
        {
            // Only the exact request object still registered under its id may keep its sign-in;
            // one settled or replaced meanwhile gives request_gone.
            if (!open.TryGetValue(request.Id, out var current) || !ReferenceEquals(current, request)) throw new LoginBillingException("request_gone");
            var was = Kept();
            var same = was?["provider"]?.GetValue<string>() == request.Provider && was["sub"]?.GetValue<string>() == request.OwnSub;
            if (!same) SettleOpen();
            Keep(request.Provider, request.OwnSub, same ? was!["reply"] : null, was?["iat"]?.GetValue<long>());
        }
        // Disposed outside the lock, after the record is written.
        request.Dispose();
    }

    /// <summary>Whether this computer's own front should take over an incoming scan (decided for free, before any sign-in).</summary>
    public static bool IsLibraryQR(string text)
    {
        // A cheap prefix test first, so most scans never reach the parsers.
        if (!text.StartsWith(LocalWire.QrPrefix, StringComparison.Ordinal)
            && !text.StartsWith(LocalWire.JoinPrefix, StringComparison.Ordinal))
            return false;
        // The first parser that does not throw LoginBillingException makes it a library QR; other
        // exception types propagate.
        foreach (var parse in new Func<string, object>[] { LocalWire.ParseQr, LocalWire.ParseBrowserQr, LocalWire.ParseCode, LocalWire.ParseReturn })
        {
            try
            {
                parse(text);
                return true;
            }
            catch (LoginBillingException) { }
        }
        return false;
    }

    /// <summary>Opens an address in the system's default browser.</summary>
    public static Task OpenSystemBrowser(Uri url)
    {
        // UseShellExecute hands the address to the system's default handler; the returned process
        // handle is released at once.
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        return Task.CompletedTask;
    }

    void NeedApple()
    {
        if (config.AppleServicesId is null) throw new NotSupportedException("Apple sign-in is not configured: give LocalConfig.AppleServicesId and AppleReturnUrl.");
    }

    /// <summary>Signs in and opens a request another computer on the same Wi-Fi can join through its QR.</summary>
    public async Task<LocalRequest> MakeRequestAsync(string provider, Func<Uri, Task>? openBrowser = null, CancellationToken ct = default, string? parentAppId = null, string? wantingAppId = null)
    {
        if (provider is not ("google" or "apple")) throw new ArgumentException("provider", nameof(provider));
        if (wantingAppId is not null && !LocalWire.AppIdFits(wantingAppId)) throw new ArgumentException("wantingAppId", nameof(wantingAppId));
        if (provider == "apple") NeedApple();
        var addresses = Addresses();
        // With six private addresses, the log says 2 were left out and the QR carries the first
        // four.
        if (addresses.Count > 4) Log?.Invoke("login-billing local: " + (addresses.Count - 4) + " private addresses left out of the QR (at most 4)");
        addresses = addresses.Take(4).ToList();
        if (addresses.Count == 0) throw new LoginBillingException("unreachable_same_wifi");
        // 16 random bytes encoded as 22 base64url characters; it names the request in open and is
        // bound into the sign-in nonce.
        var id = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        var ownAppId = config.AppId ?? keyholeSetup?.AppId;
        int started;
        // Snapshot taken before the browser round trip; compared again under the lock below.
        lock (gate) started = generation;
        // The nonce is derived from "lbl2" and the request id, tying the provider token to this
        // request.
        var (token, claims) = provider == "google"
            ? await GoogleTokenAsync(LocalProofs.Nonce("lbl2", id), openBrowser, ct).ConfigureAwait(false)
            : await AppleTokenAsync(LocalProofs.Nonce("lbl2", id), openBrowser, ct).ConfigureAwait(false);
        var pub = await SwitchKeyAsync(provider, claims.Sub, ct).ConfigureAwait(false);
        // "child" only when SwitchKeyAsync returned a key; without one, both key and role stay
        // null.
        var role = pub is null ? null : "child";
        var request = new LocalRequest(id, RandomNumberGenerator.GetBytes(16), provider, token, Keyholes.HelloHash(token, pub, role), claims.Sub, addresses,
            Clock() + Lifetime, Lifetime, OpenTimeout,
            async (reply, c) =>
            {
                // Warms the key cache before Accept, whose verification uses CachedKeys without
                // awaiting.
                await KeysAsync(provider, c).ConfigureAwait(false);
                return Accept(reply);
            },
            Release, AcceptConnection, pub, role, parentAppId, ownAppId, wantingAppId);
        request.Qr = LocalWire.JoinLink(ownAppId, request.Qr);
        bool stale;
        lock (gate)
        {
            // A sign-out or a switch while the provider was asked: this request belongs to nobody.
            stale = generation != started;
            if (!stale) open[id] = request;
        }
        // A generation change means the request was never registered; it is disposed and the
        // caller sees request_gone.
        if (stale)
        {
            request.Dispose();
            throw new LoginBillingException("request_gone");
        }
        // Both callbacks are set after registration and before Begin, so they exist before the
        // request can act.
        request.Keep = KeepRequestSignIn;
        request.IdentifyCode = async (nonce, cancel) =>
        {
            var (pt, again) = await IdentifyAsync(provider, nonce, openBrowser, cancel).ConfigureAwait(false);
            var account = DeviceKeys.AccountHash(provider, claims.Sub);
            // A re-identification must be the same sub, and the key keyholeSetup now reports for
            // the account must still equal pub. With no keyholeSetup both sides are null and the
            // check passes.
            if (again.Sub != claims.Sub || keyholeSetup?.Keys.With<string>(static (_, current) => current, account) != pub)
                throw new LoginBillingException("other_account");
            return pt;
        };
        request.Begin();
        return request;
    }

    void Release(string id)
    {
        lock (gate) open.Remove(id);
    }

    /// <summary>Takes a return the other computer showed and hands it to its open request.</summary>
    public async Task<LocalOutcome> TakeAsync(string text)
    {
        // ParseReturn throws on malformed text before any lookup.
        var data = LocalWire.ParseReturn(text);
        LocalRequest? request;
        lock (gate) open.TryGetValue(data.Id, out request);
        if (request is null) throw new LoginBillingException("request_gone");
        // Awaited outside the lock; the request does the rest.
        return await request.TakeSealedAsync(data.Sealed).ConfigureAwait(false);
    }

    /// <summary>Verifies a reply to an open request and keeps its purchase on this computer.</summary>
    public LocalPaid Accept(LocalReply reply)
    {
        // The gate is held for the whole check, so replies are verified one at a time; the nested
        // locks in AcceptOne, CachedKeys, Kept and Keep re-enter it.
        lock (gate) return AcceptOne(reply);
    }

    LocalPaid AcceptOne(LocalReply reply)
    {
        LocalRequest? request;
        lock (gate)
        {
            // Removed first, so a second reply for the same id finds nothing and gets
            // request_gone.
            if (!open.Remove(reply.Id, out request)) throw new LoginBillingException("request_gone");
        }
        var claimed = false;
        try
        {
            var now = Clock();
            // A "none" reply carries no purchase; it may still deliver a key add, then fails as
            // not_paid.
            if (reply.Store == "none")
            {
                KeepAdd(request, reply, now, false);
                request.NoneReply = true;
                throw new LoginBillingException("not_paid");
            }
            if (reply.Store is not ("apple" or "google")) throw new LoginBillingException("request_invalid");
            var provider = request.Provider;
            var add = reply.Add;
            // A reply carrying an add whose signer is a point must be signed in with the add
            // nonce; otherwise with the "lbp2" nonce for this id.
            var nonce = add is not null && Keyholes.IsPoint(add.Signer) ? Keyholes.AddNonce(reply.Id, add.Signer) : LocalProofs.Nonce("lbp2", reply.Id);
            // Checked against the cached keys that the request callback's KeysAsync just
            // refreshed.
            var claims = LocalProofs.VerifyIdentityToken(reply.Pt ?? throw new LoginBillingException("proof_invalid"), provider, CachedKeys(provider), config.Audiences, nonce, now);
            if (claims.Sub != request.OwnSub) throw new LoginBillingException("other_account");
            // Already past the token check, so KeepAdd skips its own.
            KeepAdd(request, reply, now, true);
            long? iat = null;
            LocalPaid paid;
            try
            {
                if (reply.Store == "apple")
                {
                    // Without an Apple store configuration the reply cannot be checked here:
                    // not_this_app.
                    var transaction = LocalProofs.VerifyAppleTransaction(reply.Jws ?? throw new LoginBillingException("proof_invalid"), config.Apple ?? throw new LoginBillingException("not_this_app"), now);
                    paid = new(transaction.ProductId, transaction.Until, "apple");
                }
                else
                {
                    var purchase = LocalProofs.VerifyPlayPurchase(reply.Data ?? throw new LoginBillingException("proof_invalid"), reply.Sig ?? throw new LoginBillingException("proof_invalid"), config.Play ?? throw new LoginBillingException("not_this_app"));
                    if (provider != "google") throw new LoginBillingException("request_invalid");
                    iat = claims.Iat;
                    // A Play purchase lapses GoogleDays after the token was issued: issued at T
                    // with GoogleDays 30 gives T + 30 days, and if that is not later than now the
                    // reply fails as ended.
                    paid = new(purchase.ProductId, DateTimeOffset.FromUnixTimeSeconds(claims.Iat).AddDays(config.GoogleDays), "google");
                    if (paid.Until <= now) throw new LoginBillingException("ended");
                }
            }
            catch (LoginBillingException error)
            {
                // Recorded on the request so it can report why the proof was refused.
                request.RefusedCode = error.Code;
                throw;
            }
            // Only one path may claim the request; losing the race gives request_gone.
            if (!request.TryClaim()) throw new LoginBillingException("request_gone");
            claimed = true;
            // Stores the proof in the fields PaidUntil reads back; iat stays null for Apple.
            Keep(provider, claims.Sub, JsonNode.Parse(StoredReply(reply)), iat);
            request.Complete(paid);
            return paid;
        }
        catch (Exception error)
        {
            // The request left open at the start, so each failure must finish it: Fail once
            // claimed, Settle before.
            if (claimed) request.Fail(error);
            else request.Settle(null, error);
            throw;
        }
    }

    async Task<string?> SwitchKeyAsync(string provider, string sub, CancellationToken ct)
    {
        var setup = keyholeSetup;
        // Without keyhole setup there is no key to switch to.
        if (setup is null) return null;
        try { return await setup.Keys.ForAccountAsync(provider, sub, setup.Leave, ct).ConfigureAwait(false); }
        catch (LoginBillingException error) when (error.Code == "key_store_unavailable") { return null; }
    }

    void KeepAdd(LocalRequest request, LocalReply reply, DateTimeOffset now, bool ptChecked)
    {
        try
        {
            // Kept only if the add matches the key and role this request advertised and
            // Keyholes.VerifyAdd accepts it for this app id; anything else is dropped silently.
            if (keyholeSetup is not { } setup || reply.Add is not { } add || request.KeyPub is not { } pub
                || add.Key != pub || add.Role != request.KeyRole || !Keyholes.VerifyAdd(setup.AppId, add))
                return;
            // On the "none" path the token was not checked yet, so it must verify with the add
            // nonce and belong to the request's own sub.
            if (!ptChecked)
            {
                if (reply.Pt is not { } pt) return;
                if (LocalProofs.VerifyIdentityToken(pt, request.Provider, CachedKeys(request.Provider), config.Audiences, Keyholes.AddNonce(reply.Id, add.Signer), now).Sub != request.OwnSub) return;
            }
            request.Add = add;
            var kept = Kept();
            // A record for another account is replaced by a bare one for this account, with no
            // reply or iat.
            if (kept?["provider"]?.GetValue<string>() != request.Provider || kept["sub"]?.GetValue<string>() != request.OwnSub)
                Keep(request.Provider, request.OwnSub, null, null);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 text "provider:sub".
    /// </summary>
    bool IsFree(string provider, string sub)
        => free.Contains(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(provider + ":" + sub))));

    internal async Task<JsonNode> KeysAsync(string provider, CancellationToken ct)
    {
        // Fresh enough hits return without a network call.
        lock (gate) if (keys.TryGetValue(provider, out var hit) && Clock() - hit.Fetched < KeysTtl) return hit.Set;
        var url = provider == "google" ? GoogleKeysUrl : AppleKeysUrl;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        var (status, text) = await Send(request, ct).ConfigureAwait(false);
        JsonNode? set = null;
        // A body that is not JSON leaves set null and ends as unreachable below.
        try { set = JsonNode.Parse(text); } catch (JsonException) { }
        if (status != 200 || set?["keys"] is not JsonArray) throw new LoginBillingException("unreachable");
        lock (gate) keys[provider] = (set, Clock());
        return set;
    }

    /// <summary>
    /// No age check: a stale set is still used here.
    /// </summary>
    JsonNode CachedKeys(string provider)
    {
        lock (gate) if (keys.TryGetValue(provider, out var hit)) return hit.Set;
        throw new LoginBillingException("unreachable"); // kept under current keys: the cache is always warm then
    }

    /// <summary>The response is buffered with a cap, so a lying Content-Length cannot claim gigabytes up front.</summary>
    async Task<(int Status, string Text)> Send(HttpRequestMessage request, CancellationToken ct)
    {
        var sent = request.RequestUri;
        HttpResponseMessage response;
        // ResponseHeadersRead lets the body be read through the size cap below. A caller's
        // cancellation propagates; a timeout or transport failure becomes unreachable.
        try { response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { throw new LoginBillingException("unreachable"); }
        using (response)
        {
            var status = (int)response.StatusCode;
            // Any 3xx, or a final address that Wire.SameOrigin does not accept as the one sent,
            // gives bad_response with the status.
            if (status is >= 300 and < 400 || !Wire.SameOrigin(sent, response.RequestMessage?.RequestUri))
                throw new LoginBillingException("bad_response", status);
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
            {
                // 60,000 bytes held plus an 8,192-byte read is 68,192, above 65,536, so it stops;
                // a body of exactly 65,536 bytes passes.
                if (buffer.Length + read > MaxBody) throw new LoginBillingException("response_too_large", status);
                buffer.Write(chunk, 0, read);
            }
            return (status, Encoding.UTF8.GetString(buffer.ToArray()));
        }
    }

    /// <summary>What this computer currently holds, or null.</summary>
    public LocalPaid? PaidUntil()
    {
        try
        {
            var kept = Kept();
            // Provider and sub must both be non-empty strings, or nothing is held.
            if (kept is null || new[] { "provider", "sub" }.Any(f => kept[f] is not JsonValue v || !v.TryGetValue<string>(out var text) || text.Length == 0)) return null;
            // Free accounts are answered before any stored reply is looked at.
            if (IsFree(kept["provider"]!.GetValue<string>(), kept["sub"]!.GetValue<string>())) return FreePaid;
            if (kept["reply"] is not JsonObject stored) return null;
            var now = Clock();
            string? Field(string key) => stored[key] is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;
            // Only "apple" goes to the Apple check; every other stored kind is read as a Play
            // purchase.
            if (Field("s") == "apple")
            {
                // A purchase is a date, so it drops off the same as counting on it.
                if (config.Apple is not { } apple) return null;
                // Re-verified against now, so an expired transaction throws and ends in null
                // below.
                var transaction = LocalProofs.VerifyAppleTransaction(Field("jws") ?? "", apple, now);
                return new(transaction.ProductId, transaction.Until, "apple");
            }
            if (config.Play is not { } play) return null;
            var purchase = LocalProofs.VerifyPlayPurchase(Field("data") ?? "", Field("sig") ?? "", play);
            // A number this computer wrote itself, read again only to count its lapse.
            if (kept["iat"] is not JsonValue iat || !iat.TryGetValue<long>(out var signedIn)) return null;
            var until = DateTimeOffset.FromUnixTimeSeconds(signedIn).AddDays(config.GoogleDays);
            // The same lapse rule as AcceptOne: kept iat plus GoogleDays must still be in the
            // future.
            return until > now ? new(purchase.ProductId, until, "google") : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>This computer holds nobody's data; reaches stop opening.</summary>
    public void SignOutLocal()
    {
        lock (gate)
        {
            // Open requests settle before the pass is deleted, under one lock, so none finishes
            // into a deleted store.
            SettleOpen();
            store.Delete();
        }
    }

    /// <summary>A sign-out or a switch settles what was open: each request exactly once.</summary>
    void SettleOpen()
    {
        // Bumped first, so a MakeRequestAsync still waiting on the provider sees the change and
        // drops its request.
        generation++;
        // Iterates a copy, so open may change while requests settle.
        foreach (var request in open.Values.ToArray())
            request.Settle(null, new LoginBillingException("request_gone"));
    }

    static string StoredReply(LocalReply r)
    {
        // Keys s, jws, data and sig are the names PaidUntil reads back.
        var stored = new JsonObject { ["s"] = r.Store };
        if (r.Jws is not null) stored["jws"] = r.Jws;
        if (r.Data is not null) stored["data"] = r.Data;
        if (r.Sig is not null) stored["sig"] = r.Sig;
        return stored.ToJsonString();
    }

    JsonObject? Kept()
    {
        lock (gate)
        {
            // Only a pass of kind "local" that parses as a JSON object counts; anything else reads
            // as null.
            if (store.Read() is StoredPass { Kind: "local" } stored && ParseObject(stored.Pass) is { } kept) return kept;
            return null;
        }
    }

    static JsonObject? ParseObject(string text)
    {
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }

    void Keep(string provider, string sub, JsonNode? reply, long? iat)
    {
        // DeepClone is needed because a JsonNode can belong to only one parent, and a reply taken
        // from the old record still has one.
        var record = new JsonObject { ["provider"] = provider, ["sub"] = sub, ["reply"] = reply?.DeepClone() };
        if (iat is not null) record["iat"] = iat;
        lock (gate) store.Write(new StoredPass(record.ToJsonString(), "local"));
    }

    async Task<(string Pt, IdentityClaims Claims)> GoogleTokenAsync(string nonce, Func<Uri, Task>? openBrowser, CancellationToken ct)
    {
        // PKCE: 32 random bytes as a 43-character verifier; the challenge is base64url of its
        // SHA-256, sent with method S256.
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        using var ret = new LoopbackReturn();
        var authorize = new Uri(GoogleAuthUrl + "?" + string.Join("&", new Dictionary<string, string>
        {
            ["client_id"] = config.GoogleClientId, ["redirect_uri"] = ret.Address, ["response_type"] = "code",
            ["scope"] = "openid", ["state"] = state, ["nonce"] = nonce,
            ["code_challenge"] = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))),
            ["code_challenge_method"] = "S256",
        }.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}")));
        // The wait starts before the browser opens, so a fast return is not missed; the state is
        // handed over for the return to be checked against.
        var waiting = ret.AwaitAsync(ReturnTimeout, ct, state);
        await (openBrowser ?? OpenSystemBrowser)(authorize).ConfigureAwait(false);
        var back = await waiting.ConfigureAwait(false) ?? throw new LoginBillingException("return_not_received");
        // A user's refusal (access_denied) is reported as signin_cancelled; any other error is
        // signin_failed.
        if (back.TryGetValue("error", out var error)) throw new LoginBillingException(error == "access_denied" ? "signin_cancelled" : "signin_failed");
        if (!back.TryGetValue("code", out var code)) throw new LoginBillingException("signin_failed");
        using var request = new HttpRequestMessage(HttpMethod.Post, GoogleTokenUrl)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = code, ["code_verifier"] = verifier, ["client_id"] = config.GoogleClientId,
                ["redirect_uri"] = ret.Address,
                ["grant_type"] = "authorization_code",
            }.Concat(config.GoogleClientSecret is { } secret ? new[] { new KeyValuePair<string, string>("client_secret", secret) } : [])),
        };
        var (status, text) = await Send(request, ct).ConfigureAwait(false);
        JsonNode? answer = null;
        try { answer = JsonNode.Parse(text); } catch (JsonException) { }
        if (status is < 200 or >= 300) throw new LoginBillingException("signin_failed", detail: answer?["error"] is JsonValue errorValue && errorValue.TryGetValue<string>(out var errorCode) && OAuthError.IsMatch(errorCode) ? errorCode : null);
        if (answer?["id_token"] is not JsonValue ptValue || !ptValue.TryGetValue<string>(out var pt)) throw new LoginBillingException("signin_failed");
        // Accepts only GoogleClientId as audience and the nonce this sign-in sent.
        return (pt, LocalProofs.VerifyIdentityToken(pt, "google", await KeysAsync("google", ct).ConfigureAwait(false), [config.GoogleClientId], nonce, Clock()));
    }

    async Task<(string Pt, IdentityClaims Claims)> AppleTokenAsync(string nonce, Func<Uri, Task>? openBrowser, CancellationToken ct)
    {
        var services = config.AppleServicesId ?? throw new NotSupportedException("Apple sign-in is not configured: give LocalConfig.AppleServicesId and AppleReturnUrl.");
        using var ret = new LoopbackReturn();
        // The last path segment of the loopback address, a dot, then its port: an address ending
        // in /abc on port 53012 gives "abc.53012".
        var state = ret.Address[(ret.Address.LastIndexOf('/') + 1)..] + "." + new Uri(ret.Address).Port;
        var authorize = new Uri(AppleAuthUrl + "?" + string.Join("&", new Dictionary<string, string>
        {
            ["client_id"] = services, ["redirect_uri"] = config.AppleReturnUrl, ["response_type"] = "code id_token",
            ["response_mode"] = "fragment", ["state"] = state, ["nonce"] = nonce,
        }.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}")));
        var waiting = ret.AwaitAsync(ReturnTimeout, ct, state);
        await (openBrowser ?? OpenSystemBrowser)(authorize).ConfigureAwait(false);
        var back = await waiting.ConfigureAwait(false) ?? throw new LoginBillingException("return_not_received");
        // Which fields arrived and Apple's outcome code: that is what separates a
        // claim Apple never sent from one it sent and this computer failed to read.
        Log?.Invoke(AppleReturnLine(Clock(), back));
        // user_cancelled_authorize becomes signin_cancelled; other codes become signin_failed,
        // with the code as detail only if it matches AppleError.
        if (back.TryGetValue("error", out var error)) throw error == "user_cancelled_authorize" ? new LoginBillingException("signin_cancelled") : new LoginBillingException("signin_failed", detail: AppleError.IsMatch(error) ? error : null);
        if (!back.TryGetValue("id_token", out var pt) || pt.Length == 0) throw new LoginBillingException("signin_failed");
        // The audience must be the services id and the nonce the one sent.
        return (pt, LocalProofs.VerifyIdentityToken(pt, "apple", await KeysAsync("apple", ct).ConfigureAwait(false), [services], nonce, Clock()));
    }

    /// <summary>One log line for an Apple return: what arrived, then Apple's outcome code. Never the token, the state value, or the account: the kinds of fields and the outcome only.</summary>
    internal static string AppleReturnLine(DateTimeOffset at, IReadOnlyDictionary<string, string> back)
    {
        // Only field names, in fixed order and only when non-empty: a return with id_token and
        // state gives "fields=id_token,state".
        var fields = new[] { "id_token", "state", "error" }.Where(f => back.TryGetValue(f, out var v) && v.Length > 0).ToArray();
        // Codes outside AppleError are logged as "other", never verbatim.
        var outcome = back.TryGetValue("error", out var code) && code.Length > 0
            ? AppleError.IsMatch(code) ? code : "other"
            : null;
        return "login-billing apple return " + at.UtcDateTime.ToString("o") + " fields=" + (fields.Length == 0 ? "none" : string.Join(",", fields))
            + (outcome is null ? "" : " error=" + outcome);
    }
}
