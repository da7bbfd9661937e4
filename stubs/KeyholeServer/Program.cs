// Stand-in for the keyhole server (the product's backend): its command line.
// dotnet run --project stubs/KeyholeServer -- --port N   prints the base URL, serves until stopped.
namespace Stubs;

static class Program
{
    static async Task<int> Main(string[] args)
    {
        var port = 0;
        for (var i = 0; i < args.Length; i += 2)
        {
            if (i + 1 < args.Length && args[i] == "--port" && int.TryParse(args[i + 1], out port) && port is >= 0 and <= 65535) continue;
            Console.Error.WriteLine("usage: KeyholeServer [--port N]");
            return 2;
        }
        using var server = new KeyholeServer("lorbeno", port);
        Console.WriteLine(server.BaseUrl);
        await Task.Delay(Timeout.Infinite);
        return 0;
    }
}
