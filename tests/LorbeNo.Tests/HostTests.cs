/*
 * Drives HostController through a single-thread synchronization context, with the transport run as
 * a child dotnet process, a TestWorker answering on an in-memory pipe, and a local signalling
 * server. Host wires every trace event into a channel so Traced can wait for one kind and value,
 * and it reads the peer port out of status text so a TcpClient can act as the remote peer. The
 * session test checks connection, control, statistics, retry, refusal and cancellation, then
 * compares the whole trace file in order. Other tests cover an unconfirmed stop, clock correction,
 * an unenrolled key, and notification retry, ordering and status classification.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Jallevan.LoginBilling.Desktop;
using Stubs;
using Xunit;
using static LorbeNo.Tests.TestKit;

namespace LorbeNo.Tests;

// The tray program's host side on Linux: HostController with the transport stand-in as its child
// process and a test worker on a local pipe, and the notification sender against the keyhole
// stand-in. Nothing here names a WinForms type.
public sealed class HostTests
{
    /// <summary>
    /// Every host call and event runs on this loop's one thread. xUnit builds a new class instance
    /// per test, so each test gets its own loop, worker and channels.
    /// </summary>
    private readonly UiLoop ui = new();
    private readonly TestWorker worker = new();
    /// <summary>
    /// Unbounded, so the trace callback never blocks the host. Traced drops every entry before its
    /// match, so a later wait only sees events after the previous match.
    /// </summary>
    private readonly Channel<(SignalTraceKind Kind, SignalTraceValue Value)> traced = Channel.CreateUnbounded<(SignalTraceKind, SignalTraceValue)>();
    /// <summary>
    /// Holds one entry per status line that names a peer port. They are read in arrival order.
    /// </summary>
    private readonly Channel<int> peerPorts = Channel.CreateUnbounded<int>();

    /// <summary>
    /// The optional trace runs before the channel write, so a file writer records exactly the
    /// events the channel sees.
    /// </summary>
    private HostController Host(Action<SignalTraceKind, long, int, SignalTraceValue, int?, double?>? trace = null)
    {
        var host = new HostController(ui, worker.Connect, StartTransport, (kind, owner, child, value, exit, delay) =>
        {
            trace?.Invoke(kind, owner, child, value, exit, delay);
            traced.Writer.TryWrite((kind, value));
        });
        // The stand-in tells its peer port on standard error, which the host passes on as status.
        host.Status += text =>
        {
            // For example, "peer port 40123" queues 40123. Status text without the pattern is
            // ignored.
            if (Regex.Match(text, @"peer port (\d+)") is { Success: true } port) peerPorts.Writer.TryWrite(int.Parse(port.Groups[1].Value));
        };
        return host;
    }

    /// <summary>
    /// Runs the transport assembly from the test output folder in host mode, with all three streams
    /// redirected. Standard input is UTF-8 without a byte-order mark, so the child's first input
    /// line starts with no BOM.
    /// </summary>
    private static TransportProcess StartTransport() => new(new ProcessStartInfo("dotnet")
    {
        ArgumentList = { Path.Combine(AppContext.BaseDirectory, "LorbeNo.Transport.dll"), "host" },
        UseShellExecute = false,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardInputEncoding = new UTF8Encoding(false),
        StandardOutputEncoding = Encoding.UTF8,
        StandardErrorEncoding = Encoding.UTF8
    });

    /// <summary>The settings that point the host at the keyhole stand-in's signal route.</summary>
    private static AppSettings Settings(KeyholeServer server) => new($"ws://127.0.0.1:{new Uri(server.BaseUrl).Port}/v1/signal", "stun:a, stun:b", "intel", "fine");

    /// <summary>A device key that signs for that server, on an account there unless told not.</summary>
    private static async Task<LoginPlatform> Signing(KeyholeServer server, bool enrolled = true)
    {
        // The key is made by default here, so pub is set and can be enrolled.
        var (platform, pub) = await Platform(new Uri(server.BaseUrl).Port);
        if (enrolled) server.Enroll(pub!);
        return platform;
    }

    private async Task Traced(SignalTraceKind kind, SignalTraceValue value)
    {
        using var timeout = new CancellationTokenSource(Patience);
        // Discards entries until the exact kind and value arrive. It throws
        // OperationCanceledException once Patience passes.
        while (await traced.Reader.ReadAsync(timeout.Token) != (kind, value)) { }
    }

    [Fact]
    public async Task APeerSessionIsCapturedControlledClassifiedRetriedRefusedAndStopped()
    {
        // The trace file gets one JSON line per event and is read back at the end.
        var file = Path.GetTempFileName();
        var writer = new SignalTraceWriter(file);
        using var keyhole = new KeyholeServer("lorbeno");
        using var platform = await Signing(keyhole);
        var host = Host(writer.Write);
        var retries = new List<(string Reason, TimeSpan Delay)>();
        // Counts calls to the header callback: the first call signs, and the second returns null.
        var starts = 0;
        // The second start finds no device key, as after a sign-out elsewhere.
        var accepting = ui.Run(() => host.AcceptAsync(Settings(keyhole), () => ++starts == 2 ? null : platform.SignalHeader(), CancellationToken.None,
            (reason, delay) => retries.Add((reason, delay))));
        // Waits for registration before the peer connects. The port itself arrives through
        // peerPorts.
        await Traced(SignalTraceKind.transport_status, SignalTraceValue.registered);

        using (var peer = new TcpClient())
        {
            // This read has no timeout, so it waits until a status line names the port.
            await peer.ConnectAsync(IPAddress.Loopback, await peerPorts.Reader.ReadAsync());
            // Connected: the worker starts capture on the transport's media ports with the chosen quality.
            var start = await worker.Next("start");
            // Both ports being positive shows the worker got the transport's media ports.
            Assert.True(start.GetProperty("videoPort").GetInt32() > 0 && start.GetProperty("audioPort").GetInt32() > 0);
            Assert.Equal(("fine", "intel"), (start.GetProperty("quality").GetString(), start.GetProperty("encoder").GetString()));
            // By the time the worker sees start, the host already reports Connected.
            Assert.True(host.Connected);

            // One newline-terminated JSON line from the peer reaches the worker as a control
            // message, with the payload nested under "message".
            await peer.GetStream().WriteAsync("{\"type\":\"pointer\",\"x\":0.25}\n"u8.ToArray());
            Assert.Equal(0.25, (await worker.Next("control")).GetProperty("message").GetProperty("x").GetDouble());

            // A state that names no video source, then a source's first RTP packet: its epoch
            // leaves that state alone and the session goes on.
            await worker.Send(new { type = "send", message = new { type = "state", width = 1280 } });
            // A fresh StreamReader reads one line from the peer stream; only the "state" marker is
            // checked.
            Assert.Contains("\"state\"", await new StreamReader(peer.GetStream()).ReadLineAsync());
            var reports = 0;
            // Subscribed after the state was sent, and it only counts reports with at least one
            // video packet.
            host.Statistics += stats => { if (stats.GetProperty("videoPackets").GetInt64() > 0) reports++; };
            // The bytes go as one datagram to the video port that the worker was given.
            using (var rtp = new UdpClient())
                await rtp.SendAsync(new byte[] { 0x80, 96, 0, 1, 0, 0, 0, 9, 0, 0, 0, 7 }, new IPEndPoint(IPAddress.Loopback, start.GetProperty("videoPort").GetInt32()));
            // The second report counting the packet comes after its epoch.
            await Until(() => reports >= 2);
            Assert.True(host.Connected);

            // A reset, not a clean close: the transport declares peer_disconnected.
            peer.Client.Close(0);
        }
        // After the reset the host starts again, the second header call gives null, and acceptance
        // ends with a NOT_SIGNED_IN fault.
        Assert.Equal("NOT_SIGNED_IN", (await Assert.ThrowsAsync<RemoteFault>(() => accepting)).Code);
        // Exactly one retry is reported, for peer_disconnected, with no delay.
        Assert.Equal([("peer_disconnected", TimeSpan.Zero)], retries);
        // Listening is already false once the faulted acceptance is observed.
        Assert.False(host.Listening);

        // A new acceptance registers again; cancelling it stops the transport and the capture.
        using var shutdown = new CancellationTokenSource();
        // The header is passed as a method group, so each start signs a new one.
        accepting = ui.Run(() => host.AcceptAsync(Settings(keyhole), platform.SignalHeader, shutdown.Token, (_, _) => { }));
        await Traced(SignalTraceKind.transport_status, SignalTraceValue.registered);
        // Cancelling ends AcceptAsync without throwing, and LastEnd becomes Stopped.
        shutdown.Cancel();
        await accepting;
        Assert.False(host.Listening);
        Assert.Equal(SessionOutcome.Stopped, host.LastEnd);
        // Disposal goes through the loop like every other host call.
        await ui.Run(() => host.DisposeAsync().AsTask());

        // The writer is disposed before its file is read and deleted.
        writer.Dispose();
        var lines = File.ReadAllLines(file).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        File.Delete(file);
        // The sequence covers three child starts. The first is the session. The second is the
        // retry, whose null header ends it at cleanup with no registration. The third is the
        // cancelled acceptance. Events that carry no value show as "none".
        Assert.Equal([
            "child_start:none", "transport_status:registered", "transport_status:connecting", "transport_status:connected",
            "transport_status:signaling_complete", "release:peer_disconnected", "transport_status:disconnected",
            "transport_error:PEER_DISCONNECTED", "child_exit:eof", "cleanup:cleaned", "retry_delay:peer_disconnected",
            "child_start:none", "cleanup:cleaned", "diagnostics_disabled:none",
            "child_start:none", "transport_status:registered", "diagnostics_disabled:none", "cleanup:cleaned"
        ], lines.Select(line => line.GetProperty("kind").GetString() + ":" + line.GetProperty("value").GetString()));
        // There is exactly one child_exit, with exit code 1 and a positive child process id.
        var exit = lines.Single(line => line.GetProperty("kind").GetString() == "child_exit");
        Assert.Equal(1, exit.GetProperty("exit").GetInt32());
        Assert.True(exit.GetProperty("child").GetInt32() > 0);
        // The recorded delay is 0, matching the TimeSpan.Zero passed to the retry callback.
        Assert.Equal(0, lines.Single(line => line.GetProperty("kind").GetString() == "retry_delay").GetProperty("delay").GetDouble());
    }

    [Fact]
    public async Task AStopTheWorkerNeverConfirmsBlocksEveryLaterStart()
    {
        // From here on the worker records stop messages but never answers them.
        worker.ConfirmsStop = false;
        using var keyhole = new KeyholeServer("lorbeno");
        using var platform = await Signing(keyhole);
        var host = Host();
        await ui.Run(() => host.StartAsync(Settings(keyhole), platform.SignalHeader));
        await Traced(SignalTraceKind.transport_status, SignalTraceValue.registered);
        // Without the stopped status, StopAsync ends in TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => ui.Run(host.StopAsync));
        // The same host then refuses every start with HOST_CLEANUP_FAILED.
        var refused = await Assert.ThrowsAsync<RemoteFault>(() => ui.Run(() => host.StartAsync(Settings(keyhole), platform.SignalHeader)));
        Assert.Equal("HOST_CLEANUP_FAILED", refused.Code);
    }

    [Fact]
    public async Task AClockTheServerRefusesIsSetFromItsAnswerAndAKeyOnNoAccountEndsAcceptance()
    {
        using var keyhole = new KeyholeServer("lorbeno");
        // The key is not enrolled, so once the clock is right the server refuses it.
        using var platform = await Signing(keyhole, enrolled: false);
        // Two minutes ahead of the server: it answers time_off with its own clock.
        platform.UseServerTime(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 120_000);
        var host = Host();
        var clocks = new List<long>();
        var refusals = 0;
        // Records each server clock and feeds it back, so the next header is signed with the
        // server's time.
        host.ServerClock += now => { clocks.Add(now); platform.UseServerTime(now); };
        host.NotSignedIn += () => refusals++;
        var retries = new List<string>();
        await ui.Run(() => host.AcceptAsync(Settings(keyhole), platform.SignalHeader, CancellationToken.None,
            (reason, _) => retries.Add(reason), (_, _) => Task.CompletedTask));
        // Exactly one retry, for TIME_OFF; the refusal after it is not retried.
        Assert.Equal(["TIME_OFF"], retries);
        // The reported clock lies within Patience before the local time, so it is the server's
        // clock, not the one two minutes ahead.
        Assert.InRange(Assert.Single(clocks) - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), -Patience.TotalMilliseconds, 0);
        // NotSignedIn is raised once.
        Assert.Equal(1, refusals);
        Assert.Equal(new SessionOutcome(false, false, "NOT_SIGNED_IN"), host.LastEnd);
        await ui.Run(() => host.DisposeAsync().AsTask());
    }

    /// <summary>
    /// Short intervals, so retries happen well within one test.
    /// </summary>
    private static readonly NotificationOptions Quick = new(TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(5));

    private static async Task<(LoginPlatform Platform, string? Pub)> Platform(int port, bool withKey = true)
    {
        var store = new MemoryDeviceKeyStore();
        // The key is created in the same in-memory store the platform reads, so the platform signs
        // with it. pub is null when no key is wanted.
        var pub = withKey ? await new DeviceKeys(store).ForAccountAsync("google", "u1") : null;
        return (new LoginPlatform(new LoginConfig("client"), $"ws://127.0.0.1:{port}/v1/signal", _ => { },
            store: new MemoryPassStore(), keyStore: store), pub);
    }

    [Fact]
    public async Task NotificationsAreRetriedUntilTheServerAnswersAndArriveOnceInOrder()
    {
        // Binding port 0 finds a free port. Stopping the listener leaves nothing there until the
        // server is started on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var (platform, pub) = await Platform(port);
        var faults = new List<NotificationFault?>();
        using (platform)
        using (var notifier = new ConfirmationNotifier(platform, Quick, fault => { lock (faults) faults.Add(fault); }))
        {
            var id = Guid.NewGuid().ToString("N");
            // Two changes for one id, true then false.
            notifier.Post(new(id, true));
            notifier.Post(new(id, false));
            // Waits for the first fault, which comes while nothing listens.
            await Until(() => { lock (faults) return faults.Count > 0; });
            // Nothing listens yet: the same change is tried again, later ones wait behind it.
            using var server = new KeyholeServer("lorbeno", port);
            server.Enroll(pub!);
            // Both changes arrive once each, in posting order.
            await Until(() => server.Notifications(pub!).Count == 2);
            Assert.Equal([(id, true), (id, false)], server.Notifications(pub!));
            // First a Network fault, then null once sending succeeds.
            lock (faults) Assert.Equal([NotificationFault.Network, null], faults);
        }
    }

    [Fact]
    public async Task NotificationsStopWhenTheServerRefusesTheKeyOrThereIsNone()
    {
        using var server = new KeyholeServer("lorbeno");
        var port = new Uri(server.BaseUrl).Port;
        var (platform, pub) = await Platform(port);
        // This platform has no device key at all.
        var (keyless, _) = await Platform(port, withKey: false);
        var faults = new List<NotificationFault?>();
        using (platform)
        using (keyless)
        using (var notifier = new ConfirmationNotifier(platform, Quick, fault => { lock (faults) faults.Add(fault); }))
        using (var unsigned = new ConfirmationNotifier(keyless, Quick, fault => { lock (faults) faults.Add(fault); }))
        {
            // The key is on no account yet: the server answers not_signed_in.
            notifier.Post(new(Guid.NewGuid().ToString("N"), true));
            // The keyless notifier posts through the same server.
            unsigned.Post(new(Guid.NewGuid().ToString("N"), true));
            // Each notifier reports one fault.
            await Until(() => { lock (faults) return faults.Count == 2; });
            // Enrolling after the refusal does not restart the refused notifier.
            server.Enroll(pub!);
            notifier.Post(new(Guid.NewGuid().ToString("N"), false));
            // 300 ms is longer than Quick's retry intervals, so a pending send would have arrived
            // by now.
            await Task.Delay(300);
            // Nothing is delivered: the post after the refusal is not sent.
            Assert.Empty(server.Notifications(pub!));
            lock (faults)
            {
                // The unenrolled key gives an authentication fault with status 401.
                Assert.Contains(NotificationFault.Auth(401), faults);
                // A platform without a key fails before anything reaches the server.
                Assert.Contains(NotificationFault.SecretUnavailable, faults);
            }
        }
    }

    [Theory]
    [InlineData(302, "NOTIFICATION_REDIRECT", true)]
    [InlineData(404, "NOTIFICATION_REJECTED", true)]
    [InlineData(429, "NOTIFICATION_BUSY", false)]
    public void OnlyABusyServerIsAskedAgain(int status, string? code, bool stopped)
    {
        // Maps one HTTP status to a fault. 302 and 404 stop sending; 429 does not.
        var fault = ConfirmationNotifier.FaultOf(status);
        Assert.Equal(code, fault?.Code);
        // A null fault counts as not stopped.
        Assert.Equal(stopped, fault?.Stopped ?? false);
    }

    /// <summary>One thread runs every posted callback, as the tray's UI thread does.</summary>
    private sealed class UiLoop : SynchronizationContext
    {
        /// <summary>
        /// Callbacks run in posting order on the loop thread.
        /// </summary>
        private readonly Channel<(SendOrPostCallback Callback, object? State)> queue = Channel.CreateUnbounded<(SendOrPostCallback, object?)>();

        public UiLoop()
        {
            // A background thread, so it never keeps the test process alive. Making itself the
            // current context makes awaits inside callbacks resume on this thread.
            new Thread(() =>
            {
                SetSynchronizationContext(this);
                // Blocks on Result until items arrive. The writer is never completed here, so the
                // thread runs for the life of the process.
                while (queue.Reader.WaitToReadAsync().AsTask().Result)
                    while (queue.Reader.TryRead(out var item)) item.Callback(item.State);
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// TryWrite on an unbounded channel always succeeds.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state) => queue.Writer.TryWrite((callback, state));

        public Task Run(Func<Task> action)
        {
            // Asynchronous continuations keep the test's code off the loop thread when the result
            // is set, so the loop is never held up by it.
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async _ =>
            {
                // Synchronous and awaited exceptions both fault the task, so Assert.ThrowsAsync
                // sees them.
                try { await action(); done.SetResult(); }
                catch (Exception error) { done.SetException(error); }
            }, null);
            return done.Task;
        }
    }

    /// <summary>The service's end of the worker pipe: ready at once, each stop confirmed unless told not to.</summary>
    private sealed class TestWorker
    {
        private readonly Channel<JsonElement> received = Channel.CreateUnbounded<JsonElement>();
        private JsonConnection? service;
        public bool ConfirmsStop { get; set; } = true;

        /// <summary>
        /// Each call makes a new pipe pair. The field is moved to the newest connection, which Send
        /// uses.
        /// </summary>
        public JsonConnection Connect()
        {
            var (server, client) = Pipes();
            // The local copy is captured, so replies go back on this connection even after a later
            // Connect.
            var service = this.service = new JsonConnection(server);
            _ = service.ReadAsync(message =>
            {
                received.Writer.TryWrite(message);
                // The reply echoes the stop's stopId.
                if (message.GetProperty("type").GetString() == "stop" && ConfirmsStop)
                    _ = service.SendAsync(new { type = "status", state = "stopped", stopId = message.GetProperty("stopId").GetInt64() });
            }, CancellationToken.None);
            // The ready message goes out at once, before the host sends anything.
            _ = service.SendAsync(new { type = "worker_ready", processId = Environment.ProcessId });
            return new JsonConnection(client);
        }

        /// <summary>
        /// Throws if Connect has not run yet.
        /// </summary>
        public Task Send(object message) => service!.SendAsync(message);

        public async Task<JsonElement> Next(string type)
        {
            using var timeout = new CancellationTokenSource(Patience);
            // Returns the first message of that type and discards the others. It throws after
            // Patience.
            for (;;)
                if (await received.Reader.ReadAsync(timeout.Token) is var message && message.GetProperty("type").GetString() == type)
                    return message;
        }
    }
}
