// Stand-in for the sign-in services (Google, Apple) and for the browser, for DesktopLocal: its
// transport answers the token and key-set URLs with this stand-in's own RSA key, and its browser
// completes the loopback return with the state and nonce of the authorization URL it is shown.
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class SignInStandIn
{
    const string GoogleAuth = "https://accounts.google.com/o/oauth2/v2/auth";
    const string GoogleToken = "https://oauth2.googleapis.com/token";
    const string GoogleKeys = "https://www.googleapis.com/oauth2/v3/certs";
    const string AppleAuth = "https://appleid.apple.com/auth/authorize";
    const string AppleKeys = "https://appleid.apple.com/auth/keys";
    static readonly HttpClient Browser = new(new SocketsHttpHandler { AllowAutoRedirect = false });

    readonly RSA key = RSA.Create(2048);
    readonly string kid = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(8));
    readonly string googleClientId;
    readonly string? appleServicesId;
    // The codes the browser was sent back with, each taken once at the token URL.
    readonly Dictionary<string, (string RedirectUri, string Challenge, string Nonce, string Sub)> codes = [];

    /// <summary>The account that signs in next.</summary>
    public string Subject { get; set; } = "user-1";

    public SignInStandIn(string googleClientId, string? appleServicesId = null)
    {
        this.googleClientId = googleClientId;
        this.appleServicesId = appleServicesId;
    }

    /// <summary>A transport for DesktopLocal and what shares it: the provider URLs are answered here, any other goes out as usual.</summary>
    public HttpMessageHandler CreateTransport() => new Transport(this);

    /// <summary>An ID token of this provider, signed with the key the key-set URLs serve.</summary>
    public string IdToken(string provider, string nonce, string? subject = null)
    {
        var at = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new JsonObject
        {
            ["iss"] = provider == "apple" ? "https://appleid.apple.com" : "https://accounts.google.com",
            ["aud"] = provider == "apple" ? appleServicesId : googleClientId,
            ["sub"] = subject ?? Subject, ["nonce"] = nonce, ["iat"] = at, ["exp"] = at + 3600,
        };
        var input = B64(new JsonObject { ["alg"] = "RS256", ["kid"] = kid, ["typ"] = "JWT" }) + "." + B64(claims);
        return input + "." + Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>The openBrowser callback: the user agrees at the provider, which sends the browser back to the app.</summary>
    public async Task OpenBrowser(Uri authorize)
    {
        var q = Form(authorize.Query.TrimStart('?'));
        var endpoint = authorize.GetLeftPart(UriPartial.Path);
        if (endpoint == GoogleAuth && q.GetValueOrDefault("client_id") == googleClientId
            && q.GetValueOrDefault("response_type") == "code" && q.GetValueOrDefault("code_challenge_method") == "S256")
        {
            var code = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
            lock (codes) codes[code] = (q["redirect_uri"], q["code_challenge"], q["nonce"], Subject);
            using var back = await Browser.GetAsync(q["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(q["state"])).ConfigureAwait(false);
            back.EnsureSuccessStatusCode();
        }
        else if (endpoint == AppleAuth && appleServicesId is not null && q.GetValueOrDefault("client_id") == appleServicesId)
        {
            // Apple answers the app's return page in the fragment; that page sends it on to the
            // loopback address its state names, "<path>.<port>".
            var state = q["state"];
            var dot = state.LastIndexOf('.');
            using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["state"] = state, ["id_token"] = IdToken("apple", q["nonce"]) });
            using var back = await Browser.PostAsync($"http://127.0.0.1:{state[(dot + 1)..]}/{state[..dot]}", form).ConfigureAwait(false);
            back.EnsureSuccessStatusCode();
        }
        else throw new ArgumentException("no authorization of this stand-in: " + endpoint, nameof(authorize));
    }

    /// <summary>
    /// Plays the system browser too (DesktopLocal.OpenSystemBrowser): puts the stand-in xdg-open
    /// first on this process's PATH and serves it until disposed.
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    public IDisposable AsSystemBrowser()
    {
        var script = Path.Combine(AppContext.BaseDirectory, "signin-browser", "xdg-open");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("SIGNIN_STANDIN_PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(script) + ":" + path);
        _ = ServeBrowserAsync(listener);
        return new Undo(() =>
        {
            listener.Stop();
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("SIGNIN_STANDIN_PORT", null);
        });
    }

    async Task ServeBrowserAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var answer = "ok";
                    try { await OpenBrowser(new Uri(await new StreamReader(stream).ReadLineAsync().ConfigureAwait(false) ?? "")).ConfigureAwait(false); }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("sign-in stand-in browser: " + e.Message);
                        answer = "error";
                    }
                    try { await stream.WriteAsync(Encoding.ASCII.GetBytes(answer + "\n")).ConfigureAwait(false); }
                    catch (IOException) { }
                }
            });
        }
    }

    JsonObject Jwks()
    {
        var p = key.ExportParameters(false);
        return new() { ["keys"] = new JsonArray(new JsonObject { ["kty"] = "RSA", ["kid"] = kid, ["use"] = "sig", ["alg"] = "RS256", ["n"] = Base64Url.EncodeToString(p.Modulus), ["e"] = Base64Url.EncodeToString(p.Exponent) }) };
    }

    /// <summary>The token URL: a code taken once, for the client and return address it was issued to, with the PKCE verifier of its challenge.</summary>
    (int, JsonObject) Exchange(string body)
    {
        var f = Form(body);
        (string RedirectUri, string Challenge, string Nonce, string Sub) grant;
        lock (codes) if (!codes.Remove(f.GetValueOrDefault("code") ?? "", out grant)) return (400, new() { ["error"] = "invalid_grant" });
        if (f.GetValueOrDefault("grant_type") != "authorization_code" || f.GetValueOrDefault("client_id") != googleClientId || f.GetValueOrDefault("redirect_uri") != grant.RedirectUri
            || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(f.GetValueOrDefault("code_verifier") ?? ""))) != grant.Challenge)
            return (400, new() { ["error"] = "invalid_grant" });
        return (200, new() { ["id_token"] = IdToken("google", grant.Nonce, subject: grant.Sub) });
    }

    static Dictionary<string, string> Form(string text) => text.Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Split('=', 2)).ToDictionary(p => Unescape(p[0]), p => p.Length > 1 ? Unescape(p[1]) : "");

    static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    static string B64(JsonObject o) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(o.ToJsonString()));

    sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    sealed class Transport(SignInStandIn provider) : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var url = request.RequestUri!.GetLeftPart(UriPartial.Path);
            (int Status, JsonObject Body) answer;
            if (request.Method == HttpMethod.Get && url is GoogleKeys or AppleKeys) answer = (200, provider.Jwks());
            else if (request.Method == HttpMethod.Post && url == GoogleToken) answer = provider.Exchange(await request.Content!.ReadAsStringAsync(ct).ConfigureAwait(false));
            else return await base.SendAsync(request, ct).ConfigureAwait(false);
            return new((HttpStatusCode)answer.Status) { RequestMessage = request, Content = new StringContent(answer.Body.ToJsonString(), Encoding.UTF8, "application/json") };
        }
    }
}
