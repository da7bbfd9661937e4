using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Jallevan.LoginBilling.Desktop;
using Stubs;
using Xunit;

namespace LorbeNo.Tests;

public sealed class LibraryTests : IDisposable
{
    LocalRequest? open;

    public void Dispose() => open?.Dispose();

    static string Temp() => Path.Combine(Path.GetTempPath(), "lib-" + Guid.NewGuid().ToString("N"), "f");

    [Fact]
    public async Task DeviceKeySwitchesWithTheAccountAfterLeaving()
    {
        var keys = new DeviceKeys(new MemoryDeviceKeyStore());
        var left = 0;
        var first = await keys.ForAccountAsync("google", "a", () => { left++; return Task.CompletedTask; });
        Assert.Equal(first, await keys.ForAccountAsync("google", "a"));
        var second = await keys.ForAccountAsync("google", "b", () => { left++; return Task.CompletedTask; });
        Assert.NotEqual(first, second);
        Assert.Equal(1, left);
        Assert.Equal(second, keys.Pub);
        Assert.Matches("^[A-Za-z0-9_-]{87}$", second);
    }

    [Fact]
    public void FileStoresRoundTrip()
    {
        var passes = new FilePassStore(Temp());
        Assert.Null(passes.Read());
        passes.Write(new StoredPass("p", "local", "k"));
        Assert.Equal(new StoredPass("p", "local", "k"), passes.Read());
        passes.Delete();
        Assert.Null(passes.Read());
        if (OperatingSystem.IsWindows()) return;
        var path = Temp();
        var created = new FileDeviceKeyStore(path).Create("acct");
        var read = new FileDeviceKeyStore(path).Read()!;
        Assert.Equal("acct", read.Account);
        Assert.Equal(Keyholes.PublicKey(created.Key), Keyholes.PublicKey(read.Key));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        new FileDeviceKeyStore(path).Delete();
        Assert.Null(new FileDeviceKeyStore(path).Read());
    }

    [Theory]
    [InlineData("bare", true)]
    [InlineData("join", true)]
    [InlineData("public", false)]
    [InlineData("broken", false)]
    [InlineData("text", false)]
    public void IsLibraryQRTakesOnlyItsOwnCodes(string kind, bool expected)
    {
        var id = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var address = IPAddress.Parse(kind == "public" ? "8.8.8.8" : "192.168.1.20");
        var qr = LocalWire.MakeQr(id, RandomNumberGenerator.GetBytes(16), [address], 4000, null);
        var text = kind switch
        {
            "join" => LocalWire.JoinLink("app.lorbe", qr),
            "broken" => qr[..^2],
            "text" => "hello",
            _ => qr,
        };
        Assert.Equal(expected, DesktopLocal.IsLibraryQR(text));
    }

    static DesktopLocal Local(DeviceKeys? keys = null) =>
        new(new LocalConfig(["client", "services"], "client", Play: LibraryKit.Play, AppleServicesId: "services",
            AppleReturnUrl: "https://app.lorbe.example/return"), new MemoryPassStore(), LibraryKit.SignIn.CreateTransport())
        {
            Addresses = () => [IPAddress.Loopback],
            KeyholeSetup = keys is null ? null : new LocalKeyholes("app.lorbe", keys),
        };

    /// <summary>What the other computer answers: a Play proof and its own token for the same account, bound to the request id.</summary>
    static string Reply(string id, string sub, string? sig = null)
    {
        var (data, signature) = LibraryKit.Purchase();
        return new JsonObject
        {
            ["v"] = 1, ["id"] = id, ["s"] = "google", ["data"] = data, ["sig"] = sig ?? signature,
            ["pt"] = LibraryKit.SignIn.IdToken("google", LocalProofs.Nonce("lbp2", id), subject: sub),
        }.ToJsonString();
    }

    internal static (string Id, byte[] Key, JsonNode Qr) ReadQr(string qr)
    {
        var json = JsonNode.Parse(Base64Url.DecodeFromChars(qr["lbq4:".Length..]))!;
        return (json["id"]!.GetValue<string>(), Base64Url.DecodeFromChars(json["k"]!.GetValue<string>()), json);
    }

    /// <summary>The return the other computer shows when it cannot reach this one: the reply sealed, without its length.</summary>
    static string Return(string id, byte[] key, string reply) =>
        LocalWire.JoinPrefix + "app.lorbe#lbr1:" + id + "." + Base64Url.EncodeToString(LocalWire.Seal(key, id, "reply", reply).AsSpan(4));

    /// <summary>A request made with Google sign-in, closed with the test, and its QR as the other computer reads it.</summary>
    async Task<(DesktopLocal Local, LocalRequest Request, string Id, byte[] Key, JsonNode Qr)> RequestAsync()
    {
        var local = Local();
        open = await local.MakeRequestAsync("google", LibraryKit.SignIn.OpenBrowser);
        var (id, key, qr) = ReadQr(open.Qr);
        return (local, open, id, key, qr);
    }

    [Theory]
    [InlineData("google")]
    [InlineData("apple")]
    public async Task SignInKeepsTheAccountAndSignOutSettlesItsRequests(string provider)
    {
        var keys = new DeviceKeys(new MemoryDeviceKeyStore());
        var local = Local(keys);
        await local.SignInLocalAsync(provider, LibraryKit.SignIn.OpenBrowser);
        Assert.Equal(new LocalSignIn(provider, DeviceKeys.AccountHash(provider, "u1")), local.KeptSignIn());
        Assert.NotNull(keys.Pub);
        using var request = await local.MakeRequestAsync(provider, LibraryKit.SignIn.OpenBrowser);
        local.SignOutLocal();
        Assert.Null(local.SignedInProvider);
        var gone = await Assert.ThrowsAsync<LoginBillingException>(() => request.AwaitPaidAsync());
        Assert.Equal("request_gone", gone.Code);
    }

    [Fact]
    public async Task LocalRequestIsTakenToItsEndOverTcp()
    {
        var (local, request, id, key, qr) = await RequestAsync();
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, qr["p"]!.GetValue<int>());
        var stream = tcp.GetStream();
        await stream.WriteAsync(LocalWire.Seal(key, id, "open", "{\"v\":1}"));
        var hello = JsonNode.Parse(await LocalWire.ReadFrameAsync(stream, key, id, "hello", default))!;
        // The hello is the one the scanned QR promised.
        Assert.Equal(qr["h"]!.GetValue<string>(), Keyholes.HelloHash(hello["t"]!.GetValue<string>(), null, null));
        await stream.WriteAsync(LocalWire.Seal(key, id, "reply", Reply(id, "u1")));
        Assert.Contains("\"taken\":true", await LocalWire.ReadFrameAsync(stream, key, id, "taken", default));
        var outcome = await request.AwaitOutcomeAsync();
        Assert.Equal(new LocalPaid("pro", outcome.Paid!.Until, "google"), outcome.Paid);
        Assert.Equal("google", local.SignedInProvider);
    }

    [Fact]
    public async Task ReturnIsTakenAndPaidUntilLapsesAfterGoogleDays()
    {
        var (local, _, id, key, _) = await RequestAsync();
        var outcome = await local.TakeAsync(Return(id, key, Reply(id, "u1")));
        Assert.Equal(outcome.Paid, local.PaidUntil());
        local.Clock = () => outcome.Paid!.Until!.Value.AddSeconds(-1);
        Assert.NotNull(local.PaidUntil());
        local.Clock = () => outcome.Paid!.Until!.Value;
        Assert.Null(local.PaidUntil());
    }

    [Fact]
    public async Task FirstReplySettlesTheRequestEvenWhenRefused()
    {
        var (local, _, id, key, _) = await RequestAsync();
        var refused = await local.TakeAsync(Return(id, key, Reply(id, "u1", LibraryKit.Purchase(state: 1).Sig)));
        Assert.Equal(new LocalOutcome(null, null, "proof_invalid"), refused);
        var late = await Assert.ThrowsAsync<LoginBillingException>(() => local.TakeAsync(Return(id, key, Reply(id, "u1"))));
        Assert.Equal("request_gone", late.Code);
        Assert.Null(local.PaidUntil());
    }

    [Fact]
    public async Task ReplyFromAnotherAccountIsRefused()
    {
        var (local, _, id, key, _) = await RequestAsync();
        var error = await Assert.ThrowsAsync<LoginBillingException>(() => local.TakeAsync(Return(id, key, Reply(id, "u2"))));
        Assert.Equal("other_account", error.Code);
    }

    [Fact]
    public async Task KeyholeRoutesSignEachCallRetryTimeOffOnceAndNeedAKey()
    {
        using var server = new KeyholeServer("app.lorbe");
        var (parentKeys, childKeys) = (new DeviceKeys(new MemoryDeviceKeyStore()), new DeviceKeys(new MemoryDeviceKeyStore()));
        var parent = new KeyholeClient(new Uri(server.BaseUrl), "app.lorbe", parentKeys);
        var child = new KeyholeClient(new Uri(server.BaseUrl), "app.lorbe", childKeys);
        Assert.Equal("no_key", (await Assert.ThrowsAsync<LoginBillingException>(() => parent.MeAsync())).Code);
        var entry = server.Enroll(await parentKeys.ForAccountAsync("google", "u1"));
        Assert.Matches(@"^v1 k=\S{87} t=\d+ n=\S{22} s=\S{86}$", parent.Header("POST", new Uri(server.BaseUrl + "/keys/me"), [])!);
        // A clock an hour off is refused with the server's time, and the call is signed again once.
        parent.UseServerTime(DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds());
        Assert.Equal(new KeyholeEntry(entry, "parent"), await parent.MeAsync());
        var pub = await childKeys.ForAccountAsync("google", "u1");
        Assert.Equal("not_signed_in", (await Assert.ThrowsAsync<LoginBillingException>(() => child.MeAsync())).Code);
        var add = parentKeys.With((key, signer) => new Add(pub, "child", 1, signer, Keyholes.Sign(key, Keyholes.AddText("app.lorbe", pub, "child", 1))))!;
        Assert.Equal("child", (await child.SendAddAsync(add)).Role);
        Assert.Equal(1, await parent.SignOutOthersAsync());
        Assert.Equal(SignOutResult.Delivered, await child.LeaveAsync());
        Assert.Null(childKeys.Pub);
    }
}
