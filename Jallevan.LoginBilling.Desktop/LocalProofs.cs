/*
 * Verifies three kinds of proof: App Store signed transactions, Google Play signed purchase data,
 * and provider identity tokens. Each public verifier hands off to a private worker. Exceptions
 * that match IsBadInput become a LoginBillingException with one fixed code, and failed business
 * rules raise their own codes. Split breaks a compact JWS/JWT into parsed header and payload, the
 * exact signing input and the raw signature. Apple and IdentityProvider both use it. For Apple
 * proofs, the x5c chain is checked first, then the ES256 signature, then the payload rules.
 */
using System.Buffers.Text;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace Jallevan.LoginBilling.Desktop;

public static partial class LocalProofs
{
    /// <summary>
    /// Root() uses this anchor when AppleRules.Roots is null.
    /// </summary>
    internal const string AppleRootG3Pem = "-----BEGIN CERTIFICATE-----\nMIICQzCCAcmgAwIBAgIILcX8iNLFS5UwCgYIKoZIzj0EAwMwZzEbMBkGA1UEAwwS\nQXBwbGUgUm9vdCBDQSAtIEczMSYwJAYDVQQLDB1BcHBsZSBDZXJ0aWZpY2F0aW9u\nIEF1dGhvcml0eTETMBEGA1UECgwKQXBwbGUgSW5jLjELMAkGA1UEBhMCVVMwHhcN\nMTQwNDMwMTgxOTA2WhcNMzkwNDMwMTgxOTA2WjBnMRswGQYDVQQDDBJBcHBsZSBS\nb290IENBIC0gRzMxJjAkBgNVBAsMHUFwcGxlIENlcnRpZmljYXRpb24gQXV0aG9y\naXR5MRMwEQYDVQQKDApBcHBsZSBJbmMuMQswCQYDVQQGEwJVUzB2MBAGByqGSM49\nAgEGBSuBBAAiA2IABJjpLz1AcqTtkyJygRMc3RCV8cWjTnHcFBbZDuWmBSp3ZHtf\nTjjTuxxEtX/1H7YyYl3J6YRbTzBPEVoA/VhYDKX1DyxNB0cTddqXl5dvMVztK517\nIDvYuVTZXpmkOlEKMaNCMEAwHQYDVR0OBBYEFLuw3qFYM4iapIqZ3r6966/ayySr\nMA8GA1UdEwEB/wQFMAMBAf8wDgYDVR0PAQH/BAQDAgEGMAoGCCqGSM49BAMDA2gA\nMGUCMQCD6cHEFl4aXTQY2e3v9GwOAEZLuN+yRhHFD/3meoyhpmvOwgPUnPWTxnS4\nat+qIxUCMG1mihDK1A3UT82NQz60imOlM27jbdoXt2QfyFMm+YhidDkLF1vLUagM\n6BgD56KyKA==\n-----END CERTIFICATE-----";

    /// <summary>
    /// VerifyAppleChain requires this extension on the leaf and the next one on the intermediate,
    /// so a chain that builds but lacks either is rejected.
    /// </summary>
    private const string AppleLeafOid = "1.2.840.113635.100.6.11.1";
    private const string AppleIntermediateOid = "1.2.840.113635.100.6.2.1";

    /// <summary>
    /// Deterministic: SHA-256 over the UTF-8 of prefix + "|" + id, base64url-encoded without
    /// padding, so the 32-byte hash always becomes 43 characters.
    /// </summary>
    public static string Nonce(string prefix, string id) => Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(prefix + "|" + id)));

    // JWS must use an x5c chain, ES256, and bundle/product/expiry/revocation/environment rules.
    public static AppleTransaction VerifyAppleTransaction(string jws, AppleRules rules, DateTimeOffset now)
    {
        // Only exceptions matched by IsBadInput are remapped to proof_invalid; other exceptions
        // are not caught here.
        try { return Apple(jws, rules, now); }
        catch (Exception e) when (IsBadInput(e)) { throw new LoginBillingException("proof_invalid"); }
    }

    // RSA SHA1 over the raw signed data string; purchaseState 0 only.
    public static PlayPurchase VerifyPlayPurchase(string data, string signature, PlayRules rules)
    {
        // Malformed base64, a bad key or bad JSON become proof_invalid, the same as a wrong
        // signature.
        try { return Play(data, signature, rules); }
        catch (Exception e) when (IsBadInput(e)) { throw new LoginBillingException("proof_invalid"); }
    }

    // Identity tokens are checked against the provider's JWKS, an audience allowlist and the expected nonce.
    public static IdentityClaims VerifyIdentityToken(string token, string provider, JsonNode jwks, IReadOnlyList<string> audiences, string expectedNonce, DateTimeOffset now)
    {
        // Identity failures report request_invalid rather than proof_invalid.
        try { return Identity(token, provider, jwks, audiences, expectedNonce, now); }
        catch (Exception e) when (IsBadInput(e)) { throw new LoginBillingException("request_invalid"); }
    }

    // Bad/unknown issuer means caller error, not provider mismatch.
    internal static string IdentityProvider(string token)
    {
        try
        {
            // Reads iss without checking any signature, only to route the token; the Google issuer
            // is accepted with or without the https scheme, and a missing or other issuer throws.
            return Split(token, "request_invalid").Payload["iss"]?.GetValue<string?>() switch
            {
                "https://appleid.apple.com" => "apple",
                "https://accounts.google.com" or "accounts.google.com" => "google",
                _ => throw Invalid("request_invalid")
            };
        }
        catch (Exception e) when (IsBadInput(e)) { throw Invalid("request_invalid"); }
    }

    /// <summary>
    /// Covers what malformed input produces here: bad base64 (FormatException), a wrong JSON kind
    /// in GetValue (InvalidOperationException), and missing fields dereferenced through '!'
    /// (NullReferenceException).
    /// </summary>
    internal static bool IsBadInput(Exception e) => e is FormatException or JsonException or InvalidOperationException or
        InvalidCastException or ArgumentException or CryptographicException or NullReferenceException;

    // A valid proof must be this app, known product, unrevoked, unexpired, correct environment.
    private static AppleTransaction Apple(string jws, AppleRules rules, DateTimeOffset now)
    {
        var (head, p, signingInput, signature) = Split(jws);
        // x5c must hold exactly leaf, intermediate and root, in that order.
        if (head["alg"]?.GetValue<string>() != "ES256" || head["x5c"] is not JsonArray chain || chain.Count != 3)
            throw Invalid();
        // The chain is validated at the payload's signedDate, not at now, so certificates are
        // judged as of signing; GetECDsaPublicKey yields null for a non-EC leaf, which is
        // rejected.
        using var key = VerifyAppleChain(chain.Select(c => Convert.FromBase64String(c!.GetValue<string>())).ToArray(), rules.Roots, DateTimeOffset.FromUnixTimeMilliseconds(p["signedDate"]!.GetValue<long>())).GetECDsaPublicKey() ?? throw Invalid();
        // The JWS signing input is the ASCII text "header.payload", and ES256 signatures are raw
        // r||s (P1363), not DER.
        if (!key.VerifyData(Encoding.ASCII.GetBytes(signingInput), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw Invalid();
        if (!rules.BundleIds.Contains(p["bundleId"]!.GetValue<string>())) throw new LoginBillingException("not_this_app");
        var product = p["productId"]!.GetValue<string>();
        if (!rules.Products.Contains(product)) throw new LoginBillingException("product_unknown");
        if (p["revocationDate"] is not null) throw new LoginBillingException("revoked");
        // A missing expiresDate gives null, and the lifted comparison null <= now is false, so
        // non-expiring transactions pass; expiresDate 1000 with now later throws ended.
        var expires = p["expiresDate"]?.GetValue<long>() is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : (DateTimeOffset?)null;
        if (expires <= now) throw new LoginBillingException("ended");
        var environment = p["environment"]!.GetValue<string>();
        // Sandbox passes only when rules.Sandbox is set, otherwise sandbox_refused; any value
        // besides Sandbox or Production is proof_invalid.
        if (environment == "Sandbox" ? !rules.Sandbox : environment != "Production") throw new LoginBillingException(environment == "Sandbox" ? "sandbox_refused" : "proof_invalid");
        return new AppleTransaction(product, expires, p["originalTransactionId"]!.GetValue<string>());
    }

    // Apple signed transactions carry an x5c leaf and intermediate; the root is the pinned G3 root (PEM above) unless the rules supply roots.
    internal static X509Certificate2 VerifyAppleChain(IReadOnlyList<byte[]> x5c, X509Certificate2Collection? roots, DateTimeOffset at)
    {
        // Rechecked because this internal method takes the chain directly.
        if (x5c.Count != 3) throw Invalid();
        var certs = x5c.Select(d => X509CertificateLoader.LoadCertificate(d)).ToArray();
        using var chain = new X509Chain();
        var policy = chain.ChainPolicy;
        policy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        // With CustomRootTrust only these roots anchor the chain; the system store is ignored.
        policy.CustomTrustStore.AddRange(roots ?? Root());
        // Only the intermediate is offered as an extra; the x5c root is not trusted by itself and
        // must match an anchor.
        policy.ExtraStore.Add(certs[1]);
        policy.VerificationTime = at.UtcDateTime;
        // The build stays offline: no revocation lookup and no certificate downloads.
        policy.RevocationMode = X509RevocationMode.NoCheck;
        policy.DisableCertificateDownloads = true;
        // The built chain must have exactly three elements, each byte-equal to the supplied
        // certificate at the same index, so the third x5c entry must be the trusted root itself.
        if (!chain.Build(certs[0]) || chain.ChainElements.Count != 3 || !certs.Select((c, i) => c.RawData.AsSpan().SequenceEqual(chain.ChainElements[i].Certificate.RawData)).All(x => x)) throw Invalid();
        if (certs[0].Extensions[AppleLeafOid] is null || certs[1].Extensions[AppleIntermediateOid] is null) throw Invalid();
        return certs[0];
    }

    // The purchase must be rules.PackageName, a known product, with purchaseState 0.
    private static PlayPurchase Play(string data, string signature, PlayRules rules)
    {
        var sig = Convert.FromBase64String(signature);
        using var key = RSA.Create();
        // PublicKey is base64 DER SubjectPublicKeyInfo.
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(rules.PublicKey), out _);
        // Verifies the exact UTF-8 bytes of data before parsing, so the JSON fields are read only
        // from signed text.
        if (!key.VerifyData(Encoding.UTF8.GetBytes(data), sig, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1)) throw Invalid();
        var p = JsonNode.Parse(data)!;
        if (p["packageName"]?.GetValue<string?>() != rules.PackageName) throw new LoginBillingException("not_this_app");
        // productId, else the first entry of productIds.
        var product = p["productId"]?.GetValue<string?>() ?? p["productIds"]?[0]?.GetValue<string?>();
        if (product is null || !rules.Products.Contains(product)) throw new LoginBillingException("product_unknown");
        // A missing purchaseState gives null, which is not 0, so it is not_paid.
        if (p["purchaseState"]?.GetValue<int>() != 0) throw new LoginBillingException("not_paid");
        return new PlayPurchase(product, p["purchaseToken"]!.GetValue<string>());
    }

    /// <summary>
    /// code lets IdentityProvider report request_invalid for a wrong part count; decode errors
    /// propagate for the caller's filter. The signing input reuses the original encoded text, so
    /// the signature is checked against the exact bytes that were signed.
    /// </summary>
    private static (JsonNode Header, JsonNode Payload, string SigningInput, byte[] Signature) Split(string compact, string code = "proof_invalid")
    {
        var parts = compact.Split('.');
        if (parts.Length != 3) throw Invalid(code);
        return (JsonNode.Parse(Base64Url.DecodeFromChars(parts[0].AsSpan()))!, JsonNode.Parse(Base64Url.DecodeFromChars(parts[1].AsSpan()))!, parts[0] + "." + parts[1], Base64Url.DecodeFromChars(parts[2].AsSpan()));
    }

    private static LoginBillingException Invalid(string code = "proof_invalid") => new(code);
    /// <summary>
    /// Builds a new collection on each call.
    /// </summary>
    private static X509Certificate2Collection Root() => new() { X509Certificate2.CreateFromPem(AppleRootG3Pem) };

}
