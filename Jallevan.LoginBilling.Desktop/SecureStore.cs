/*
 * Keeps the sign-in pass either in memory or in a per-user file, and wraps HTTP calls to one
 * configured origin. FilePassStore serializes a StoredPass to a small JSON object and encrypts it
 * with the Windows data-protection API on Windows; elsewhere it relies on owner-only file modes.
 * It replaces the file through a temporary copy and turns every failure into the neutral
 * pass_store_unavailable code. Wire accepts only an https base URL, or http on a loopback host.
 * Its Send rejects redirects and off-origin responses, caps bodies at 64 KiB and maps transport
 * failures to fixed error codes.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Jallevan.LoginBilling.Desktop;

/// <summary>
/// K is optional and is written to the file only when non-null.
/// </summary>
public sealed record StoredPass(string Pass, string Kind, string? K = null)
{
    // Deliberately omit the credentials; diagnostics must never carry them.
    public override string ToString() => $"StoredPass({Kind})";
}

public sealed class MemoryPassStore : IPassStore
{
    /// <summary>
    /// Held only for the life of the process; Write replaces any earlier pass.
    /// </summary>
    private StoredPass? stored;

    public StoredPass? Read() => stored;
    public void Write(StoredPass pass) => stored = pass;
    public void Delete() => stored = null;
}

public sealed class FilePassStore : IPassStore
{
    /// <summary>
    /// Extra data-protection entropy shared by Protect and Unprotect; changing it makes existing
    /// files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("jallevan-login-billing");
    private readonly string path;

    public FilePassStore(string path) => this.path = path;

    internal string FullPath => Path.GetFullPath(path);

    public static FilePassStore ForApp(string app)
    {
        // %LOCALAPPDATA%\<app>\login-billing\pass on Windows.
        // $XDG_DATA_HOME (or ~/.local/share)/<app>/login-billing/pass on
        // macOS and Linux.
        var local = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg
                ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local", "share");
        return new FilePassStore(Path.Combine(local, app, "login-billing", "pass"));
    }

    public StoredPass? Read()
    {
        // A missing file means no stored pass; only an existing but unreadable or malformed file
        // throws.
        if (!File.Exists(path)) return null;
        try
        {
            var bytes = File.ReadAllBytes(path);
            if (OperatingSystem.IsWindows())
                bytes = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
            // pass and kind must be present strings, or the read fails as pass_store_unavailable;
            // a missing k yields null.
            var document = JsonNode.Parse(bytes)!.AsObject();
            return new StoredPass(document["pass"]!.GetValue<string>(),
                document["kind"]!.GetValue<string>(),
                document["k"]?.GetValue<string>());
        }
        catch (Exception)
        {
            // Never surface the framework message or the file contents; both
            // would otherwise be able to reach diagnostics.
            throw new LoginBillingException("pass_store_unavailable");
        }
    }

    public void Write(StoredPass pass)
    {
        var document = new JsonObject { ["pass"] = pass.Pass, ["kind"] = pass.Kind };
        if (pass.K is not null) document["k"] = pass.K;
        // On non-Windows these plain JSON bytes are what reaches the disk, guarded only by the
        // file mode.
        var bytes = Encoding.UTF8.GetBytes(document.ToJsonString());
        try
        {
            var directory = Path.GetDirectoryName(path)!;
            if (OperatingSystem.IsWindows())
            {
                Directory.CreateDirectory(directory);
                bytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            }
            else
            {
                // The 0700 mode applies only when the directory is created; an existing directory
                // keeps its mode.
                Directory.CreateDirectory(directory,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            // Writing a sibling temp file and moving it over path leaves the previous pass file in
            // place if the write fails partway.
            var temp = path + ".tmp";
            const UnixFileMode userOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            var options = new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
            };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = userOnly;
            using (var stream = new FileStream(temp, options))
            {
                stream.Write(bytes);
                // flushToDisk asks the OS to persist the bytes before the move makes them visible
                // under path.
                stream.Flush(flushToDisk: true);
            }
            // The create mode affects only a newly created file, so this also sets 0600 on a temp
            // file that already existed.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temp, userOnly);
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception)
        {
            // Only the neutral store status crosses the boundary.
            throw new LoginBillingException("pass_store_unavailable");
        }
        finally
        {
            // Zeroes the final byte buffer whether or not the write succeeded.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public void Delete()
    {
        // File.Delete does not throw for a missing file, and a missing directory is caught, so
        // deleting an absent pass succeeds. Other failures map to pass_store_unavailable.
        try { File.Delete(path); }
        catch (DirectoryNotFoundException) { }
        catch (Exception) { throw new LoginBillingException("pass_store_unavailable"); }
    }
}

// Transport seam so tests control responses. 15s timeout. Redirects are
// never followed; only non-redirect responses from the base origin are read.
internal sealed class Wire
{
    /// <summary>
    /// Response bodies larger than 65,536 bytes fail with response_too_large.
    /// </summary>
    private const int MaxBody = 64 * 1024;
    private readonly Uri baseUri;
    private readonly HttpClient http;

    public Wire(string baseUrl, HttpMessageHandler? transport)
    {
        if (!Uri.TryCreate(baseUrl.TrimEnd('/'), UriKind.Absolute, out var parsed))
            throw new LoginBillingException("bad_request");
        // http:// exists for local-only development, never a deployment.
        var loopback = parsed.Host is "localhost" or "127.0.0.1" or "[::1]" or "::1";
        if (parsed.Scheme != "https" && !(parsed.Scheme == "http" && loopback))
            throw new LoginBillingException("bad_request");
        baseUri = parsed;
        // A caller-supplied transport replaces the redirect-disabled handler; the origin check in
        // Send applies either way.
        http = new HttpClient(transport ?? new SocketsHttpHandler { AllowAutoRedirect = false },
                              disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    public bool IsBase(Uri? url) => SameOrigin(baseUri, url);

    internal static bool SameOrigin(Uri sent, Uri? final) =>
        final is not null &&
        Uri.Compare(sent, final, UriComponents.SchemeAndServer, UriFormat.Unescaped,
            StringComparison.OrdinalIgnoreCase) == 0;

    public async Task<(int Status, string Body)> Send(
        string url, HttpMethod method, string? body, string? contentType,
        CancellationToken ct, string? keyHeader = null)
    {
        // url is sent as given; only the response's request URI is checked against the base
        // origin.
        using var request = new HttpRequestMessage(method, url);
        if (keyHeader is not null)
            request.Headers.TryAddWithoutValidation("Login-Billing-Key", keyHeader);
        if (body is not null)
            request.Content = new StringContent(body, Encoding.UTF8, contentType);
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body can be read below
            // in bounded chunks.
            response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            // Reached for any send failure other than caller cancellation, including the 15-second
            // client timeout.
            throw new LoginBillingException("unreachable");
        }
        using (response)
        {
            var status = (int)response.StatusCode;
            // The desktop primitives call only the fixed endpoints derived from
            // base_url. A redirect or an off-origin response fails closed here;
            // its body or Location is never replayed to another origin.
            var accepted = status is < 300 or >= 400 &&
                IsBase(response.RequestMessage?.RequestUri);
            // Any 3xx, or a response whose final request URI is off the base origin, fails with
            // bad_response and its status. 4xx and 5xx pass through, so callers can read their
            // error body.
            if (!accepted)
                throw new LoginBillingException("bad_response", status);
            var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            int read;
            await using (stream)
            {
                var buffer = new MemoryStream();
                var chunk = new byte[8192];
                while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
                {
                    // The check runs before each append, so exactly 65,536 bytes are accepted and
                    // one more byte fails.
                    if (buffer.Length + read > MaxBody)
                        throw new LoginBillingException("response_too_large", status);
                    buffer.Write(chunk, 0, read);
                }
                // Decodes as UTF-8 whatever charset the response declares.
                return (status, Encoding.UTF8.GetString(buffer.ToArray()));
            }
        }
    }

    /// <summary>
    /// Returns the top-level string member named error, or null for invalid JSON, a non-object, a
    /// missing member or a non-string value.
    /// </summary>
    public static string? ErrorCode(string body)
    {
        try { return JsonNode.Parse(body)?["error"]?.GetValue<string>(); }
        catch (Exception) { return null; }
    }
}
