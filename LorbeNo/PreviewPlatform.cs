/*
 * Supplies a login platform with no signed-in provider and no key. Its admissions give fixed
 * generated QR and code text, then either fail at once as expired or wait until cancelled.
 */
using Jallevan.LoginBilling.Desktop;

namespace LorbeNo;

internal sealed class PreviewPlatform(bool expired = false) : ILoginPlatform {
  public string? SignedInProvider => null;
  public bool HasKey => false;
  public Task<IAdmission> BeginAdmissionAsync(string provider, CancellationToken ct) =>
    Task.FromResult<IAdmission>(new PreviewAdmission(expired));
  public Task SignOutAsync(CancellationToken ct) => Task.CompletedTask;

  private sealed class PreviewAdmission(bool expired) : IAdmission {
    public string Qr => "https://login-billing.example/join/lorbeno#lbq4:"
      + Filler(280);
    public Task<string> BoundCodeAsync(CancellationToken ct) =>
      Task.FromResult("lbc1:" + Filler(325));
    /// <summary>
    /// Joins length/40+1 copies of the text and cuts the result to length, so 280 gives 8 copies
    /// trimmed to 280 characters.
    /// </summary>
    private static string Filler(int length) =>
      string.Concat(Enumerable.Repeat(
        "Zm9yLXByZXZpZXctb25seS1ub3QtYS1yZWFsLWNvZGUt", length / 40 + 1))[..length];
    /// <summary>
    /// Recomputed on every read, so the expiry keeps moving ten minutes past now.
    /// </summary>
    public DateTimeOffset ExpiresAt => DateTimeOffset.UtcNow.AddMinutes(10);
    /// <summary>
    /// When expired is set, the task faults with request_expired; otherwise it never completes by
    /// itself and ends only when ct cancels it.
    /// </summary>
    public Task AdmitAsync(CancellationToken ct) => expired
      ? Task.FromException(new LoginBillingException("request_expired"))
      : Task.Delay(Timeout.Infinite, ct);
    public void Dispose() { }
  }
}
