namespace Jallevan.LoginBilling.Desktop;

/// <summary>Reports a server error, or a request that could not be sent.</summary>
/// <param name="code">a server code, or one of: bad_request, bad_response,
/// key_store_unavailable, no_key.</param>
/// <param name="status">the HTTP status when the server answered.</param>
public sealed class LoginBillingException(string code, int status = 0, string? detail = null)
    : Exception(code)
{
    public string Code { get; } = code;
    /// <summary>
    /// Stays 0 when no answer came, as with no_key or key_store_unavailable.
    /// </summary>
    public int Status { get; } = status;
    public string? Detail { get; } = detail;
}
