using System.Security.Cryptography.X509Certificates;

namespace Jallevan.LoginBilling;

/// <summary>What an App Store proof must carry to count for this app.</summary>
/// <param name="Roots">the trusted roots; null means the pinned Apple Root CA - G3.</param>
public sealed record AppleRules(
    IReadOnlyCollection<string> BundleIds,
    IReadOnlyCollection<string> Products,
    bool Sandbox = false,
    X509Certificate2Collection? Roots = null);

/// <summary>What a Google Play purchase must carry to count for this app.</summary>
/// <param name="PublicKey">the app's licensing key: base64 SubjectPublicKeyInfo.</param>
public sealed record PlayRules(string PackageName, string PublicKey, IReadOnlyCollection<string> Products);

/// <summary>A verified App Store transaction; Until is null for a one-time purchase.</summary>
public sealed record AppleTransaction(string ProductId, DateTimeOffset? Until, string OriginalTransactionId);

/// <summary>A verified Google Play purchase.</summary>
public sealed record PlayPurchase(string ProductId, string PurchaseToken);

/// <summary>The claims of a verified ID token that callers read.</summary>
/// <param name="Iat">issued-at, in Unix seconds.</param>
public sealed record IdentityClaims(string Sub, long Iat);
