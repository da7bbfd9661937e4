using System.Diagnostics;
using System.IO.Pipes;
using Xunit;

namespace LorbeNo.Tests;

/// <summary>The waiting and the local pipes that the host, worker and flow tests share.</summary>
static class TestKit
{
    internal static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    /// <summary>Waits until another thread makes the condition true, and fails after Patience.</summary>
    internal static async Task Until(Func<bool> condition)
    {
        var waited = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(waited.Elapsed < Patience, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>Both ends of a fresh local pipe, connected: the service's end and the program's.</summary>
    internal static (NamedPipeServerStream Service, NamedPipeClientStream Program) Pipes()
    {
        var name = "LorbeNo.Test." + Guid.NewGuid().ToString("N");
        var service = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var program = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        var accepted = service.WaitForConnectionAsync();
        program.Connect(5000);
        accepted.Wait(5000);
        return (service, program);
    }
}
