using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Jallevan.LoginBilling.Desktop;
using Xunit;
using static LorbeNo.Tests.TestKit;

namespace LorbeNo.Tests;

/// <summary>The pairing flow through the real LoginPlatform and the stand-ins, the test playing the phone.</summary>
[Collection("SystemBrowser")]
public class LoginFlowTests
{
    const string App = "lorbeno";

    [Fact]
    public async Task SignInQrExpiresRenewsGivesACodeIsAdmittedByThePhoneAndSignsOut()
    {
        // The system browser is the sign-in stand-in's xdg-open, which exists only off Windows.
        if (OperatingSystem.IsWindows()) return;
        var google = LibraryKit.SignIn;
        using var server = new Stubs.KeyholeServer(App, 0);
        var keyStore = new MemoryDeviceKeyStore();
        using var platform = new LoginPlatform(new LoginConfig("client", Audiences: ["client"]), "ws" + server.BaseUrl[4..] + "/signal",
            _ => { }, google.CreateTransport(), new MemoryPassStore(), keyStore);
        // This machine may have no private address: the phone reaches the request on loopback.
        platform.Local.Addresses = () => [IPAddress.Loopback];
        platform.Local.Lifetime = TimeSpan.FromSeconds(1);
        var flow = new LoginFlow(platform);
        Assert.Equal(LoginState.SignedOut, flow.State);
        using (google.AsSystemBrowser())
        {
            await flow.SignInAsync("google");
            await Until(() => flow.Failure == "request_expired");
            Assert.Equal(LoginState.NotAdmitted, flow.State);
            Assert.Null(flow.Qr);
            platform.Local.Lifetime = TimeSpan.FromMinutes(10);
            await flow.RenewAsync();
            await Until(() => flow.Qr is not null);
            await flow.MakeCodeAsync();
        }
        var (link, codeLink) = (flow.Qr!, flow.Code!);
        var (id, key, qr) = LibraryTests.ReadQr(link[(link.IndexOf('#') + 1)..]);
        // The code leads to the same request and carries this PC's key.
        var code = JsonNode.Parse(Base64Url.DecodeFromChars(codeLink.AsSpan(codeLink.IndexOf("#lbc1:") + 6)))!;
        Assert.Equal(id, code["id"]!.GetValue<string>());
        Assert.Equal(new DeviceKeys(keyStore).Pub, code["dk"]!.GetValue<string>());

        // The phone: its key is on the account, it scans the QR and answers with an add of this PC's key.
        var phone = new DeviceKeys(new MemoryDeviceKeyStore());
        server.Enroll(await phone.ForAccountAsync("google", "u1"));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, qr["p"]!.GetValue<int>());
        var stream = tcp.GetStream();
        await stream.WriteAsync(LocalWire.Seal(key, id, "open", "{\"v\":1}"));
        var hello = JsonNode.Parse(await LocalWire.ReadFrameAsync(stream, key, id, "hello", default))!;
        var (pc, role) = (hello["k"]!.GetValue<string>(), hello["r"]!.GetValue<string>());
        Assert.Equal(qr["h"]!.GetValue<string>(), Keyholes.HelloHash(hello["t"]!.GetValue<string>(), pc, role));
        var issued = LibraryKit.NowS;
        var add = phone.With((k, signer) => new Add(pc, role, issued, signer, Keyholes.Sign(k, Keyholes.AddText(App, pc, role, issued))))!;
        var reply = new JsonObject
        {
            ["v"] = 1, ["id"] = id, ["s"] = "none", ["add"] = add.ToJson(),
            ["pt"] = google.IdToken("google", Keyholes.AddNonce(id, add.Signer), subject: "u1"),
        };
        await stream.WriteAsync(LocalWire.Seal(key, id, "reply", reply.ToJsonString()));
        Assert.Contains("\"taken\":true", await LocalWire.ReadFrameAsync(stream, key, id, "taken", default));
        await Until(() => flow.State == LoginState.Admitted);
        // The add reached the keyhole server: this PC's key is now a child on the phone's account.
        Assert.Equal("child", (await new KeyholeClient(new Uri(server.BaseUrl), App, new DeviceKeys(keyStore)).MeAsync()).Role);
        Assert.Equal("google", platform.SignedInProvider);

        await flow.SignOutAsync();
        Assert.Equal(LoginState.SignedOut, flow.State);
        Assert.Null(platform.SignedInProvider);
        Assert.False(platform.HasKey);
    }

    [Fact]
    public async Task ASignInWhoseAnswerBreaksOffEndsWithItsFailureShown()
    {
        if (OperatingSystem.IsWindows()) return;
        using var platform = new LoginPlatform(new LoginConfig("client", Audiences: ["client"]), "ws://localhost/v1/signal",
            _ => { }, new CutOff(), new MemoryPassStore(), new MemoryDeviceKeyStore());
        platform.Local.Addresses = () => [IPAddress.Loopback];
        var flow = new LoginFlow(platform);
        using (LibraryKit.SignIn.AsSystemBrowser())
        {
            await flow.SignInAsync("google");
            await Until(() => !flow.Busy);
        }
        Assert.Equal((LoginState.SignedOut, "connection reset"), (flow.State, flow.Failure));
    }

    /// <summary>A server that sends its headers and drops the connection in the body.</summary>
    sealed class CutOff : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage { RequestMessage = request, Content = new StreamContent(new Reset()) });

        sealed class Reset : MemoryStream
        {
            public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => throw new IOException("connection reset");
        }
    }
}
