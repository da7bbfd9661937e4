/*
 * Seals and opens AES-GCM messages in one frame layout, and builds and checks the text payloads
 * that peers exchange to connect on a local network. Seal, OpenFrame and ReadFrameAsync share that
 * frame layout and a label built from an id and a direction. The payloads are QR strings, join
 * links, code fragments, browser fragments and return fragments, and their parsers report any
 * failure as a LoginBillingException named "qr_invalid". The address helpers collect private
 * interface addresses and order them by how likely a peer can reach them, for use in the QR.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
namespace Jallevan.LoginBilling.Desktop;

/* The one local-approval wire: wire.mjs, transliterated. Role strings are
   'parent'/'child' and framing/seal use a 4-byte big-endian length. */
static class LocalWire
{
    /// <summary>
    /// Layout of a sealed body: a 12-byte random nonce, then ciphertext as long as the plaintext,
    /// then a 16-byte GCM tag.
    /// </summary>
    const int NonceLen = 12, TagLen = 16;
    /// <summary>
    /// Caps the body after the 4-byte length prefix, so the largest plaintext Seal accepts is 16384
    /// - 12 - 16 = 16356 UTF-8 bytes.
    /// </summary>
    internal const int MaxFrame = 16384;
    internal const string QrPrefix = "lbq4:";
    /// <summary>
    /// Accepts 1 to 15 digits with no leading zero. \z is used rather than $ because $ would also
    /// match before a trailing newline.
    /// </summary>
    static readonly Regex ConsentExp = new("^[1-9][0-9]{0,14}\\z");
    /// <summary>
    /// An app id is 1 to 128 characters from letters, digits, dot, underscore and hyphen.
    /// AppIdFits, JoinLink, MakeCode and every join-link parser check against it.
    /// </summary>
    static readonly Regex JoinAppId = new("^[A-Za-z0-9._-]{1,128}\\z");

    // One seal implementation keeps secure delivery and signed sidecars on the
    // same AAD and frame contract.
    internal static byte[] Seal(byte[] key, string id, string dir, string plain)
    {
        var pt = Encoding.UTF8.GetBytes(plain);
        // Example: the plaintext "hi" gives bodyLen 12 + 2 + 16 = 30 and a 34-byte frame. The
        // length is checked before any buffer is allocated.
        int bodyLen = NonceLen + pt.Length + TagLen;
        if (bodyLen > MaxFrame) throw new LoginBillingException("frame_too_long");
        var frame = new byte[4 + bodyLen];
        BinaryPrimitives.WriteInt32BigEndian(frame, bodyLen);
        var nonce = frame.AsSpan(4, NonceLen);
        // A fresh random nonce for every frame, because GCM must never reuse a nonce with the same
        // key.
        System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);
        using var gcm = new System.Security.Cryptography.AesGcm(key, TagLen);
        // The label passed as associated data ties the frame to an id and a direction. A frame
        // sealed for one direction fails authentication when opened with the other.
        gcm.Encrypt(nonce, pt, frame.AsSpan(4 + NonceLen, pt.Length),
            frame.AsSpan(4 + NonceLen + pt.Length, TagLen), Aad(id, dir));
        return frame;
    }
    static int BodyLength(ReadOnlySpan<byte> header)
    {
        // The length is read as unsigned, so a prefix with the high bit set becomes a large value
        // and is rejected here rather than turning negative.
        uint length = BinaryPrimitives.ReadUInt32BigEndian(header);
        if (length > MaxFrame) throw new LoginBillingException("frame_too_long");
        return (int)length;
    }
    internal static string OpenFrame(byte[] key, string id, string dir, byte[] frame)
    {
        if (frame.Length < 4) throw new LoginBillingException("sealed_invalid");
        int length = BodyLength(frame);
        // The frame must hold exactly one body with no trailing bytes. Short or padded input is
        // reported as "sealed_invalid" before any decryption.
        if (frame.Length != 4 + length) throw new LoginBillingException("sealed_invalid");
        return Open(key, id, dir, frame.AsSpan(4));
    }
    internal static async Task<string> ReadFrameAsync(Stream s, byte[] key, string id,
        string dir, CancellationToken ct)
    {
        var header = new byte[4];
        await s.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        // The length is validated before the buffer is allocated, so a peer can force at most
        // 16384 bytes per frame. ReadExactlyAsync throws if the stream ends early.
        var body = new byte[BodyLength(header)];
        await s.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return Open(key, id, dir, body);
    }
    internal static string Open(byte[] key, string id, string dir, ReadOnlySpan<byte> body)
    {
        // An empty plaintext is allowed, since a 28-byte body holds only a nonce and a tag.
        if (body.Length < NonceLen + TagLen) throw new LoginBillingException("sealed_invalid");
        var pt = new byte[body.Length - NonceLen - TagLen];
        try
        {
            using var gcm = new System.Security.Cryptography.AesGcm(key, TagLen);
            // Splits the body into nonce (first 12 bytes), ciphertext (the middle) and tag (last
            // 16 bytes). Decrypt throws if the key, the id/direction label or any byte does not
            // match.
            gcm.Decrypt(body[..NonceLen], body[NonceLen..^TagLen], body[^TagLen..], pt,
                Aad(id, dir));
            return Encoding.UTF8.GetString(pt);
        }
        catch (System.Security.Cryptography.CryptographicException) { throw new LoginBillingException("sealed_invalid"); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(pt); }
    }
    static byte[] Aad(string id, string dir) =>
        Encoding.UTF8.GetBytes($"lbl2|{id}|{dir}");
    internal static bool AppIdFits(string appId) => JoinAppId.IsMatch(appId);

    /// <summary>
    /// Falls back to the bare QR text when the app id is missing or invalid, so callers always get
    /// something they can pass to ParseQr.
    /// </summary>
    internal static string JoinLink(string? appId, string qr) =>
        appId != null && JoinAppId.IsMatch(appId)
            ? $"{JoinPrefix}{appId}#{qr}"
            : qr;
    internal const string JoinPrefix = "https://login-billing.example/join/";
    internal static string MakeQr(string id, byte[] key,
        IEnumerable<IPAddress> addresses, int port, string? hash)
    {
        // Short JSON keys keep the QR small: version, id, base64url key, addresses, port and, when
        // given, the hash.
        var o = new System.Text.Json.Nodes.JsonObject
        {
            ["v"] = 1, ["id"] = id,
            ["k"] = System.Buffers.Text.Base64Url.EncodeToString(key),
            ["a"] = new System.Text.Json.Nodes.JsonArray(
                addresses.Select(a => (System.Text.Json.Nodes.JsonNode)a.ToString()).ToArray()),
            ["p"] = port,
        };
        if (hash is not null) o["h"] = hash;
        return QrPrefix + System.Buffers.Text.Base64Url.EncodeToString(
            Encoding.UTF8.GetBytes(o.ToJsonString()));
    }
    internal static QrData ParseQr(string qr)
    {
        try
        {
            // A join link is unwrapped to its fragment first, so ParseQr accepts either a full
            // join link or a bare QR string.
            if (qr.StartsWith(JoinPrefix, StringComparison.Ordinal))
            {
                var rest = qr[JoinPrefix.Length..];
                int at = rest.IndexOf('#');
                if (at < 0 || !JoinAppId.IsMatch(rest[..at])) throw new FormatException();
                qr = rest[(at + 1)..];
            }
            if (!qr.StartsWith(QrPrefix, StringComparison.Ordinal))
                throw new FormatException();
            var json = System.Text.Json.Nodes.JsonNode.Parse(
                System.Buffers.Text.Base64Url.DecodeFromChars(qr.AsSpan(QrPrefix.Length)))!
                .AsObject();
            return FromJson(json, true);
        }
        catch (Exception ex) when (LocalProofs.IsBadInput(ex) || ex is NullReferenceException)
        {
            throw new LoginBillingException("qr_invalid");
        }
    }
    static QrData FromJson(System.Text.Json.Nodes.JsonObject o, bool withHash)
    {
        string id = o["id"]!.GetValue<string>();
        var key = System.Buffers.Text.Base64Url.DecodeFromChars(o["k"]!.GetValue<string>());
        int port = o["p"]!.GetValue<int>();
        var parsed = o["a"]!.AsArray().Select(a => a!.GetValue<string>()).ToList();
        // Code payloads pass false, so any "h" field they carry is ignored.
        string? hash = withHash ? o["h"]?.GetValue<string>() : null;
        var addresses = parsed.Select(a =>
        {
            if (!IPAddress.TryParse(a, out var ip) ||
                !ip.ToString().Equals(a, StringComparison.OrdinalIgnoreCase) ||
                !IsPrivate(ip)) throw new FormatException();
            return ip;
        }).ToList();
        // Also required: version 1, an id that decodes to 16 bytes, a 16-byte key, a port from 1
        // to 65535, one to four addresses, and a hash that decodes to 32 bytes if present.
        if (o["v"]!.GetValue<int>() != 1 ||
            System.Buffers.Text.Base64Url.DecodeFromChars(id.AsSpan()).Length != TagLen ||
            key.Length != 16 || port < 1 || port > 65535 ||
            addresses.Count < 1 || addresses.Count > 4 ||
            (hash != null && System.Buffers.Text.Base64Url.DecodeFromChars(hash.AsSpan()).Length != 32))
            throw new FormatException();
        return new QrData(id, key, addresses, port, hash);
    }

    /// <summary>
    /// Checks that the text is a join link with a valid app id and a fragment that starts with the
    /// given prefix, then returns what follows that prefix. Anything else throws FormatException.
    /// </summary>
    static string JoinFragment(string text, string prefix)
    {
        if (!text.StartsWith(JoinPrefix, StringComparison.Ordinal)) throw new FormatException();
        var rest = text[JoinPrefix.Length..];
        int at = rest.IndexOf('#');
        if (at < 0 || !JoinAppId.IsMatch(rest[..at]) || !rest[(at + 1)..].StartsWith(prefix,
            StringComparison.Ordinal)) throw new FormatException();
        return rest[(at + 1 + prefix.Length)..];
    }
    internal static string CodeIdentityNonce(string id, string deviceKey, string role) =>
        LocalProofs.Nonce("lbl2-code", $"{id}|{deviceKey}|{role}");
    internal static string? MakeCode(string? parentAppId, string id, byte[] key,
        IEnumerable<IPAddress> addresses, int port, string token, string? deviceKey,
        string? role, string? wantingAppId)
    {
        // Returns null when no valid parent app id exists, because the code only travels inside a
        // join link.
        if (parentAppId == null || !JoinAppId.IsMatch(parentAppId)) return null;
        var o = new System.Text.Json.Nodes.JsonObject
        {
            ["v"] = 1, ["id"] = id,
            ["k"] = System.Buffers.Text.Base64Url.EncodeToString(key),
            ["a"] = new System.Text.Json.Nodes.JsonArray(
                addresses.Select(a => (System.Text.Json.Nodes.JsonNode)a.ToString()).ToArray()),
            ["p"] = port,
            ["t"] = token,
        };
        // The device key and the role are written only as a pair. ParseCode rejects a code that
        // carries just one of them.
        if (deviceKey != null && role != null)
        {
            o["dk"] = deviceKey;
            o["r"] = role;
        }
        // The identity nonce deliberately does not include wanting app id.
        if (wantingAppId != null && JoinAppId.IsMatch(wantingAppId))
            o["w"] = wantingAppId;
        // The app id stays in the whitelist-matching path. The lbc1 sidecar is
        // versioned/tagged like every other join fragment.
        return $"{JoinPrefix}{parentAppId}#{CodePrefix}" + System.Buffers.Text.Base64Url.EncodeToString(
            Encoding.UTF8.GetBytes(o.ToJsonString()));
    }

    /// <summary>
    /// Holds the six dot-separated fields of a browser fragment exactly as they appear in the text.
    /// </summary>
    internal sealed record BrowserQr(
        string Id, string Key, string Provider, string Exp, string S, string Token);

    // Browser/native send lbw1 in a fragment. The nested P-256
    // validation is the same wire.mjs rule as QR/code/return validation.
    internal static BrowserQr ParseBrowserQr(string qr)
    {
        try
        {
            if (!qr.StartsWith(JoinPrefix, StringComparison.Ordinal))
                throw new FormatException();
            var rest = qr[JoinPrefix.Length..];
            int at = rest.IndexOf('#');
            if (at < 0 || !JoinAppId.IsMatch(rest[..at]) ||
                !rest[(at + 1)..].StartsWith("lbw1:", StringComparison.Ordinal))
                throw new FormatException();
        // A limit of 6 keeps every dot after the fifth inside the last field, so a token with its
        // own dots stays whole for IsJwtShape.
        var f = rest[(at + 6)..].Split('.', 6);
        // The first field must decode to 16 bytes, the second must be a point, the provider must
        // be google or apple, the expiry must be 1 to 15 digits, the fifth field must decode to 64
        // bytes, and the last must have token shape.
        if (f.Length != 6 ||
            Keyholes.Canonical(f[0])?.Length != TagLen ||
            !Keyholes.IsPoint(f[1]) ||
            f[2] != "google" && f[2] != "apple" ||
            !ConsentExp.IsMatch(f[3]) ||
            Keyholes.Canonical(f[4])?.Length != 64 ||
            !IsJwtShape(f[5]))
            throw new FormatException();
        RequireOnCurve(Keyholes.Canonical(f[1])!);
        return new BrowserQr(f[0], f[1], f[2], f[3], f[4], f[5]);
        }
        catch (Exception ex) when (LocalProofs.IsBadInput(ex) || ex is NullReferenceException)
        {
            throw new LoginBillingException("qr_invalid");
        }
    }

    const string CodePrefix = "lbc1:";
    internal static CodeData ParseCode(string text)
    {
        try
        {
            var json = System.Text.Json.Nodes.JsonNode.Parse(
                System.Buffers.Text.Base64Url.DecodeFromChars(JoinFragment(text, CodePrefix)))!
                .AsObject();
            var q = FromJson(json, false);
            string token = json["t"]!.GetValue<string>();
            string? dk = json["dk"]?.GetValue<string>();
            string? role = json["r"]?.GetValue<string>();
            string? wanting = json["w"]?.GetValue<string>();
            // Rejects a token without token shape, a device key without a role or the reverse, a
            // role other than parent or child, and an invalid wanting app id.
            if (!IsJwtShape(token) || (dk == null) != (role == null) ||
                (dk != null && (!Keyholes.IsPoint(dk) || role != "parent" && role != "child")) ||
                (wanting != null && !JoinAppId.IsMatch(wanting))) throw new FormatException();
            if (dk != null) RequireOnCurve(Keyholes.Canonical(dk)!);
            return new CodeData(q, token, dk, role, wanting);
        }
        catch (Exception ex) when (LocalProofs.IsBadInput(ex) || ex is NullReferenceException)
        { throw new LoginBillingException("qr_invalid"); }
    }
    // Adopt/assert return fragment. The confirmation tag is only 16 bytes; the
    // sealed body's length stays on the normal desktop frame limit.
    const string ReturnPrefix = "lbr1:";
    internal static ReturnData ParseReturn(string text)
    {
        try
        {
            // A return fragment has exactly two parts: a 16-byte confirmation tag and the sealed
            // body.
            var p = JoinFragment(text, ReturnPrefix).Split('.');
            if (p.Length != 2 || Keyholes.Canonical(p[0])?.Length != TagLen) throw new FormatException();
            var sealedBody = Keyholes.Canonical(p[1]);
            // The sealed body must hold a nonce and a tag, and fit in MaxFrame bytes.
            if (sealedBody == null || sealedBody.Length < NonceLen + TagLen || sealedBody.Length > MaxFrame) throw new FormatException();
            return new ReturnData(p[0], sealedBody);
        }
        catch (Exception ex) when (LocalProofs.IsBadInput(ex) || ex is NullReferenceException)
        { throw new LoginBillingException("qr_invalid"); }
    }
    /// <summary>
    /// Checks shape only: three non-empty dot-separated parts. "a.b.c" passes, but "a..c" and "a.b"
    /// do not. No signature or content is verified.
    /// </summary>
    static bool IsJwtShape(string token)
    {
        var p = token.Split('.');
        return p.Length == 3 && p.All(x => x.Length > 0);
    }
    /// <summary>
    /// Takes X from bytes 1 to 32 and Y from the rest. Creating the P-256 key throws when the point
    /// is not on the curve, and the key itself is thrown away.
    /// </summary>
    static void RequireOnCurve(byte[] p)
    {
        // A key may be canonical base64url and still invalid as an EC point.
        using var _ = System.Security.Cryptography.ECDsa.Create(new System.Security.Cryptography.ECParameters
        {
            Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256,
            Q = new() { X = p[1..33], Y = p[33..] },
        });
    }

    // iOS UDP/multicast may be suppressed before the peer can answer, so this
    // preserves route/reachable candidates in the QR for cross-device
    // connect-back. Private scope is never widened here. Virtual-looking names
    // only sort last; they are not removed.
    internal static IReadOnlyList<IPAddress> ByReach(
        IEnumerable<(IPAddress ip, string name)> found, IReadOnlySet<IPAddress> route)
    {
        // Sorts addresses on the route first, then names without a virtual prefix, then IPv4
        // before IPv6. Only the order changes, so every private address found stays in the list.
        return found.OrderBy(f => route.Contains(f.ip) ? 0 : 1)
            .ThenBy(f => VirtualInterfaces.Any(v =>
                f.name.StartsWith(v, StringComparison.Ordinal)) ? 1 : 0)
            .ThenBy(f => f.ip.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
            .Select(f => f.ip).Distinct().ToList();
    }
    /// <summary>
    /// Matched as case-sensitive prefixes of interface names, so an interface named "Docker0" would
    /// not count as virtual.
    /// </summary>
    internal static readonly string[] VirtualInterfaces =
    {
        "docker", "br-", "veth", "virbr", "vmnet", "vboxnet", "bridge",
        "tun", "tap", "utun",
    };
    internal static IReadOnlySet<IPAddress> RouteAddresses()
    {
        var result = new HashSet<IPAddress>();
        // Connecting a UDP socket sends nothing; it makes the OS choose the local address it would
        // route through. That address is recorded once for each address family.
        foreach (string target in new[] { "8.8.8.8", "2001:4860:4860::8888" })
        {
            try
            {
                using var socket = new Socket(
                    IPAddress.Parse(target).AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                socket.Connect(IPAddress.Parse(target), 9);
                if (socket.LocalEndPoint is IPEndPoint endpoint &&
                    !endpoint.Address.Equals(IPAddress.Any) &&
                    !endpoint.Address.Equals(IPAddress.IPv6Any))
                    result.Add(endpoint.Address);
            }
            catch (SocketException) { }
        }
        return result;
    }
    /// <summary>
    /// Keeps only private addresses, removes duplicates, and puts IPv4 addresses first with a
    /// stable sort.
    /// </summary>
    internal static IReadOnlyList<IPAddress> Private(IEnumerable<IPAddress> all) =>
        all.Where(IsPrivate).Distinct()
            .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
            .ToList();

    internal static bool IsPrivate(IPAddress a)
    {
        switch (a.AddressFamily)
        {
            case AddressFamily.InterNetwork:
                {
                    var b = a.GetAddressBytes();
                    if (b == null || b.Length < 1) return false;
                    byte first = b[0];
                    if (first == 10) return true;
                    if (b.Length < 2) return false;
                    return first switch
                    {
                        172 when b[1] >= 16 && b[1] <= 31 => true,
                        192 when b[1] == 168 => true,
                        _ => false,
                    };
                }
            case AddressFamily.InterNetworkV6:
                return (a.GetAddressBytes()[0] & 0xfe) == 0xfc;
            default:
                return false;
        }
    }

    /// <summary>
    /// Gathers private unicast addresses from interfaces that are up and not loopback, tagged with
    /// the interface name, then ranks them against the current route addresses.
    /// </summary>
    internal static IReadOnlyList<IPAddress> PrivateAddresses() =>
        ByReach(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        n.NetworkInterfaceType !=
                        System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses
                .Where(u => IsPrivate(u.Address)).Select(u => (u.Address, n.Name))),
            RouteAddresses());
}
