using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Jallevan.LoginBilling.Desktop;

/// <summary>
/// The device-key signing rules shared by the key routes, the local wire and the adds: P-256
/// public keys as the 65-byte uncompressed point and signatures as P1363 r||s, both in unpadded
/// base64url.
/// </summary>
internal static class Keyholes
{
    /// <summary>87 characters: the base64url of 0x04 || X || Y.</summary>
    internal static string PublicKey(ECDsa key)
    {
        var q = key.ExportParameters(false).Q;
        var point = new byte[65];
        point[0] = 4;
        q.X!.CopyTo(point, 1);
        q.Y!.CopyTo(point, 33);
        return Base64Url.EncodeToString(point);
    }

    /// <summary>
    /// The bytes of strict base64url: no padding, no other alphabet, and no stray trailing bits,
    /// so each value has exactly one spelling. Null otherwise.
    /// </summary>
    internal static byte[]? Canonical(string text)
    {
        if (text.Length % 4 == 1 || text.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))) return null;
        try
        {
            var bytes = Base64Url.DecodeFromChars(text.AsSpan());
            return Base64Url.EncodeToString(bytes) == text ? bytes : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>A canonical uncompressed P-256 point (whether it lies on the curve is the importer's check).</summary>
    internal static bool IsPoint(string text) => Canonical(text) is { Length: 65 } p && p[0] == 4;

    /// <summary>16 random bytes, 22 characters.</summary>
    internal static string NewNonce() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

    /// <summary>Scheme, host and port as a browser names an origin; the default port is left out.</summary>
    internal static string Origin(Uri url) => url.GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// The text a request header signs, one field a line. The body enters as its SHA-256, so the
    /// server checks the bytes it received.
    /// </summary>
    internal static string RequestText(string appId, string pub, string method, string path, ReadOnlySpan<byte> body, string origin, long now, string nonce) =>
        string.Join('\n', "lbk1", appId, pub, method.ToUpperInvariant(), path, Base64Url.EncodeToString(SHA256.HashData(body)), origin, now.ToString(System.Globalization.CultureInfo.InvariantCulture), nonce);

    /// <summary>86 characters: ECDSA P-256 with SHA-256 over the UTF-8 text, as r||s.</summary>
    internal static string Sign(ECDsa key, string text) =>
        Base64Url.EncodeToString(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// <summary>Whether sig is pub's signature over text; any malformed part is false.</summary>
    internal static bool Verify(string pub, string text, string sig)
    {
        if (!IsPoint(pub) || Canonical(sig) is not { Length: 64 } signature) return false;
        var point = Canonical(pub)!;
        try
        {
            using var key = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new() { X = point[1..33], Y = point[33..] },
            });
            return key.VerifyData(Encoding.UTF8.GetBytes(text), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>The Login-Billing-Key header: <c>v1 k=&lt;pub&gt; t=&lt;ms&gt; n=&lt;nonce&gt; s=&lt;sig&gt;</c>.</summary>
    internal static string HeaderValue(string pub, long now, string nonce, string sig) =>
        $"v1 k={pub} t={now.ToString(System.Globalization.CultureInfo.InvariantCulture)} n={nonce} s={sig}";

    /// <summary>
    /// The QR's h: binds the hello the request will send (its token, and its key and role when it
    /// has them), so the other computer can tell the hello belongs to the QR it scanned.
    /// </summary>
    internal static string HelloHash(string token, string? pub, string? role) =>
        LocalProofs.Nonce("lbh1", $"{token}|{pub}|{role}");

    /// <summary>The ID-token nonce of a reply that carries an add: bound to the reply id and the add's signer.</summary>
    internal static string AddNonce(string replyId, string signer) => LocalProofs.Nonce("lbp2-add", $"{replyId}|{signer}");

    /// <summary>The text an add's signer signs: the app id, then the added key, its role and when it was issued.</summary>
    internal static string AddText(string appId, string key, string role, long issued) =>
        string.Join('\n', "lba1", appId, key, role, issued.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>True only when add.S is add.Signer's signature over this app's add text.</summary>
    internal static bool VerifyAdd(string appId, Add add) =>
        Verify(add.Signer, AddText(appId, add.Key, add.Role, add.Issued), add.S);
}
