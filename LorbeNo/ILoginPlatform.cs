namespace LorbeNo;

/// <summary>
/// What LoginFlow needs from sign-in and the keyhole server, so the flow can run against a stand-in.
/// </summary>
internal interface ILoginPlatform
{
    string? SignedInProvider { get; }
    bool HasKey { get; }
    Task<IAdmission> BeginAdmissionAsync(string provider, CancellationToken ct);
    Task SignOutAsync(CancellationToken ct);
}

/// <summary>
/// One pending request to admit this PC, shown as a QR code until it is admitted or expires.
/// </summary>
internal interface IAdmission : IDisposable
{
    string Qr { get; }
    Task<string> BoundCodeAsync(CancellationToken ct);
    DateTimeOffset ExpiresAt { get; }
    Task AdmitAsync(CancellationToken ct);
}
