// The library's example, run against the stand-ins in stubs/ (the keyhole server and the sign-in
// services with their browser), with the keys and passes held in memory.
using Jallevan.LoginBilling.Desktop;
using Stubs;

const string appId = "example";
const string clientId = "example.apps.googleusercontent.com";
using var keyhole = new KeyholeServer(appId);
var signIn = new SignInStandIn(clientId);
var keys = new DeviceKeys(new MemoryDeviceKeyStore());
var client = new KeyholeClient(new Uri(keyhole.BaseUrl), appId, keys);
var local = new DesktopLocal(new LocalConfig([clientId], clientId, AppId: appId), new MemoryPassStore(), signIn.CreateTransport())
{
    KeyholeSetup = new LocalKeyholes(appId, keys, async () => await client.LeaveAsync()),
};
Console.WriteLine("keyhole server (stand-in): " + keyhole.BaseUrl);

await local.SignInLocalAsync("google", signIn.OpenBrowser);
Console.WriteLine($"signed in with {local.SignedInProvider}, account {local.KeptSignIn()!.Account}");
Console.WriteLine("device key: " + keys.Pub);
try { Console.WriteLine("me: " + await client.MeAsync()); }
catch (LoginBillingException e) { Console.WriteLine("me: " + e.Code + " (no device of the account has added this key yet)"); }

using (var request = await local.MakeRequestAsync("google", signIn.OpenBrowser))
{
    Console.WriteLine("local request QR: " + request.Qr);
    Console.WriteLine("IsLibraryQR: " + DesktopLocal.IsLibraryQR(request.Qr));
}
Console.WriteLine("paid until: " + (local.PaidUntil()?.ToString() ?? "nothing held (unpaid)"));

Console.WriteLine("leave: " + await client.LeaveAsync() + ", device key now " + (keys.Pub ?? "deleted"));
local.SignOutLocal();
Console.WriteLine("signed out: " + (local.SignedInProvider is null));
