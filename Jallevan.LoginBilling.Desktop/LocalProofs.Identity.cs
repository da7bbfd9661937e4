using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Jallevan.LoginBilling.Desktop;

public static partial class LocalProofs
{
    // RS256 by the header's kid, issuer of the provider, audience, expiry, nonce and subject.
    private static IdentityClaims Identity(string token, string provider, JsonNode jwks, IReadOnlyList<string> audiences, string expectedNonce, DateTimeOffset now)
    {
        var (head, p, signingInput, signature) = Split(token, "request_invalid");
        if (head["alg"]?.GetValue<string>() != "RS256" || head["kid"]?.GetValue<string>() is not { } kid) throw Invalid("request_invalid");
        // Only an RSA key of that kid may check it; a set without it is a rotation this token
        // does not belong to.
        var jwk = jwks["keys"]!.AsArray().FirstOrDefault(k => k?["kid"]?.GetValue<string>() == kid && k["kty"]?.GetValue<string>() == "RSA") ?? throw Invalid("request_invalid");
        using var key = RSA.Create(new RSAParameters
        {
            Modulus = Base64Url.DecodeFromChars(jwk["n"]!.GetValue<string>().AsSpan()),
            Exponent = Base64Url.DecodeFromChars(jwk["e"]!.GetValue<string>().AsSpan()),
        });
        if (!key.VerifyData(Encoding.ASCII.GetBytes(signingInput), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw Invalid("request_invalid");
        if (IdentityProvider(token) != provider) throw Invalid("request_invalid");
        // aud is one string or an array of them; one of them must be ours.
        var aud = p["aud"] is JsonArray many ? many.Select(a => a!.GetValue<string>()).ToArray() : [p["aud"]!.GetValue<string>()];
        if (!aud.Any(audiences.Contains)) throw Invalid("request_invalid");
        // exp is exclusive: at exactly exp the token is spent.
        if (now.ToUnixTimeSeconds() >= p["exp"]!.GetValue<long>()) throw Invalid("request_invalid");
        if (p["nonce"]?.GetValue<string>() != expectedNonce) throw Invalid("request_invalid");
        var sub = p["sub"]!.GetValue<string>();
        if (sub.Length == 0) throw Invalid("request_invalid");
        return new IdentityClaims(sub, p["iat"]!.GetValue<long>());
    }
}
