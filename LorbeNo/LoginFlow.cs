/*
 * Tracks the sign-in and admission state and exposes the QR text, bound code, busy flag and
 * failure for display. Each admission runs on the thread pool under its own cancellation source,
 * and starting a new one cancels the previous one so that its late failure stays silent. Shared
 * fields change only under gate, and Changed is raised after the lock is released. Set replaces
 * all display fields at once, so a code or failure from an earlier request never survives into a
 * new state.
 */
using Jallevan.LoginBilling.Desktop;

namespace LorbeNo;
/// <summary>入口の状態を管理し、直前の番号依頼を他の状態に残しません。</summary>
internal sealed class LoginFlow
{
    private readonly ILoginPlatform platform;
    private CancellationTokenSource? admissionLife;
    private IAdmission? current;
    private string? provider;
    private readonly object gate = new();
    internal LoginFlow(ILoginPlatform platform)
    {
        this.platform = platform;
        // The flow starts as NotAdmitted only when the platform reports both a signed-in provider
        // and a key; otherwise it starts as SignedOut.
        State = platform.SignedInProvider is not null && platform.HasKey
            ? LoginState.NotAdmitted : LoginState.SignedOut;
    }
    internal LoginState State { get; private set; }
    internal string? Qr { get; private set; }
    internal string? Code { get; private set; }
    internal bool Busy { get; private set; }
    internal string? Failure { get; private set; }
    internal event Action? Changed;
    private void Set(LoginState state, string? qr = null, string? failure = null, string? code = null)
    {
        // A call without a QR also drops the current admission, which makes MakeCodeAsync stop
        // issuing codes once the flow is admitted or has failed.
        lock (gate) { State = state; Qr = qr; Code = code; Failure = failure; Busy = false; if (qr is null) current = null; }
        Changed?.Invoke();
    }
    /// <summary>
    /// The admission is started without being awaited, so the returned task is already complete and
    /// progress is reported only through Changed.
    /// </summary>
    internal Task SignInAsync(string provider, CancellationToken ct = default)
    {
        lock (gate) this.provider = provider;
        Set(LoginState.NotAdmitted);
        _ = RunAdmissionAsync(fromSignIn: true);
        return Task.CompletedTask;
    }
    internal void MarkNotAdmitted()
    {
        // This has an effect only when the flow is Admitted; in any other state the call does
        // nothing.
        lock (gate) { if (State != LoginState.Admitted) return; }
        Set(LoginState.NotAdmitted, failure: "not_signed_in");
    }
    internal Task RenewAsync()
    {
        // A renewal starts only from NotAdmitted while no admission is in progress.
        lock (gate) if (State != LoginState.NotAdmitted || Busy) return Task.CompletedTask;
        _ = RunAdmissionAsync(fromSignIn: false);
        return Task.CompletedTask;
    }
    internal Task RunAdmissionAsync(bool fromSignIn = false)
    {
        CancellationToken ct;
        lock (gate)
        {
            // Cancelling the previous source makes that run leave through its cancellation checks
            // instead of overwriting the new state.
            admissionLife?.Cancel();
            admissionLife = new CancellationTokenSource();
            ct = admissionLife.Token;
            Busy = true;
            Failure = null;
        }
        Changed?.Invoke();
        return Task.Run(async () =>
        {
            try
            {
                // The provider from the last SignInAsync wins over the platform's one; if neither
                // exists, signin_required leads to SignedOut below.
                var chosenProvider = provider ?? platform.SignedInProvider ?? throw new LoginBillingException("signin_required");
                using var admission = await platform.BeginAdmissionAsync(chosenProvider, ct);
                lock (gate) current = admission;
                Set(LoginState.NotAdmitted, qr: admission.Qr);
                // While this waits, the QR set above stays visible and MakeCodeAsync can use
                // current.
                await admission.AdmitAsync(ct);
                Set(LoginState.Admitted);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception exception)
            {
                if (ct.IsCancellationRequested) return;
                // Any other failure, such as a broken connection, is shown by its message.
                var code = exception is LoginBillingException known ? known.Code : exception.Message;
                // signin_required always signs out. For example, a connection error during sign-in
                // before any QR appeared gives SignedOut, while request_expired in the same
                // situation, or any code during a renewal, keeps NotAdmitted with the failure
                // shown.
                var signedOut = code == "signin_required" ||
                                (fromSignIn && Qr is null && code
                                    is not ("request_expired" or "request_gone"));
                if (signedOut) Set(LoginState.SignedOut, failure: code);
                else Set(LoginState.NotAdmitted, failure: code);
            }
        });
    }
    /// <summary>
    /// The admission and its token are captured under the lock, and the await happens outside it so
    /// that other calls are not blocked.
    /// </summary>
    internal async Task MakeCodeAsync()
    {
        IAdmission admission;
        CancellationToken ct;
        lock (gate)
        {
            if (State != LoginState.NotAdmitted || current is null) return;
            admission = current;
            ct = admissionLife!.Token;
        }
        var code = await admission.BoundCodeAsync(ct);
        lock (gate)
        {
            // The code is discarded if the admission was cancelled, the state moved on or a
            // different admission became current while it was being made, so a stale code is never
            // shown.
            if (ct.IsCancellationRequested || State != LoginState.NotAdmitted ||
                !ReferenceEquals(current, admission)) return;
            Code = code;
        }
        Changed?.Invoke();
    }
    internal async Task SignOutAsync(CancellationToken ct = default)
    {
        // The running admission is cancelled first so that its failure is swallowed, and SignedOut
        // is set even if the platform's sign-out throws.
        lock (gate) admissionLife?.Cancel();
        try { await platform.SignOutAsync(ct); }
        finally { Set(LoginState.SignedOut); }
    }
}

/// <summary>
/// Adapts a LocalRequest to IAdmission; admitting is delegated to the supplied function, and
/// Dispose disposes the request.
/// </summary>
internal sealed class AdmissionRequest(LocalRequest request, Func<LocalRequest, CancellationToken, Task> admit) : IAdmission
{
    public string Qr => request.Qr;
    public Task<string> BoundCodeAsync(CancellationToken ct) => request.BoundCodeAsync(ct);
    public DateTimeOffset ExpiresAt => request.ExpiresAt;
    public Task AdmitAsync(CancellationToken ct) => admit(request, ct);
    public void Dispose() => request.Dispose();
}
