/*
 * Coordinates two peers on one SynchronizationContext: a worker connection from connectWorker that
 * captures the selected window, and a transport child process from startTransport that carries
 * signaling and media. Background readers for each post every message through Dispatch. There, a
 * generation counter and reference checks against the current worker and transport drop anything
 * from a withdrawn owner. StartAsync launches the transport and sends its start request, while
 * OnTransportAsync and OnWorkerAsync relay control, state and video epoch data between the two.
 * The transport's exit is classified into a SessionOutcome stored in LastEnd. AcceptAsync repeats
 * StartAsync with backoff while that outcome allows retry, and stops share one StopCoreAsync task
 * that stops the worker by a numbered request and disposes the transport.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;

namespace LorbeNo;

public sealed class HostController : IAsyncDisposable
{
    /// <summary>
    /// Dispatch posts every reader callback here, so state changes made by worker and transport
    /// messages run on this context rather than on the reader threads.
    /// </summary>
    private readonly SynchronizationContext context;
    private readonly Func<JsonConnection> connectWorker;
    private readonly Func<TransportProcess> startTransport;
    /// <summary>
    /// Optional trace sink; Trace swallows anything it throws, so diagnostics cannot alter control
    /// flow.
    /// </summary>
    private readonly Action<SignalTraceKind, long, int, SignalTraceValue, int?, double?>? diagnostic;
    private JsonConnection? worker;
    private TransportProcess? transport;
    /// <summary>
    /// Only StopCoreAsync sets this, when disposal failed without CleanupCompleted, and nothing in
    /// this class clears it, so every later StartAsync throws TRANSPORT_NOT_STOPPED.
    /// </summary>
    private TransportProcess? unrecoveredTransport;
    private CancellationTokenSource? workerLife;
    private CancellationTokenSource? transportLife;
    /// <summary>
    /// Completed with the worker's processId on worker_ready, or faulted by a worker fault or
    /// reader failure; EnsureWorkerAsync waits on it.
    /// </summary>
    private TaskCompletionSource<int>? workerReady;
    private int videoPort, audioPort;
    private WindowTarget? selected;
    private JsonObject? currentState;
    private AppSettings settings = new("", "", "auto", "smooth");
    /// <summary>
    /// The single shared stop task; StopAsync and the transport exit handler both join it through
    /// ??=, and only StartAsync resets it to null.
    /// </summary>
    private Task? stopping;
    private Task? workerStopping;
    /// <summary>
    /// Completed only by a worker status "stopped" whose stopId equals pendingStopId.
    /// </summary>
    private TaskCompletionSource? workerStopped;
    /// <summary>
    /// generation is advanced by every StartAsync and StopAsync, so callbacks holding an older
    /// startGeneration lose authority; stopSequence is incremented under checked, so overflow
    /// throws instead of reusing an id.
    /// </summary>
    private long stopSequence, pendingStopId, generation, diagnosticGeneration;
    private int diagnosticChild;
    /// <summary>
    /// cleanupBlocked is set after any failed stop and never cleared here, so one failed cleanup
    /// makes every later StartAsync throw HOST_CLEANUP_FAILED.
    /// </summary>
    private bool cleanupBlocked, transportConnected, transportRegistered, transportPeerReady;
    /// <summary>
    /// Budget of retries for ROOM_BUSY exits that happen before registration; refilled to
    /// RoomReclaimLimit after a retryable exit of a registered run.
    /// </summary>
    private int roomReclaims;
    /// <summary>
    /// Maps a video SSRC to the RTP timestamp last declared for it by a video_epoch message.
    /// </summary>
    private readonly Dictionary<uint, uint> videoEpochs = [];
    private SessionEnding? sessionEnding;
    private string? transportErrorCode, terminationStatus;
    private Exception? protocolFailure;
    /// <summary>
    /// pendingOutcome is the classification of the current run; StopCoreAsync copies it into
    /// LastEnd only when cleanup succeeded.
    /// </summary>
    private SessionOutcome pendingOutcome = SessionOutcome.Stopped;
    internal SessionOutcome LastEnd { get; private set; } = SessionOutcome.Stopped;
    /// <summary>
    /// Non-null while an AcceptAsync loop runs; StopAsync cancels it so the loop ends.
    /// </summary>
    private CancellationTokenSource? acceptance;

    public HostController(SynchronizationContext context) : this(context, ServiceChannel.Connect,
        () => new TransportProcess()) { }

    /// <summary>
    /// The factories let this constructor substitute the worker connection and transport process;
    /// the public constructor uses ServiceChannel.Connect and a new TransportProcess.
    /// </summary>
    internal HostController(
        SynchronizationContext context,
        Func<JsonConnection> connectWorker,
        Func<TransportProcess> startTransport,
        Action<SignalTraceKind, long, int, SignalTraceValue, int?, double?>? diagnostic = null)
    {
        this.context = context;
        this.connectWorker = connectWorker;
        this.startTransport = startTransport;
        this.diagnostic = diagnostic;
    }

    private void Trace(SignalTraceKind kind, long owner, int child,
        SignalTraceValue value = SignalTraceValue.none, int? exit = null, double? delay = null)
    {
        // Residency diagnostics must never become inputs to the control plane.
        try { diagnostic?.Invoke(kind, owner, child, value, exit, delay); } catch { }
    }

    private void TraceTransport(System.Text.Json.JsonElement message, long owner, int child)
    {
        // Project only fixed protocol fields. Never retain or forward their full message.
        try
        {
            if (!message.TryGetProperty("type", out var kind) ||
                kind.ValueKind != System.Text.Json.JsonValueKind.String)
                return;

            var text = kind.GetString();
            // Each traced message type has one fixed field: status maps to state, error to code
            // and session_ended to reason. Any other type returns without a trace.
            var fieldName = text switch
            {
                "status" => "state",
                "error" => "code",
                "session_ended" => "reason",
                _ => null
            };
            if (fieldName is null) return;

            // Stays otherProtocol when the field is absent or not a string; otherwise
            // SignalDiagnostics.Known maps the text to a trace value.
            var value = SignalTraceValue.otherProtocol;
            if (message.TryGetProperty(fieldName, out var field) &&
                field.ValueKind == System.Text.Json.JsonValueKind.String)
                value = SignalDiagnostics.Known(field.GetString());

            // session_ended is the remaining case of the switch above, so it is traced as a
            // release.
            Trace(text == "status" ? SignalTraceKind.transport_status :
                text == "error" ? SignalTraceKind.transport_error : SignalTraceKind.release, owner, child, value);
        }
        catch { }
    }

    public event Action<string>? Status, Failure;
    public event Action<System.Text.Json.JsonElement>? Statistics;
    public event Action? StateChanged;
    public event Action<System.Text.Json.JsonElement>? SurfaceChanged;
    internal event Action<ConfirmationChange>? ConfirmationChanged;
    internal event Action<long>? ServerClock;
    internal event Action? NotSignedIn;

    public bool Connected { get; private set; }
    /// <summary>
    /// True from a successful StartAsync until StopCoreAsync detaches the transport.
    /// </summary>
    public bool Listening => transport != null;
    internal WindowTarget? Selected => selected;

    /// <summary>
    /// The posted lambda awaits the action itself, so an exception from any handler becomes a
    /// Failure message instead of escaping onto the context.
    /// </summary>
    private void Dispatch(Func<Task> action) => context.Post(
        async _ => { try { await action(); } catch (Exception error) { Failure?.Invoke(error.Message); } },
        null);

    /// <summary>
    /// The worker is connected on first use, the target is remembered and sent as its handle value
    /// and process id, and capture restarts when a peer is already connected.
    /// </summary>
    public async Task SelectAsync(WindowTarget target)
    {
        await EnsureWorkerAsync();
        selected = target;
        await worker!.SendAsync(new { type = "select", window = target.Handle.ToInt64(),
            processId = target.ProcessId });
        if (Connected) await StartCaptureAsync();
    }

    internal async Task AcceptAsync(
        AppSettings options,
        Func<string?> signalHeader,
        CancellationToken shutdown,
        Action<string, TimeSpan> retrying,
        Func<TimeSpan, CancellationToken, Task>? wait = null)
    {
        // Only one acceptance loop may run at a time per controller.
        if (acceptance != null)
            throw new InvalidOperationException("受付ループは既に開始しています。");

        // Linking to shutdown lets StopAsync cancel this loop through acceptance without
        // cancelling the caller's token.
        using var intent = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
        acceptance = intent;
        var backoff = new AcceptanceBackoff();
        roomReclaims = 0;
        TaskCompletionSource? ended = null;
        void OnState()
        {
            // Disposal programmatically clears transport ownership without echoing a
            // user StopAsync(). Any host-side ownership withdrawal is a run's terminal
            // event and the only event that may advance this acceptance owner.
            if (!Listening) ended?.TrySetResult();
        }
        // OnState completes the current cycle's wait whenever a state change finds no transport,
        // which happens after every StopCoreAsync.
        StateChanged += OnState;
        try
        {
            while (!intent.IsCancellationRequested)
            {
                // A fresh completion source per cycle, created before StartAsync, so a stop during
                // start still completes this cycle's wait.
                ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
                await StartAsync(options, signalHeader);
                await ended.Task.WaitAsync(intent.Token);
                // A non-retryable outcome such as Stopped or Failed ends the loop without another
                // start.
                if (!LastEnd.Retry || intent.IsCancellationRequested) break;
                // An active WebRTC peer is control-plane independent; a missing signaling
                // waiter is recoverable after its budget independently of capture health.
                var delay = backoff.Next(transportPeerReady, transportRegistered);
                // The chosen delay and the end reason are traced before the caller is told about
                // the retry.
                Trace(SignalTraceKind.retry_delay, diagnosticGeneration, diagnosticChild,
                    SignalDiagnostics.Known(LastEnd.Reason), delay: delay.TotalSeconds);
                retrying(LastEnd.Reason, delay);
                // The wait is injectable; by default Task.Delay ends early when the loop is
                // cancelled.
                await (wait?.Invoke(delay, intent.Token) ?? Task.Delay(delay, intent.Token));
            }
        }
        catch (OperationCanceledException) when (intent.IsCancellationRequested)
        {
        }
        finally
        {
            StateChanged -= OnState;
            acceptance = null;
            Trace(SignalTraceKind.diagnostics_disabled, diagnosticGeneration, diagnosticChild);
            // Only a cancelled loop stops a run that may still be live; a loop that ended on a
            // non-retryable outcome already went through StopCoreAsync.
            if (intent.IsCancellationRequested) await StopAsync();
        }
    }

    public async Task StartAsync(AppSettings options, Func<string?> signalHeader)
    {
        // A stop that failed, or one still in progress, blocks a new run because its cleanup is
        // not proven.
        if (cleanupBlocked || stopping is { IsCompleted: false })
            throw new RemoteFault("HOST_CLEANUP_FAILED", "前の配信の停止完了を確認できないため、受付を開始できません。");

        // A previous process that did not prove termination owns its ICE ports until it
        // exits. Keep the owner intact rather than launching a second transport process.
        if (unrecoveredTransport != null)
            throw new RemoteFault("TRANSPORT_NOT_STOPPED",
                $"以前の通信部品の終了を確認できないため、新しい受付を開始できません（PID {unrecoveredTransport.ProcessId}）。");

        // The server must parse as an absolute URI with a ws or wss scheme; for example, an https
        // URL or a relative path is rejected as INVALID_SERVER.
        _ = Uri.TryCreate(options.Server, UriKind.Absolute, out var serverUri);
        if (serverUri is not ({ Scheme: "ws" or "wss" }))
            throw new RemoteFault("INVALID_SERVER", "接続サーバーのURLを入力してください。");

        // At most one transport exists at a time; a second StartAsync without a stop is a caller
        // error.
        if (transport != null)
            throw new InvalidOperationException("既に接続を受け付けています。");

        // Track the owner before waiting on worker registration. A disposal racing while
        // this method is suspended must already own a higher generation even if its
        // transport variables were still empty.
        var startGeneration = ++generation;
        // Cancellation may have begun while this method awaited worker registration.
        await EnsureWorkerAsync();
        // A StopAsync or another start during the worker wait advanced generation, so this start
        // gives up before it creates a transport.
        if (generation != startGeneration)
            throw new OperationCanceledException("受付の開始は取り消されました。");

        // Per-run state is reset before the transport starts, so a new run never sees the previous
        // run's terminal reports, flags or epochs.
        settings = options;
        stopping = null;
        workerStopping = null;
        sessionEnding = null;
        transportErrorCode = null;
        terminationStatus = null;
        protocolFailure = null;
        transportPeerReady = transportRegistered = transportConnected = false;
        // Until an exit is classified or a stop is requested, the run's outcome counts as Failed.
        pendingOutcome = LastEnd = SessionOutcome.Failed;
        videoEpochs.Clear();

        // A transport that fails to start leaves transport null and is traced with child id 0.
        try { transport = startTransport(); }
        catch
        {
            Trace(SignalTraceKind.child_start, startGeneration, 0, SignalTraceValue.failed);
            throw;
        }

        // Each run gets its own cancellation source, captured below as life, so the reader keeps
        // its token after StopCoreAsync has detached the field.
        transportLife = new();
        var active = transport;
        var life = transportLife;
        diagnosticGeneration = startGeneration;
        // The process id is read only when a diagnostic sink exists; any failure reading it
        // records 0.
        try { diagnosticChild = diagnostic == null ? 0 : active.ProcessId; }
        catch { diagnosticChild = 0; }
        Trace(SignalTraceKind.child_start, startGeneration, diagnosticChild);
        // The reader runs off the context and posts each message back. Each handler checks at
        // dispatch time that this transport and generation still own the controller.
        _ = Task.Run(async () =>
        {
            Exception? ended = null;
            try
            {
                await active.ReadAsync(
                    message => Dispatch(() => active == transport && generation == startGeneration
                        ? OnOwnedTransportAsync(message, active, startGeneration) : Task.CompletedTask),
                    text => Dispatch(() =>
                    {
                        if (active == transport) Status?.Invoke(text);
                        return Task.CompletedTask;
                    }),
                    life.Token);
            }
            catch (Exception error) { ended = error; }
            finally
            {
                // After the reader ends, this posted handler classifies the exit, but only if this
                // run still owns the controller; a stopped or replaced run is ignored.
                Dispatch(async () =>
                {
                    if (active != transport || generation != startGeneration) return;

                    // The exit is terminal when the reader finished without error or with a
                    // TRANSPORT_EXITED fault; any other reader error falls to the failure branch.
                    var terminal = ended is null || ended is RemoteFault { Code: "TRANSPORT_EXITED" };
                    Trace(SignalTraceKind.child_exit, startGeneration, diagnosticChild,
                        terminal && active.ReadFinished ? SignalTraceValue.eof : SignalTraceValue.readerFault,
                        active.ExitCode);
                    // A declared session ending is retried with its own reason when its expected
                    // exit code, error code, connection state and final status all match.
                    if (terminal && protocolFailure == null &&
                        sessionEnding?.Matches(active.ExitCode, transportErrorCode,
                            transportConnected, terminationStatus) == true)
                    {
                        pendingOutcome = new SessionOutcome(
                            true, transportConnected, sessionEnding.Reason);
                    }
                    else if (terminal && protocolFailure == null && sessionEnding == null &&
                        active.ExitCode == 1 &&
                        (SessionOutcome.IsTemporary(transportErrorCode) ||
                         (transportConnected && transportErrorCode != null)))
                    {
                        pendingOutcome = new SessionOutcome(
                            true, transportConnected, transportErrorCode);
                    }
                    else if (terminal && protocolFailure == null && sessionEnding == null &&
                        active.ExitCode == 1 && transportErrorCode == "ROOM_BUSY" &&
                        !transportRegistered && roomReclaims > 0)
                    {
                        roomReclaims--;
                        pendingOutcome = new SessionOutcome(true, false, transportErrorCode);
                    }
                    else if (terminal && protocolFailure == null && sessionEnding == null &&
                        active.ExitCode == 1 && transportErrorCode == "NOT_SIGNED_IN")
                    {
                        // Registration was denied before a peer or media session existed. A
                        // still-running acceptance re-reads the local identity before its next
                        // cycle; consuming this owner avoids immediately starting another denial.
                        pendingOutcome = new SessionOutcome(
                            false, transportConnected, transportErrorCode);
                        active.AcceptSessionExit();
                    }
                    else
                    {
                        pendingOutcome = SessionOutcome.Failed;
                        Failure?.Invoke(ended?.Message ?? "通信部品が終端分類と一致せず終了しました。");
                    }
                    if (pendingOutcome.Retry)
                    {
                        // A retryable exit observed while this acceptance owner is still
                        // running. No microphone endpoint may survive into the cycle.
                        active.AcceptSessionExit();
                        // The user's token may shift away from the Room while this
                        // process is killed.
                        if (transportRegistered) roomReclaims = SessionOutcome.RoomReclaimLimit;
                    }
                    // Joins an existing stop or starts one; StopCoreAsync then publishes the
                    // outcome chosen above as LastEnd.
                    await (stopping ??= StopCoreAsync());
                });
            }
        });

        try
        {
            // A missing signal header fails the start as NOT_SIGNED_IN before any start request
            // reaches the transport.
            var header = signalHeader() ?? throw new RemoteFault("NOT_SIGNED_IN", "この端末は登録から外れています。QRコードで接続し直してください。");
            // The STUN setting is split on commas with entries trimmed and empty ones dropped; for
            // example "a, ,b" becomes ["a","b"], and a blank setting becomes an empty list.
            await active.SendAsync(new
            {
                type = "start",
                protocolVersion = 2,
                server = options.Server,
                signalHeader = header,
                stun = string.IsNullOrWhiteSpace(options.Stun)
                    ? []
                    : options.Stun.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            });
        }
        catch (Exception original)
        {
            // The partly started run is stopped before the original error is rethrown; if that
            // stop also fails, both errors are thrown together.
            try { await StopAsync(); }
            catch (Exception cleanup) { throw new AggregateException(original, cleanup); }
            throw;
        }
        // Raised only after the start request was sent, so listeners see Listening as true.
        StateChanged?.Invoke();
    }

    internal async Task OnOwnedTransportAsync(
        System.Text.Json.JsonElement message, TransportProcess active, long startGeneration)
    {
        // The reader may already have queued a message before withdrawal. Its owner identity,
        // not transport presence, determines whether the event still has authority.
        if (active != transport || generation != startGeneration) return;

        if (diagnostic != null) TraceTransport(message, startGeneration, diagnosticChild);
        try { await OnTransportAsync(message); }
        catch (Exception error)
        {
            // The handler may have awaited, so ownership is checked again before this run is
            // failed and stopped.
            if (active != transport || generation != startGeneration) return;
            // Only the first protocol error is kept; its presence rules out every retry
            // classification when the transport exits.
            protocolFailure ??= error;
            Failure?.Invoke(error.Message);
            await StopAsync();
        }
    }

    /// <summary>
    /// One worker connection serves every run; it is created only when none exists and reused
    /// afterwards.
    /// </summary>
    private async Task EnsureWorkerAsync()
    {
        if (worker != null) return;
        // The ready source exists before connectWorker runs, so an early worker_ready message can
        // complete it.
        workerReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
        worker = connectWorker();
        workerLife = new();
        var active = worker;
        var life = workerLife;
        _ = Task.Run(async () =>
        {
            try
            {
                await active.ReadAsync(
                    message => Dispatch(() => active == worker ? OnWorkerAsync(message) : Task.CompletedTask),
                    life.Token);
            }
            catch (Exception exception)
            {
                // A read failure on the current worker faults any pending ready wait and reports
                // the error.
                Dispatch(() =>
                {
                    if (active == worker)
                    {
                        workerReady!.TrySetException(exception);
                        Failure?.Invoke(exception.Message);
                    }
                    return Task.CompletedTask;
                });
            }
            finally
            {
                // Completion of the tracked stop means the native child itself returned,
                // not that this pipe reader stopped. Keep the failure path even after a
                // user StopAsync has won the race.
                Dispatch(async () =>
                {
                    // A worker already closed or replaced by CloseWorkerAsync skips this path.
                    if (active != worker) return;
                    workerStopped?.TrySetException(new IOException("停止完了前にWindowsサービスとの接続が閉じました。"));
                    workerReady!.TrySetException(new IOException("Windowsサービスとの接続が閉じました。"));
                    // The worker is closed before StopAsync, so the stop's worker step finds no
                    // worker to message.
                    await CloseWorkerAsync();
                    await StopAsync();
                    Failure?.Invoke("Windowsサービスとの接続が閉じました。ウィンドウを選び直してください。");
                });
            }
        });
        // The worker must report ready within 15 seconds; a timeout or fault closes it so the next
        // call reconnects.
        try { await workerReady.Task.WaitAsync(TimeSpan.FromSeconds(15)); }
        catch { await CloseWorkerAsync(); throw; }
    }

    private async Task OnWorkerAsync(System.Text.Json.JsonElement message)
    {
        // Message types not listed below are ignored.
        switch (JsonFields.RequiredString(message, "type"))
        {
            case "status":
                // A stop confirmation counts only for the current stop; for example, with stop 3
                // pending, a stopped status carrying stopId 2 completes nothing.
                if (JsonFields.RequiredString(message, "state") == "stopped" &&
                    message.TryGetProperty("stopId", out var stopped) &&
                    stopped.TryGetInt64(out var stopId) && stopId == pendingStopId)
                    workerStopped?.TrySetResult();
                // The optional message text is shown in preference to the raw state name.
                Status?.Invoke(message.TryGetProperty("message", out var statusMessage)
                    ? statusMessage.GetString()! : JsonFields.RequiredString(message, "state"));
                break;
            case "stats":
                Statistics?.Invoke(message);
                break;
            case "confirmation_changed":
                ConfirmationChanged?.Invoke(new(
                    JsonFields.RequiredString(message, "eventId"),
                    message.GetProperty("active").GetBoolean()));
                break;
            case "confirmation_monitor_status":
                Statistics?.Invoke(message);
                if (!message.GetProperty("available").GetBoolean())
                    Failure?.Invoke(JsonFields.RequiredString(message, "message"));
                break;
            case "worker_ready":
                Statistics?.Invoke(message);
                workerReady?.TrySetResult(JsonFields.RequiredInt(message, "processId"));
                break;
            // A fault fails any pending stop confirmation and ready wait with the worker's code
            // and message.
            case "fault":
                Failure?.Invoke(JsonFields.RequiredString(message, "message"));
                workerStopped?.TrySetException(new RemoteFault(
                    JsonFields.RequiredString(message, "code"),
                    JsonFields.RequiredString(message, "message")));
                workerReady?.TrySetException(new RemoteFault(
                    JsonFields.RequiredString(message, "code"),
                    JsonFields.RequiredString(message, "message")));
                // The worker no longer confirms a local stop it failed partway through.
                await StopAsync();
                await CloseWorkerAsync();
                break;
            case "send":
                var passthrough = message.GetProperty("message");
                // State messages are cached as currentState so later video epochs can patch their
                // timestamp and send them again.
                if (JsonFields.RequiredString(passthrough, "type") == "state")
                {
                    currentState = JsonNode.Parse(passthrough.GetRawText())!.AsObject();
                    SurfaceChanged?.Invoke(passthrough);
                    // A state message committed by the remote may contain only geometry. Preserve
                    // the decoder clock already established for its owned source.
                    if (currentState["videoSsrc"]?.GetValue<uint>() is { } source &&
                        videoEpochs.TryGetValue(source, out var timestamp))
                        currentState["videoTimestamp"] = timestamp;
                }
                // Worker output reaches the remote only while a peer is connected; state messages
                // go out as the patched cache and other messages as received.
                if (Connected && transport != null)
                    await transport.SendAsync(new
                    {
                        type = "send",
                        message = JsonFields.RequiredString(passthrough, "type") == "state"
                            ? (object)currentState! : passthrough
                    });
                break;
        }
    }

    private async Task OnTransportAsync(System.Text.Json.JsonElement message)
    {
        var type = JsonFields.RequiredString(message, "type");
        // After the child has reported one terminal condition, its EOF/exit classification
        // is the sole Host outcome authority. A later retryable status or heuristic receives
        // no authority, and protocol output after that terminal report is a fail-closed fault.
        if (transportErrorCode != null ||
            sessionEnding is { } ending && (type is "status" or "error") && (
                type == "status" && !(ending.ExpectedStatus != null && terminationStatus == null &&
                    transportErrorCode == null && JsonFields.RequiredString(message, "state") == ending.ExpectedStatus) ||
                type == "error" && (ending.ExpectedError == null || transportErrorCode != null ||
                    terminationStatus != ending.ExpectedStatus ||
                    JsonFields.RequiredString(message, "code") != ending.ExpectedError)))
            throw new RemoteFault("TRANSPORT_RESPONSE_INVALID", "通信部品の終端通知が不正です。");
        switch (type)
        {
            case "session_ended":
                // A second session_ended is a protocol fault.
                if (sessionEnding != null)
                    throw new RemoteFault("TRANSPORT_RESPONSE_INVALID", "通信部品の終端通知が重複しました。");
                sessionEnding = SessionEnding.Parse(message);
                // After a declared durable ending, a child that remains alive for its
                // five-second notification grace is bounded. The already cancelled
                // signaling reader must not be charged for that child's elapsed time.
                transportLife!.CancelAfter(TimeSpan.FromSeconds(5));
                Connected = false;
                BeginWorkerStop();
                break;
            // These ports are used by the next StartCaptureAsync; before media_ready they stay at
            // their earlier values, 0 at first.
            case "media_ready":
                videoPort = JsonFields.RequiredInt(message, "videoPort");
                audioPort = JsonFields.RequiredInt(message, "audioPort");
                break;
            case "control":
                // Remote control input is forwarded to the worker only while a peer is connected.
                if (worker != null && Connected) await worker.SendAsync(new { type = "control",
                    message = message.GetProperty("message") });
                break;
            case "video_epoch":
                // The escrowed source is owned by the worker; the Host may borrow only
                // its declared RTP origin for a new state's universal stream clock.
                var source = message.GetProperty("sourceSsrc").GetUInt32();
                var timestamp = message.GetProperty("rtpTimestamp").GetUInt32();
                videoEpochs[source] = timestamp;
                if (currentState?["videoSsrc"]?.GetValue<uint>() == source && transport != null)
                {
                    currentState["videoTimestamp"] = timestamp;
                    await transport.SendAsync(new { type = "send", message = currentState });
                    if (worker != null)
                        await worker.SendAsync(new { type = "repaint", videoSsrc = source });
                }
                break;
            case "status":
                var state = JsonFields.RequiredString(message, "state");
                // Only these states are valid; any other state is a protocol fault.
                switch (state)
                {
                    case "registered":
                    case "connecting":
                    case "connected":
                    case "signaling_complete":
                    case "signaling_unavailable":
                    case "session_replaced":
                    case "disconnected":
                        break;
                    default:
                        throw new RemoteFault("TRANSPORT_RESPONSE_INVALID", "通信部品の終端通知が不正です。");
                }
                // After a declared ending, the status is recorded for matching against that ending
                // when the transport exits.
                if (sessionEnding != null) terminationStatus = state;
                // These flags feed the backoff choice and the exit classification.
                if (state == "registered") transportRegistered = true;
                if (state is "connecting" or "connected") transportPeerReady = true;
                if (state == "connected")
                {
                    // A connection report after a declared ending is a protocol fault.
                    if (sessionEnding != null)
                        throw new RemoteFault("TRANSPORT_RESPONSE_INVALID", "終了後の接続通知は受け付けません。");
                    Connected = transportConnected = true;
                    await StartCaptureAsync();
                }
                else if (state is "disconnected" or "session_replaced")
                {
                    Connected = false;
                    transportLife!.CancelAfter(TimeSpan.FromSeconds(5));
                    BeginWorkerStop();
                }
                Status?.Invoke(state switch
                {
                    "registered" => "接続を待っています。OL RemoteWindowのアプリから接続してください。",
                    "connecting" => "端末間の接続を確立しています。",
                    "connected" => "端末間で直接接続しました。",
                    "signaling_complete" => "直接接続中 · 端末の切替を受け付けています。",
                    "signaling_unavailable" => "直接接続中 · 端末の切替受付が中断しました。",
                    "session_replaced" => "別の端末へ接続を切り替えます。",
                    "disconnected" => "相手との接続が切れました。",
                    _ => state
                });
                StateChanged?.Invoke();
                break;
            case "stats":
                Statistics?.Invoke(message);
                break;
            case "error":
                // The first error makes every later transport message a protocol fault, as
                // enforced by the check at the top.
                transportErrorCode = JsonFields.RequiredString(message, "code");
                // A TIME_OFF error that carries an integer "now" value passes it on as the server
                // clock in milliseconds.
                if (transportErrorCode == "TIME_OFF" && message.TryGetProperty("now", out var serverNow)
                    && serverNow.TryGetInt64(out var unixMillis))
                    ServerClock?.Invoke(unixMillis);
                if (transportErrorCode == "NOT_SIGNED_IN")
                    NotSignedIn?.Invoke();
                Failure?.Invoke(JsonFields.RequiredString(message, "message"));
                // As with a disconnect, the child gets five seconds before its reader is
                // cancelled, and worker capture is stopped.
                transportLife!.CancelAfter(TimeSpan.FromSeconds(5));
                Connected = false;
                BeginWorkerStop();
                break;
            case "keyframe_requested":
                break;
            // Unknown message types are protocol faults, which stop the run.
            default:
                throw new RemoteFault("TRANSPORT_RESPONSE_INVALID", "通信部品の終端通知が不正です。");
        }
    }

    /// <summary>
    /// Capture uses the ports from the latest media_ready and the quality and encoder from the
    /// settings of the current run.
    /// </summary>
    private Task StartCaptureAsync() => worker!.SendAsync(new
    {
        type = "start",
        videoPort,
        audioPort,
        quality = settings.Quality,
        encoder = settings.Encoder
    });

    public Task StopAsync()
    {
        // A programmatic abort is the acceptance owner's intent, not evidence that the
        // user stopped it. Advance the owner first so a late started cycle cannot reach
        // StartAsync and stop this disposal. Only one generation owns End reset.
        acceptance?.Cancel();
        // Advancing generation voids every callback still holding the old start generation,
        // including the transport exit handler.
        ++generation;
        pendingOutcome = SessionOutcome.Stopped;
        // When the previous stop already finished, no new StopCoreAsync will run to set LastEnd,
        // so Stopped is written here and the finished task is returned.
        if (stopping?.IsCompleted == true) LastEnd = SessionOutcome.Stopped;
        return stopping ??= StopCoreAsync();
    }

    /// <summary>
    /// At most one worker stop runs per transport run; StartAsync clears workerStopping for the
    /// next run.
    /// </summary>
    private Task BeginWorkerStop() => workerStopping ??= StopWorkerAsync();

    private async Task StopWorkerAsync()
    {
        if (worker is not { } activeWorker) return;
        // A retryable session exit may already have begun worker cleanup. Confirm the
        // tracked disconnect rather than treating its named pipe's EOF as proof.
        var id = pendingStopId = checked(++stopSequence);
        workerStopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The stop request must be sent within one second and confirmed within five.
        using var sendLimit = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        try
        {
            await activeWorker.SendAsync(new { type = "stop", stopId = id }, sendLimit.Token);
            await workerStopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception original)
        {
            // An unconfirmed stop blocks future runs; the worker is also closed when it is still
            // the current one.
            cleanupBlocked = true;
            if (activeWorker == worker)
            {
                try { await CloseWorkerAsync(); }
                catch (Exception cleanup) { throw new AggregateException(original, cleanup); }
            }
            throw;
        }
    }

    /// <summary>
    /// The transport reader is cancelled and detached first, so late transport callbacks fail their
    /// owner check. Then the worker is stopped and the process disposed, and every error is
    /// collected.
    /// </summary>
    private async Task StopCoreAsync()
    {
        Connected = false;
        var life = transportLife;
        transportLife = null;
        life?.Cancel();

        var previous = transport;
        transport = null;
        List<Exception> failures = [];
        try
        {
            try { await BeginWorkerStop(); } catch (Exception error) { failures.Add(error); }
            if (previous != null)
                try { await previous.DisposeAsync(); }
                catch (Exception error)
                {
                    // A process that failed disposal without completing cleanup is kept so later
                    // starts refuse to run beside it.
                    if (!previous.CleanupCompleted) unrecoveredTransport = previous;
                    failures.Add(error);
                }
        }
        finally
        {
            life?.Dispose();
            if (failures.Count != 0) cleanupBlocked = true;
            // A successful cleanup publishes the run's classified outcome; any cleanup error turns
            // it into Failed.
            LastEnd = failures.Count == 0 ? pendingOutcome : SessionOutcome.Failed;
            Trace(SignalTraceKind.cleanup, diagnosticGeneration, diagnosticChild,
                failures.Count == 0 ? SignalTraceValue.cleaned : SignalTraceValue.cleanupFailed,
                previous?.ExitCode);
            StateChanged?.Invoke();
        }
        // A single error is rethrown with its original stack trace; several are thrown together.
        if (failures.Count == 1) ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures.Count > 1)
            throw new AggregateException("通信の停止中に複数のエラーが発生しました。", failures);
    }

    private async Task CloseWorkerAsync()
    {
        // The worker field is cleared before the dispose await, so the reader's exit handler finds
        // a different worker and skips its stop and failure path.
        workerLife?.Cancel();
        var active = worker;
        worker = null;
        if (active != null) await active.DisposeAsync();
        workerLife?.Dispose();
        workerLife = null;
    }

    /// <summary>
    /// The worker is closed even when stopping the transport throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await StopAsync(); }
        finally { await CloseWorkerAsync(); }
    }
}
