/*
 * Connects the app to the sign-in library. The constructor builds the endpoints from a server
 * address, then the device keys, a KeyholeClient that produces request headers, and a DesktopLocal
 * that runs provider sign-in. An admission starts with a local request, then awaits payment and
 * sends the request's Add through the client. The header helpers and a shared HttpClient with
 * redirects and cookies turned off serve outgoing notification calls. Sign-out leaves through the
 * client before it clears local state.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Jallevan.LoginBilling.Desktop;

namespace LorbeNo;

// 実サーバーを叩く本物。
internal sealed class LoginPlatform : ILoginPlatform, IDisposable
{
	private readonly KeyholeClient client;
	private readonly DesktopLocal local;
	private readonly DeviceKeys keys;
	private readonly LoginEndpoints endpoints;
	private readonly HttpClient http;

	internal LoginPlatform(LoginConfig config, string server, Action<string> log,
		HttpMessageHandler? transport = null, IPassStore? store = null, IDeviceKeyStore? keyStore = null)
	{
		endpoints = LoginEndpoints.From(server);
		// Without an injected key store, the keys come from the default store named after the app.
		keys = keyStore == null ? DeviceKeys.ForApp("LorbeNo", log) : new DeviceKeys(keyStore);
		client = new KeyholeClient(endpoints.KeyholeBase, config.AppId, keys, transport);
		// LocalKeyholes receives ClientWipeAsync, which calls the client's LeaveAsync with no
		// cancellation token.
		local = new DesktopLocal(config.ToLocal(), store ?? LocalStore.ForApp("LorbeNo"), transport)
		{
			Log = log,
			KeyholeSetup = new LocalKeyholes(config.AppId, keys, ClientWipeAsync)
		};

		HttpMessageHandler? inner = transport;
		// The handler built here does not follow redirects, so a redirect response is returned to
		// the caller as it is.
		if (transport == null)
		{
			inner = new SocketsHttpHandler
			{
				AllowAutoRedirect = false,
				UseCookies = false
			};
		}

		// A supplied transport stays open for its other clients when this platform is disposed.
		http = new HttpClient(inner!, disposeHandler: transport == null)
		{
			Timeout = TimeSpan.FromSeconds(15)
		};
	}

	// The tests set the local request's hooks (addresses, lifetime) through this.
	internal DesktopLocal Local => local;

	public string? SignedInProvider => local.SignedInProvider;

	public bool HasKey => keys.Pub != null;

	public async Task<IAdmission> BeginAdmissionAsync(string provider, CancellationToken ct)
	{
		LocalRequest request = await local.MakeRequestAsync(provider, null, ct);
		return new AdmissionRequest(request, AdmitAsync);
	}

	private async Task AdmitAsync(LocalRequest request, CancellationToken ct)
	{
		try
		{
			// A failure here is swallowed only when the request already has an Add. Otherwise it
			// propagates.
			await request.AwaitPaidAsync(ct).ConfigureAwait(false);
		}
		catch (LoginBillingException) when (request.Add != null)
		{
		}

		// Even after a successful wait, a null Add ends in add_missing.
		Add add = request.Add ?? throw new LoginBillingException("add_missing");
		await client.SendAddAsync(add, ct).ConfigureAwait(false);
	}

	internal string Header(HttpMethod method, Uri url, ReadOnlySpan<byte> body)
	{
		return client.Header(method.Method, url, body);
	}

	internal string SignalHeader()
	{
		// The header is built for a bodiless GET to the signal endpoint.
		return client.Header(HttpMethod.Get.Method, endpoints.Signal, ReadOnlySpan<byte>.Empty);
	}

	internal void UseServerTime(long nowMs)
	{
		client.UseServerTime(nowMs);
	}

	/// <summary>
	/// A new Uri is built on each access, and the trailing slash lets relative paths resolve
	/// beneath notifications.
	/// </summary>
	internal Uri NotificationBase => new(endpoints.KeyholeBase + "/notifications/");

	// 通知も同じ設定（転送なし、15秒）で送る。
	internal Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => http.SendAsync(request, ct);

	public async Task SignOutAsync(CancellationToken ct)
	{
		// Leave runs first, so if it throws, the local sign-in state is kept.
		await client.LeaveAsync(ct).ConfigureAwait(false);
		local.SignOutLocal();
	}

	public void Dispose()
	{
		http.Dispose();
	}

	private async Task ClientWipeAsync()
	{
		await client.LeaveAsync(default).ConfigureAwait(false);
	}
}
