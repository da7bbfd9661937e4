using System.Security.Cryptography;
using Jallevan.LoginBilling.Desktop;
using Xunit;

namespace LorbeNo.Tests;

public class LibraryRuleTests
{
    static string? Code(Action act)
    {
        try { act(); return null; }
        catch (LoginBillingException e) { return e.Code; }
    }

    static string Tamper(string jws) => jws[..^4] + (jws.EndsWith("AAAA") ? "BBBB" : "AAAA");

    [Theory]
    [InlineData("", null)]
    [InlineData("bundle", "not_this_app")]
    [InlineData("product", "product_unknown")]
    [InlineData("revoked", "revoked")]
    [InlineData("sandbox", "sandbox_refused")]
    [InlineData("expiry", "ended")]
    [InlineData("signature", "proof_invalid")]
    public void AppleProofPassesOnlyForThisAppUnrevokedAndRunning(string change, string? code)
    {
        var p = LibraryKit.AppleClaims();
        switch (change)
        {
            case "bundle": p["bundleId"] = "app.other"; break;
            case "product": p["productId"] = "gold"; break;
            case "revoked": p["revocationDate"] = p["signedDate"]!.GetValue<long>(); break;
            case "sandbox": p["environment"] = "Sandbox"; break;
            case "expiry": p["expiresDate"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); break;
        }
        var jws = LibraryKit.AppleJws(p);
        if (change == "signature") jws = Tamper(jws);
        Assert.Equal(code, Code(() => Assert.Equal("pro", LocalProofs.VerifyAppleTransaction(jws, LibraryKit.AppleRules, DateTimeOffset.UtcNow).ProductId)));
    }

    [Fact]
    public void AppleProofNeedsTheTrustedRoot()
    {
        // Without Roots the pinned Apple root is the only anchor, which never signed the test chain.
        var rules = LibraryKit.AppleRules with { Roots = null };
        Assert.Equal("proof_invalid", Code(() => LocalProofs.VerifyAppleTransaction(LibraryKit.AppleJws(LibraryKit.AppleClaims()), rules, DateTimeOffset.UtcNow)));
    }

    [Theory]
    [InlineData("", null)]
    [InlineData("package", "not_this_app")]
    [InlineData("product", "product_unknown")]
    [InlineData("state", "not_paid")]
    [InlineData("signature", "proof_invalid")]
    public void PlayPurchasePassesOnlySignedPaidAndKnown(string change, string? code)
    {
        var (data, sig) = change switch
        {
            "package" => LibraryKit.Purchase(package: "app.other"),
            "product" => LibraryKit.Purchase("gold"),
            "state" => LibraryKit.Purchase(state: 1),
            _ => LibraryKit.Purchase(),
        };
        if (change == "signature") sig = LibraryKit.Purchase(state: 1).Sig;
        Assert.Equal(code, Code(() => Assert.Equal("pro", LocalProofs.VerifyPlayPurchase(data, sig, LibraryKit.Play).ProductId)));
    }

    [Theory]
    [InlineData("", null)]
    [InlineData("signature", "request_invalid")]
    [InlineData("kid", "request_invalid")]
    [InlineData("issuer", "request_invalid")]
    [InlineData("audience", "request_invalid")]
    [InlineData("expiry", "request_invalid")]
    [InlineData("nonce", "request_invalid")]
    [InlineData("sub", "request_invalid")]
    public void IdentityTokenPassesOnlyForItsProviderAudienceNonceAndTime(string change, string? code)
    {
        var claims = LibraryKit.Claims(change == "sub" ? "" : "u1", "n1", change == "audience" ? "other" : "client");
        if (change == "expiry") claims["exp"] = LibraryKit.NowS;
        var token = LibraryKit.Token(claims, change == "kid" ? "k2" : "k1");
        if (change == "signature") token = Tamper(token);
        var provider = change == "issuer" ? "apple" : "google";
        var nonce = change == "nonce" ? "n2" : "n1";
        Assert.Equal(code, Code(() => Assert.Equal("u1", LocalProofs.VerifyIdentityToken(token, provider, LibraryKit.Jwks(), ["client"], nonce, DateTimeOffset.UtcNow).Sub)));
    }

    [Fact]
    public void FrameOpensOnlyUnderItsIdAndDirection()
    {
        var key = RandomNumberGenerator.GetBytes(16);
        var frame = LocalWire.Seal(key, "id1", "reply", "{\"v\":1}");
        Assert.Equal("{\"v\":1}", LocalWire.OpenFrame(key, "id1", "reply", frame));
        Assert.Equal("sealed_invalid", Code(() => LocalWire.OpenFrame(key, "id2", "reply", frame)));
        Assert.Equal("sealed_invalid", Code(() => LocalWire.OpenFrame(key, "id1", "hello", frame)));
    }

    [Fact]
    public void AddCountsOnlySignedBySignerForThisApp()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var child = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = Keyholes.PublicKey(child);
        var add = new Add(key, "child", 1000, Keyholes.PublicKey(signer), Keyholes.Sign(signer, Keyholes.AddText("app", key, "child", 1000)));
        Assert.True(Keyholes.VerifyAdd("app", add));
        Assert.False(Keyholes.VerifyAdd("other", add));
        Assert.False(Keyholes.VerifyAdd("app", add with { Role = "parent" }));
        Assert.False(Keyholes.VerifyAdd("app", add with { Signer = key }));
    }
}
