using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;

namespace LorbeNo;

/// <summary>
/// The capture worker (--worker &lt;pipe&gt; --guard &lt;pipe&gt;), started by the service in the
/// user's session with its SYSTEM token. It serves the commands the service lets through, one at a
/// time on the desktop thread, and samples the input desktop between them: Windows confirmations,
/// the selected window's surface and the encoder's health.
/// </summary>
internal sealed class CaptureWorker
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(100);
    private readonly JsonConnection service;
    private readonly InputController input;
    private readonly DesktopContext? desktop;
    private readonly ConfirmationMonitor monitor;
    private readonly Stopwatch stats = new();
    private WindowTarget? selected;
    private Capture? capture;
    private MediaEncoder? encoder;
    private bool listWindows, unavailable;

    private sealed record Capture(int VideoPort, int AudioPort, EncoderProfile Quality, string Encoder);

    [DllImport("user32.dll")]
    private static extern bool RedrawWindow(nint window, nint rect, nint region, uint flags);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int kind, out uint value, int length, out int returned);

    /// <summary>
    /// desktop is null only where no Windows call may happen; Tick then cannot run.
    /// </summary>
    internal CaptureWorker(JsonConnection service, InputController input, DesktopContext? desktop)
    {
        this.service = service;
        this.input = input;
        this.desktop = desktop;
        monitor = new(change => Send(new { type = "confirmation_changed", eventId = change.EventId, active = change.Active }));
    }

    internal static int Run(string workerPipe, string guardPipe) => DesktopThread.Run(() =>
    {
        // Both pipes exist before this process starts: the service made the worker's, the guard
        // its own.
        using var pipe = new NamedPipeClientStream(".", workerPipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        pipe.Connect(10000);
        using var guard = new NamedPipeClientStream(".", guardPipe, PipeDirection.Out);
        guard.Connect(10000);
        var connection = new JsonConnection(pipe);
        try
        {
            using var desktop = new DesktopContext();
            using var identity = WindowsIdentity.GetCurrent();
            using var process = Process.GetCurrentProcess();
            // TokenUIAccess (26)
            if (!GetTokenInformation(identity.Token, 26, out var uiAccess, sizeof(uint), out _))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            var worker = new CaptureWorker(connection, new InputController(guard), desktop);
            return worker.Serve(Ready(process.SessionId, identity.IsSystem, uiAccess != 0, DesktopThread.GetCurrentThreadId()), worker.Tick);
        }
        finally { connection.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
    });

    /// <summary>
    /// The first line: the service checks processId against the process it started.
    /// </summary>
    internal static object Ready(int sessionId, bool isSystem, bool uiAccess, uint desktopThreadId) => new
    {
        type = "worker_ready", processId = Environment.ProcessId, sessionId, isSystem, uiAccess, desktopThreadId
    };

    /// <summary>
    /// Sends ready, then handles each command and runs tick at most every 100 ms in between, until
    /// shutdown or the end of the stream (0). A failure is sent as the one fault, which ends the
    /// service's bridge, and returns 1.
    /// </summary>
    internal int Serve(object ready, Action tick)
    {
        var queue = new BlockingCollection<JsonElement>();
        Send(ready);
        var reading = service.ReadAsync(queue.Add, CancellationToken.None);
        reading.ContinueWith(_ => queue.CompleteAdding(), TaskScheduler.Default);
        var clock = Stopwatch.StartNew();
        var due = TimeSpan.Zero;
        try
        {
            while (true)
            {
                if (queue.TryTake(out var message, Interval))
                {
                    if (!Handle(message)) break;
                }
                else if (queue.IsCompleted)
                {
                    reading.GetAwaiter().GetResult();
                    break;
                }
                if (clock.Elapsed < due) continue;
                tick();
                due = clock.Elapsed + Interval;
            }
            Stop();
            return 0;
        }
        catch (Exception error)
        {
            Send(new { type = "fault", code = (error as RemoteFault)?.Code ?? "WORKER_FAILED", message = error.Message });
            // What this cleanup cannot undo the service does: the guard releases held input when
            // this connection ends, and the job ends the encoders with this process.
            try { Stop(); } catch (Exception) { }
            return 1;
        }
    }

    internal bool Handle(JsonElement message)
    {
        switch (JsonFields.RequiredString(message, "type"))
        {
            case "select":
                Stop();
                selected = new WindowTarget((nint)message.GetProperty("window").GetInt64(),
                    JsonFields.RequiredInt(message, "processId"), "");
                break;
            case "start":
                var quality = EncoderProfile.Find(JsonFields.RequiredString(message, "quality"));
                var encoding = JsonFields.RequiredString(message, "encoder");
                Stop();
                capture = new(JsonFields.RequiredInt(message, "videoPort"), JsonFields.RequiredInt(message, "audioPort"), quality, encoding);
                listWindows = true;
                break;
            case "control":
                // Input arriving while nothing is captured has no window to go to.
                if (encoder?.Surface is { } surface)
                    input.Execute(message.GetProperty("message"), surface.Target, surface.Secure);
                break;
            case "stop":
                capture = null;
                Stop();
                Send(new { type = "status", state = "stopped", message = "配信を停止しました。", stopId = message.GetProperty("stopId").GetInt64() });
                break;
            case "repaint":
                // The host asks after a new stream's first packet: a repaint makes a still window
                // give the decoder a frame. An earlier stream's request is stale.
                if (encoder is { } running && running.VideoSsrc == message.GetProperty("videoSsrc").GetInt64())
                    RedrawWindow(running.Surface.Target.Handle, 0, 0, 0x1 | 0x80 | 0x400);
                break;
            case "shutdown":
                return false;
            default:
                throw new RemoteFault("INVALID_COMMAND", "対応していない命令です。");
        }
        return true;
    }

    /// <summary>
    /// Follows the input desktop: confirmations, the windows list after a start, and the capture of
    /// the selected window, restarted when what is to be captured changes.
    /// </summary>
    internal void Tick()
    {
        var desktop = this.desktop ?? throw new InvalidOperationException("画面を参照できません。");
        monitor.Sample(() => { desktop.Refresh(); return desktop.WindowsConfirmation(); }, fault =>
        {
            unavailable = fault is not null;
            Send(new { type = "confirmation_monitor_status", available = fault is null, code = fault?.Code ?? "", message = fault?.Message ?? "" });
        });
        if (unavailable) return;
        if (listWindows)
        {
            listWindows = false;
            Send(new { type = "send", message = new { type = "windows", windows = desktop.Selectable().Select(window =>
                new { window = (long)window.Handle, processId = window.ProcessId, title = window.Title }) } });
        }
        if (capture is null || selected is null) return;
        var surface = desktop.Resolve(selected);
        if (surface is null)
        {
            if (WindowTarget.Native.ProcessOf(selected.Handle) != selected.ProcessId)
                throw new RemoteFault("WINDOW_CLOSED", "選択したウィンドウが閉じられました。");
            // The window lives on a desktop not shown now, such as behind the lock screen.
            StopVideo();
            return;
        }
        if (encoder is { Surface: var current } running && current.Target.Handle == surface.Target.Handle &&
            current.Secure == surface.Secure && current.DesktopName == surface.DesktopName &&
            (!surface.Secure || current.Bounds == surface.Bounds))
        {
            running.Check();
            if (stats.Elapsed < TimeSpan.FromSeconds(1)) return;
            stats.Restart();
            Send(new { type = "stats", frames = running.Frames, videoSsrc = running.VideoSsrc });
            return;
        }
        // Window capture follows its window's size; the screen path cuts fixed bounds.
        StopVideo();
        encoder = new MediaEncoder(surface, selected.ProcessId, capture.Quality,
            capture.Encoder == "auto" ? DisplayOutput.Vendor() : capture.Encoder, capture.VideoPort, capture.AudioPort);
        stats.Restart();
        var size = capture.Quality.Fit(surface.Bounds.Size);
        Send(new { type = "send", message = new { type = "state", videoSsrc = encoder.VideoSsrc,
            width = size.Width, height = size.Height, confirmation = surface.Confirmation } });
    }

    private void StopVideo()
    {
        var running = encoder;
        encoder = null;
        running?.Dispose();
    }

    private void Stop()
    {
        StopVideo();
        input.ReleaseAll();
    }

    private void Send(object message) => service.SendAsync(message).GetAwaiter().GetResult();
}
