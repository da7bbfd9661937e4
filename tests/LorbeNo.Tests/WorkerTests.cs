using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using LorbeNo.Service;
using Xunit;
using static LorbeNo.Tests.TestKit;

namespace LorbeNo.Tests;

// The capture worker's message handling over a real pipe, with the service's own framing and
// Protocol.Validate on what the worker sends. Nothing here reaches a Windows call: no capture runs
// and the desktop sampling (Tick) is left out.
public sealed class WorkerTests : IAsyncLifetime
{
    private readonly NamedPipeServerStream service;
    private readonly JsonConnection connection;
    private readonly JsonLines lines;
    private readonly Task<int> serving;

    public WorkerTests()
    {
        (service, var pipe) = Pipes();
        connection = new JsonConnection(pipe);
        lines = new JsonLines(service);
        var worker = new CaptureWorker(connection, new InputController(null), null);
        serving = Task.Run(() => worker.Serve(CaptureWorker.Ready(1, true, false, 8), () => { }));
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await connection.DisposeAsync();
        await service.DisposeAsync();
    }

    private Task Write(string line) => JsonLines.WriteAsync(service, Encoding.UTF8.GetBytes(line), CancellationToken.None);

    // The next line the worker sent, as the service checks it before relaying.
    private async Task<(string Type, JsonElement Message)> Next()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var line = await lines.ReadAsync(timeout.Token) ?? throw new EndOfStreamException();
        return (Protocol.Validate(line, true), JsonDocument.Parse(line).RootElement);
    }

    [Fact]
    public async Task ReadyComesFirstStopIsAnsweredWithItsIdAndShutdownEnds()
    {
        var (type, ready) = await Next();
        Assert.Equal("worker_ready", type);
        // The broker compares this with the process it started.
        Assert.Equal(Environment.ProcessId, ready.GetProperty("processId").GetInt32());
        // With nothing captured, input and repaints have no window and are dropped, not faults.
        await Write("{\"type\":\"select\",\"window\":3,\"processId\":7}");
        await Write("{\"type\":\"control\",\"message\":{\"type\":\"text\",\"text\":\"a\"}}");
        await Write("{\"type\":\"repaint\",\"videoSsrc\":5}");
        await Write("{\"type\":\"stop\",\"stopId\":7}");
        var (status, stopped) = await Next();
        Assert.Equal("status", status);
        Assert.Equal("stopped", stopped.GetProperty("state").GetString());
        Assert.Equal(7, stopped.GetProperty("stopId").GetInt64());
        await Write("{\"type\":\"shutdown\"}");
        Assert.Equal(0, await serving.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task AnUnservableCommandEndsWithOneFault()
    {
        await Next();
        await Write("{\"type\":\"execute\",\"path\":\"cmd\"}");
        var (type, fault) = await Next();
        Assert.Equal("fault", type);
        Assert.Equal("INVALID_COMMAND", fault.GetProperty("code").GetString());
        Assert.Equal(1, await serving.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task TheServiceClosingThePipeEndsTheWorker()
    {
        await Next();
        await service.DisposeAsync();
        Assert.Equal(0, await serving.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
