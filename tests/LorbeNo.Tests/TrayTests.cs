/*
 * Checks the tray program's platform-independent rules against the real classes: confirmation
 * tracking, text, wheel and pointer input, startup and command-line handling, encoder arguments,
 * session endings, login endpoints and localized texts. The input tests swap the static
 * InputController.Inject for a recorder and restore it on disposal, so no input reaches the
 * system. xUnit builds a fresh class instance for every test, so the recording lists always start
 * empty. The localization tests change the thread's UI culture and restore it in a finally block.
 */
using System.Drawing;
using System.Globalization;
using System.Resources;
using System.Text.Json;
using LorbeNo;
using LorbeNo.Shared;
using Xunit;

namespace LorbeNo.Tests;

// The tray program's rules that do not need Windows: they run here against the real classes.
public class TrayConfirmationTests
{
    /// <summary>
    /// Receives every start and end the monitor reports, in order, so each assertion can read the
    /// whole sequence.
    /// </summary>
    private readonly List<ConfirmationChange> changes = [];
    /// <summary>
    /// Receives desktop availability reports: a fault for an unreadable desktop, null when it can
    /// be read again.
    /// </summary>
    private readonly List<RemoteFault?> availability = [];

    [Fact]
    public void EachConfirmationStartsAndEndsOnceWithItsOwnId()
    {
        // Trace: start of the first confirmation, no change for the new title, end of the first
        // and start of the second when the process changes, then one end for the two nulls. That
        // gives true, false, true, false, and the second null adds nothing.
        var monitor = new ConfirmationMonitor(changes.Add);
        monitor.Observe(new WindowTarget(10, 20, "確認"));
        monitor.Observe(new WindowTarget(10, 20, "題名だけ変わった"));
        // Same handle, other process: the handle was reused by a new confirmation.
        monitor.Observe(new WindowTarget(10, 21, "別の確認"));
        monitor.Observe(null);
        monitor.Observe(null);

        Assert.Equal([true, false, true, false], changes.Select(change => change.Active));
        Assert.Equal(changes[0].EventId, changes[1].EventId);
        Assert.Equal(changes[2].EventId, changes[3].EventId);
        Assert.NotEqual(changes[0].EventId, changes[2].EventId);
        // Each confirmation's id is a Guid in the 32-hex-digit "N" form, shared by its start and
        // its end.
        Assert.True(Guid.TryParseExact(changes[0].EventId, "N", out _));
    }

    [Fact]
    public void AnUnreadableDesktopKeepsTheConfirmationAndIsReportedOncePerReason()
    {
        var monitor = new ConfirmationMonitor(changes.Add);
        // A readable desktop with a confirmation starts it and reports no availability change.
        monitor.Sample(() => new WindowTarget(11, 22, "確認"), availability.Add);
        Assert.Empty(availability);

        // Repeating the same reason is reported once, and a new reason is reported again. The
        // confirmation stays active throughout, so changes still holds only its start.
        monitor.Sample(() => throw new RemoteFault("DESKTOP_UNAVAILABLE", "x"), availability.Add);
        monitor.Sample(() => throw new RemoteFault("DESKTOP_UNAVAILABLE", "x"), availability.Add);
        monitor.Sample(() => throw new RemoteFault("DESKTOP_ATTACH_FAILED", "y"), availability.Add);
        Assert.Single(changes);
        Assert.Equal(["DESKTOP_UNAVAILABLE", "DESKTOP_ATTACH_FAILED"], availability.Select(fault => fault!.Code));

        // Seen again and gone: the end is reported, then the recovery.
        monitor.Sample(() => null, availability.Add);
        Assert.False(changes[^1].Active);
        Assert.Equal(changes[0].EventId, changes[^1].EventId);
        Assert.Null(availability[^1]);
        monitor.Sample(() => null, availability.Add);
        // The recovery is reported once: a second readable sample with nothing showing adds no
        // third null.
        Assert.Equal(3, availability.Count);
    }

    [Fact]
    public void OtherFailuresOfTheSamplePropagate()
    {
        var monitor = new ConfirmationMonitor(changes.Add);
        // Only desktop faults are absorbed; a fault with any other code leaves Sample and reports
        // nothing.
        var fault = Assert.Throws<RemoteFault>(() =>
            monitor.Sample(() => throw new RemoteFault("INVALID_COMMAND", "x"), availability.Add));
        Assert.Equal("INVALID_COMMAND", fault.Code);
        Assert.Empty(availability);
    }
}

// Text input without Windows: InputController.Inject stands in for SendInput.
public sealed class TrayInputTests : IDisposable
{
    /// <summary>
    /// Saved so Dispose can put the real injector back after each test.
    /// </summary>
    private readonly Func<InputGuardian.Input[], uint> original = InputController.Inject;
    private readonly List<int> calls = [];

    public void Dispose() => InputController.Inject = original;

    /// <summary>
    /// Installs a fake injector that records how many inputs each call carried and returns the
    /// count the test says Windows accepted.
    /// </summary>
    private void Accept(Func<int, uint> accepted) =>
        InputController.Inject = inputs => { calls.Add(inputs.Length); return accepted(inputs.Length); };

    [Fact]
    public void TextClosesTheImeThenSendsEachUtf16UnitDownAndUp()
    {
        // U+1F600 is two UTF-16 units; each goes as its own KEYEVENTF_UNICODE press and release.
        Assert.Equal([(0x1A, 0, 0u), (0x1A, 0, 2u), (0, 0xD83D, 4u), (0, 0xD83D, 6u), (0, 0xDE00, 4u), (0, 0xDE00, 6u)],
            InputController.TextKeys("\U0001F600").Select(key => ((int)key.VirtualKey, (int)key.ScanCode, key.Flags)));
    }

    [Fact]
    public void TextFailsUnlessWindowsTakesEveryInputAndIsNotResent()
    {
        // Windows accepts one input fewer than sent. For "日本語" that is 2 IME inputs plus 3 × 2 key
        // inputs = 8, and the single recorded call shows the batch is not retried.
        Accept(count => (uint)count - 1);
        Assert.Equal("INPUT_DENIED", Assert.Throws<RemoteFault>(() => InputController.TypeText("日本語")).Code);
        Assert.Equal([8], calls);
    }

    [Fact]
    public void EmptyTextAndTextOverTheLimitSendNothing()
    {
        Accept(count => (uint)count);
        // Empty text makes no call. 4097 characters are refused before any call, and 4096 go in
        // one batch of 2 + 8192 inputs.
        InputController.TypeText("");
        Assert.Equal("TEXT_TOO_LONG", Assert.Throws<RemoteFault>(() => InputController.TypeText(new string('あ', 4097))).Code);
        InputController.TypeText(new string('あ', 4096));
        Assert.Equal([2 + 4096 * 2], calls);
    }

    [Fact]
    public void WheelCarriesFractionsInBothDirectionsUntilReset()
    {
        var wheel = new WheelAccumulator();
        // 0.6 alone yields nothing; the carried 0.6 plus 0.6 is 1.2, giving one step and keeping
        // 0.2. The negative axis mirrors this.
        Assert.Equal((0, 0), wheel.Add(0.6, -0.6));
        Assert.Equal((1, -1), wheel.Add(0.6, -0.6));
        // Brings the carry to 0.7; without the reset the next 0.5 would make 1.2 and emit a step.
        wheel.Add(0.5, -0.5);
        wheel.Reset();
        Assert.Equal((0, 0), wheel.Add(0.5, -0.5));
    }

    [Fact]
    public void WheelKeepsDirectionAtTheIntegerLimitAndRefusesNonFiniteAmounts()
    {
        var wheel = new WheelAccumulator();
        // An amount too large for an int is clipped to ±int.MaxValue (not int.MinValue). The
        // clipped excess is not carried, because the next zero add yields (0, 0).
        Assert.Equal((int.MaxValue, -int.MaxValue), wheel.Add(1e12, -1e12));
        Assert.Equal((0, 0), wheel.Add(0, 0));
        Assert.Throws<RemoteFault>(() => wheel.Add(0, double.PositiveInfinity));
    }

    /// <summary>
    /// A 1001-pixel span holds pixels 0 to 1000, so the tests read a full move of 1 as 1000 pixels.
    /// </summary>
    private static readonly Rectangle Area = new(0, 0, 1001, 1001);

    [Fact]
    public void PointerCarriesOnlyCommittedMovesAndResetDropsTheCarry()
    {
        var pointer = new RelativePointer();
        var point = new Point(10, 10);
        // 0.0005 × 1000 is half a pixel, so the planned point stays at (10, 10) and only the carry
        // changes.
        var half = pointer.Plan(Area, point, 0.0005, -0.0005);
        // An uncommitted plan (a refused injection) leaves the carry as it was.
        Assert.Equal(point, pointer.Plan(Area, point, 0.0005, -0.0005).Point);
        pointer.Commit(half);
        // The committed half plus another half makes one whole pixel: (11, 9).
        Assert.Equal(new Point(11, 9), pointer.Plan(Area, point, 0.0005, -0.0005).Point);
        pointer.Reset();
        Assert.Equal(point, pointer.Plan(Area, point, 0.0005, -0.0005).Point);
    }

    [Fact]
    public void PointerStopsAtTheEdgeAndLeavesItAtOnce()
    {
        var pointer = new RelativePointer();
        // From (990, 5), a move of (1, -1) overshoots by 1000 pixels and is clamped to the corner
        // pixels (1000, 0).
        var edge = pointer.Plan(Area, new Point(990, 5), 1, -1);
        pointer.Commit(edge);
        Assert.Equal(new Point(1000, 0), edge.Point);
        // A one-pixel move back leaves the edge at once, because the clamped overshoot was not
        // carried.
        Assert.Equal(new Point(999, 1), pointer.Plan(Area, edge.Point, -0.001, 0.001).Point);
        // A cursor outside the area enters from the edge pixel it was beyond.
        Assert.Equal(new Point(0, 1000), RelativePointer.Clamp(Area, new Point(-5, 2000)));
        // An offset area scales by its own spans, 1000 and 500: -500 + 100 = -400 and -250 - 50 =
        // -300.
        Assert.Equal(new Point(-400, -300),
            pointer.Plan(new Rectangle(-1000, -500, 1001, 501), new Point(-500, -250), 0.1, -0.1).Point);
    }

    /// <summary>
    /// NaN and a move larger than the whole area (1.01) are both refused with a fault.
    /// </summary>
    [Theory]
    [InlineData(double.NaN, 0)]
    [InlineData(1.01, 0)]
    public void PointerRefusesMovesOutsideTheArea(double x, double y) =>
        Assert.Throws<RemoteFault>(() => new RelativePointer().Plan(Area, new Point(1, 1), x, y));
}

public class TrayStartupTests
{
    /// <summary>
    /// A typical install path with a space, so quoting matters.
    /// </summary>
    private const string Exe = @"C:\Program Files\OL RemoteWindow\LorbeNo.exe";
    /// <summary>
    /// The bare quoted executable is the old startup entry form; Quiet adds the flag that
    /// suppresses onboarding.
    /// </summary>
    private static readonly string Quoted = DesktopProcess.QuoteArgument(Exe);
    private static readonly string Quiet = Quoted + " --no-onboarding";

    [Fact]
    public void OnlyTheOldEntryOfThisExecutableMigrates()
    {
        Assert.Equal(Quiet, StartupRegistration.Upgrade(Quoted, Exe));
        // Nothing migrates when there is no entry, when the entry is already quiet, when it
        // carries other arguments, or when it belongs to another executable.
        foreach (var current in new[] { null, Quiet, Quoted + " --server custom", DesktopProcess.QuoteArgument(@"C:\Other\LorbeNo.exe") })
            Assert.Null(StartupRegistration.Upgrade(current, Exe));
    }

    [Fact]
    public void TheDefaultEntryIsMadeOnlyForAnInstalledCopyWithNoEntryNorOptOut()
    {
        Assert.Equal(Quiet, StartupRegistration.Default(null, false, Exe, @"C:\Program Files"));
        Assert.Null(StartupRegistration.Default(null, true, Exe, @"C:\Program Files"));
        Assert.Null(StartupRegistration.Default(Quoted, false, Exe, @"C:\Program Files"));
        // A copy outside the given folder gets no entry, even though its path begins with the same
        // text.
        Assert.Null(StartupRegistration.Default(null, false, @"C:\Program Files (x86)\LorbeNo.exe", @"C:\Program Files"));
    }

    [Fact]
    public void CommandLineTakesTheFirstValueAndRefusesMissingOrRepeatedTargets()
    {
        // Each option takes the argument after its first occurrence, found independently. So
        // "--server" takes "--stun", "--stun" takes "--quality", "--quality" takes "fine", and the
        // later "--server x" is ignored.
        var options = CommandLine.Parse(["--server", "--stun", "--quality", "fine", "--server", "x", "--no-onboarding"]);
        // A value is the next argument even when it looks like a flag.
        Assert.Equal("--stun", options.Server);
        Assert.Equal("--quality", options.Stun);
        Assert.Equal("fine", options.Quality);
        Assert.True(options.NoOnboarding);
        // A flag with no following value, or a repeated diagnostics target, throws instead of
        // parsing.
        Assert.Throws<ArgumentException>(() => CommandLine.Parse(["--report"]));
        Assert.Throws<ArgumentException>(() =>
            CommandLine.Parse(["--signal-diagnostics", "a", "--signal-diagnostics", "b"]));
    }

    // A mode flag in no mode's form exits 2 rather than starting the tray, which saves settings.
    [Fact]
    public void AModeFlagOutsideItsModesFormIsAWrongArgument() =>
        Assert.Equal(2, Program.Main(["--preview-pairing", "live"]));

    /// <summary>
    /// Valid forms are one target, optionally after the quiet flag. Refused: a flag or blank as the
    /// target, any extra option, and a repeated quiet flag.
    /// </summary>
    [Theory]
    [InlineData(true, "--signal-diagnostics", "trace.json")]
    [InlineData(true, "--no-onboarding", "--signal-diagnostics", "trace.json")]
    [InlineData(false, "--signal-diagnostics", "--no-onboarding")]
    [InlineData(false, "--signal-diagnostics", " ", "--no-onboarding")]
    [InlineData(false, "--signal-diagnostics", "a", "--server")]
    [InlineData(false, "--signal-diagnostics", "a", "--no-onboarding", "--no-onboarding")]
    public void DiagnosticArgumentsAreExactlyOneTargetAndAnOptionalQuietFlag(bool valid, params string[] args) =>
        Assert.Equal(valid, DiagnosticStartup.ValidArguments(args));

    [Fact]
    public void DiagnosticStartLaysOptionsOverSettingsAndMapsFailuresToExitCodes()
    {
        var saved = new AppSettings("wss://saved/v1/signal", "stun:saved", "nvidia", "fine");
        // Only the options that were given replace saved settings: the server and quality change,
        // while STUN and encoder keep their saved values.
        var snapshot = DiagnosticStartup.Prepare(new CommandLine(Server: "wss://given/v1/signal", Quality: "smooth"),
            () => saved, () => true);
        Assert.Equal(saved with { Server = "wss://given/v1/signal", Quality = "smooth" }, snapshot.Settings);

        var prepared = false;
        // With false, Run returns singleInstance without calling the prepare callback, as the
        // untouched flag shows.
        Assert.Equal((int)DiagnosticExit.singleInstance,
            DiagnosticStartup.Run(false, () => { prepared = true; return snapshot; }, _ => 0));
        Assert.False(prepared);
        // Each exit code comes from the key check: true gives success, false gives notAdmitted,
        // and a throw gives startupFailed. A failing run callback also gives startupFailed.
        int Start(Func<bool> hasKey) => DiagnosticStartup.Run(true,
            () => DiagnosticStartup.Prepare(new CommandLine(), () => saved, hasKey), _ => 0);
        Assert.Equal((int)DiagnosticExit.success, Start(() => true));
        Assert.Equal((int)DiagnosticExit.notAdmitted, Start(() => false));
        Assert.Equal((int)DiagnosticExit.startupFailed, Start(() => throw new IOException()));
        Assert.Equal((int)DiagnosticExit.startupFailed,
            DiagnosticStartup.Run(true, () => snapshot, _ => throw new InvalidOperationException()));
    }
}

public class TrayEncoderTests
{
    /// <summary>
    /// A window target with a 1000 × 1600 area, which the capture must scale down to fit the
    /// profile.
    /// </summary>
    private static readonly CaptureSurface Window =
        new(new WindowTarget(123, 456, "検証"), new Rectangle(100, 100, 1000, 1600), false, false, "Default");

    [Theory]
    [InlineData("nvidia", "h264_nvenc")]
    [InlineData("intel", "h264_qsv")]
    public void AWindowIsCapturedAtTheFittedSizeAndSentOnlyToLoopback(string encoder, string codec)
    {
        // The height 1600 fits to 1080, so the width 1000 × 1080 / 1600 = 675 is taken down to the
        // even 674. The 5250 ms start becomes an offset of -5.250 seconds.
        var args = EncoderArguments.BuildVideo(Window, EncoderProfile.Find("smooth"), encoder, 5004,
            DateTimeOffset.FromUnixTimeMilliseconds(5250), 4567);
        Assert.Contains("gfxcapture=hwnd=123:max_framerate=120:width=674:height=1080:" +
            "resize_mode=scale_aspect:capture_cursor=0:capture_border=0", args);
        Assert.Equal("-5.250", args[args.ToList().IndexOf("-itsoffset") + 1]);
        Assert.Equal(codec, args[args.ToList().IndexOf("-c:v") + 1]);
        Assert.Equal("4567", args[args.ToList().IndexOf("-ssrc") + 1]);
        // The stream goes only to loopback RTP, in packets of at most 1200 bytes.
        Assert.Equal("rtp://127.0.0.1:5004?pkt_size=1200", args[^1]);
        // Only NVIDIA takes gfxcapture's frames as they are; the others scale into nv12 first.
        Assert.Equal(encoder != "nvidia", args.Contains("hwdownload,format=bgra,scale=674:1080,format=nv12"));
    }

    [Fact]
    public void UnknownEncodersAndQualitiesAreRefused()
    {
        Assert.Equal("UNSUPPORTED_ENCODER", Assert.Throws<RemoteFault>(() => EncoderArguments.Hardware("auto")).Code);
        Assert.Equal("UNSUPPORTED_QUALITY", Assert.Throws<RemoteFault>(() => EncoderProfile.Find("ultra")).Code);
    }

    [Fact]
    public void FitKeepsTheRatioOnEvenPixelsAndNeverEnlarges()
    {
        // 3000 × 2000 fits the standard profile at 1080 × 720, keeping the 3:2 ratio.
        Assert.Equal(new Size(1080, 720), EncoderProfile.Find("standard").Fit(new Size(3000, 2000)));
        // 1001 × 601 is never enlarged; each side is only taken down to the even 1000 × 600.
        Assert.Equal(new Size(1000, 600), EncoderProfile.Find("wqhd120").Fit(new Size(1001, 601)));
        // A 1-pixel-wide source cannot give a valid even size, so it is refused.
        Assert.Equal("INVALID_SIZE", Assert.Throws<RemoteFault>(() => EncoderProfile.Find("fine").Fit(new Size(1, 100))).Code);
    }
}

public class TraySessionTests
{
    /// <summary>
    /// Parses the text and reads its root, so each test can pass JSON literally.
    /// </summary>
    private static SessionEnding Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        return SessionEnding.Parse(document.RootElement);
    }

    /// <summary>
    /// Refused: a missing or non-boolean "connected", an unknown reason, another message type, and
    /// any extra field.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":\"session_ended\",\"reason\":\"peer_left\"}")]
    [InlineData("{\"type\":\"session_ended\",\"reason\":\"unknown\",\"connected\":true}")]
    [InlineData("{\"type\":\"session_ended\",\"reason\":\"peer_left\",\"connected\":1}")]
    [InlineData("{\"type\":\"status\",\"reason\":\"peer_left\",\"connected\":true}")]
    [InlineData("{\"type\":\"session_ended\",\"reason\":\"peer_left\",\"connected\":true,\"extra\":1}")]
    public void MalformedEndingsAreRefused(string json) =>
        Assert.Equal("TRANSPORT_RESPONSE_INVALID", Assert.Throws<RemoteFault>(() => Parse(json)).Code);

    [Fact]
    public void EndingsMatchOnlyTheirOwnExit()
    {
        var replaced = Parse("{\"type\":\"session_ended\",\"reason\":\"session_replaced\",\"connected\":true}");
        // The arguments are the exit code, fault code, connected flag and status; a replaced
        // session matches only exit 0 while connected.
        Assert.True(replaced.Matches(0, null, true, "session_replaced"));
        Assert.False(replaced.Matches(1, null, true, "session_replaced"));
        Assert.False(replaced.Matches(0, null, false, "session_replaced"));

        var left = Parse("{\"type\":\"session_ended\",\"reason\":\"peer_left\",\"connected\":false}");
        Assert.Null(left.ExpectedStatus);
        // A peer_left ending expects no status, so it matches only when the status is null.
        Assert.True(left.Matches(1, "PEER_LEFT", false, null!));
        Assert.False(left.Matches(1, "PEER_LEFT", false, "disconnected"));

        var rtcp = Parse("{\"type\":\"session_ended\",\"reason\":\"rtcp_closed\",\"connected\":true}");
        // An rtcp_closed ending matches only its own fault code, not another disconnect code.
        Assert.True(rtcp.Matches(1, "RTCP_READ_FAILED", true, "disconnected"));
        Assert.False(rtcp.Matches(1, "PEER_DISCONNECTED", true, "disconnected"));
    }

    [Fact]
    public void OnlyListedCodesAreTemporaryAndSharedOutcomesNeverRetry()
    {
        Assert.True(SessionOutcome.IsTemporary("TIME_OFF"));
        Assert.False(SessionOutcome.IsTemporary("ROOM_BUSY"));
        Assert.False(SessionOutcome.Stopped.Retry || SessionOutcome.Failed.Retry);
    }

    [Fact]
    public void LoginEndpointsComeFromTheSignalUrl()
    {
        // The ws and wss schemes become http and https, and "/signal" is dropped to give the base
        // that the hosts path extends.
        var endpoints = LoginEndpoints.From("wss://broker.example/remote-window/v1/signal");
        Assert.Equal("https://broker.example/remote-window/v1", endpoints.KeyholeBase.AbsoluteUri);
        Assert.Equal("https://broker.example/remote-window/v1/hosts", endpoints.Hosts.AbsoluteUri);
        Assert.Equal("http://127.0.0.1:18980/v1/signal", LoginEndpoints.From("ws://127.0.0.1:18980/v1/signal").Signal.AbsoluteUri);
        // An https URL, another API version or non-URL text each throw InvalidDataException.
        foreach (var url in new[] { "https://broker.example/v1/signal", "wss://broker.example/v2/signal", "no url" })
            Assert.Throws<InvalidDataException>(() => LoginEndpoints.From(url));
    }
}

public class TrayLocalizationTests
{
    [Theory]
    [InlineData("ja-JP", "コピーしました", "サインインが必要です。")]
    [InlineData("en-US", "Copied", "Sign-in is required.")]
    [InlineData("ko-KR", "복사됨", "로그인이 필요합니다.")]
    [InlineData("zh-CN", "已复制", "需要登录。")]
    [InlineData("zh-TW", "已複製", "需要登入。")]
    public void TextsAndFailuresFollowTheDisplayLanguage(string culture, string copied, string signInRequired)
    {
        var original = CultureInfo.CurrentUICulture;
        try
        {
            // The UI culture is per thread; finally restores it so later tests see the original.
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
            Assert.Equal(copied, L10n.Text("コピーしました"));
            // Only the start is compared, since a failure's text may carry more after its heading.
            Assert.StartsWith(signInRequired, L10n.Failure("signin_required"));
            // An unknown failure keeps its original text as the detail, under a translated heading.
            var unknown = L10n.Failure("UNKNOWN_DETAIL");
            Assert.Contains("UNKNOWN_DETAIL", unknown);
            Assert.StartsWith(L10n.Text("Windowsホストでエラーが発生しました。"), unknown);
        }
        finally { CultureInfo.CurrentUICulture = original; }
    }

    [Fact]
    public void EveryLanguageTranslatesTheSameTexts()
    {
        // The resource keys are the Japanese source texts, as the lookups above show.
        var resources = new ResourceManager("LorbeNo.Resources.Strings", typeof(L10n).Assembly);
        // tryParents is false, so each set holds only the keys its own culture defines.
        string[] Keys(string culture) => resources.GetResourceSet(CultureInfo.GetCultureInfo(culture), true, false)!
            .Cast<System.Collections.DictionaryEntry>().Select(entry => (string)entry.Key).Order().ToArray();
        var english = Keys("en");
        // The form's text, the tray menu's window choice, and the host's own text for NOT_SIGNED_IN.
        foreach (var text in new[] { "コピーしました", "共有するウィンドウ", "この端末は登録から外れています。QRコードで接続し直してください。" })
            Assert.Contains(text, english);
        // Korean and both Chinese sets must hold exactly the English key set, with none missing
        // and none extra.
        foreach (var culture in new[] { "ko", "zh-Hans", "zh-Hant" }) Assert.Equal(english, Keys(culture));
    }
}
