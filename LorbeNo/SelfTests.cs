/*
 * Runs built-in checks over the desktop host's parts, chosen by an optional focus name:
 * confirmation monitoring, login endpoints and the QR sign-in flow, localization, encoder and
 * input helpers, wheel and pointer accumulation, startup registration, the named-pipe JSON channel
 * and desktop-thread resolution. Every check goes through the local Check function. It throws
 * InvalidOperationException at the first false condition and otherwise appends the check's name to
 * a shared list. A few checks add their name directly after catching an expected exception. A null
 * focus runs every block except desktop-confirmation, which needs real forms and runs only when
 * named. On success the count and names are serialized as indented JSON, written to the output
 * path if one is given, and 0 is returned.
 */
using Jallevan.LoginBilling.Desktop;
using System.Drawing;
using System.IO.Pipes;
using System.Text.Json;

namespace LorbeNo;

internal static class SelfTests
{
    /// <summary>
    /// A failed check surfaces as an exception, not as a return code, so the only return value is
    /// 0.
    /// </summary>
    public static int Run(string? output, string? focus = null)
    {
        var checks = new List<string>();
        // An unknown focus is rejected before any block runs, so a mistyped name cannot pass with
        // zero checks.
        if (focus is not (null or "wheel" or "mouse" or "login" or "startup" or "local-channel"
            or "desktop-thread" or "localization" or "desktop-confirmation" or "confirmation-monitor"))
            throw new ArgumentException("未知の検証対象です。");

        if (focus is null or "confirmation-monitor")
        {
            var reported = new List<ConfirmationChange>();
            // The monitor's callback is reported.Add, so the list holds the notifications in the
            // order they were sent.
            var monitor = new ConfirmationMonitor(reported.Add);
            monitor.Observe(null);
            Check(reported.Count == 0, "確認なしでは通知しない");
            // The first confirmation yields one active change whose event id must parse as a
            // 32-digit "N" format GUID.
            monitor.Observe(new WindowTarget(10, 20, "確認"));
            Check(reported.Count == 1 && reported[0].Active &&
                Guid.TryParseExact(reported[0].EventId, "N", out _),
                "配信状態に依存せず確認の発生を識別する");
            // Same handle 10 and same process 20 with only a new title counts as the same
            // confirmation, so the count stays 1.
            monitor.Observe(new WindowTarget(10, 20, "タイトルが変わった確認"));
            Check(reported.Count == 1, "同じ確認を重複通知せず本文の変化を送らない");
            // Handle 10 is reused by process 21. The count must go from 1 to 3: an end carrying
            // the old id, then a start with a fresh id.
            monitor.Observe(new WindowTarget(10, 21, "別の確認"));
            Check(reported.Count == 3 && !reported[1].Active && reported[1].EventId == reported[0].EventId &&
                reported[2].Active && reported[2].EventId != reported[0].EventId,
                "窓の番号が再利用されても旧確認の終了と新確認の発生を区別する");
            // Two null observations in a row must add only one end, so the count goes from 3 to 4.
            monitor.Observe(null);
            monitor.Observe(null);
            Check(reported.Count == 4 && !reported[3].Active && reported[3].EventId == reported[2].EventId,
                "確認の終了も一回だけ通知する");

            // The element type is nullable because recovery is reported as a null fault.
            var failures = new List<RemoteFault?>();
            monitor.Observe(new WindowTarget(11, 22, "確認"));
            var unchanged = reported.Count;
            // Two identical DESKTOP_UNAVAILABLE failures must leave the confirmation open and
            // record only one failure.
            monitor.Sample(() => throw new RemoteFault("DESKTOP_UNAVAILABLE", "試験用のOS取得失敗"), failures.Add);
            monitor.Sample(() => throw new RemoteFault("DESKTOP_UNAVAILABLE", "試験用のOS取得失敗"), failures.Add);
            Check(reported.Count == unchanged && failures.Count == 1 &&
                failures[0]?.Code == "DESKTOP_UNAVAILABLE",
                "観測不能を終了と誤認せず同じ理由を繰り返し通知しない");
            // A sampler that returns null ends the open confirmation and appends null to the
            // failures as the recovery signal.
            monitor.Sample(() => null, failures.Add);
            Check(reported.Count == unchanged + 1 && !reported[^1].Active && failures.Count == 2 &&
                failures[^1] is null, "OSの観測回復後に終了と回復を知らせる");
            // INVALID_COMMAND must escape Sample. If it were swallowed, the plain Exception below
            // would miss the filtered catch and fail the run.
            try
            {
                monitor.Sample(() => throw new RemoteFault("INVALID_COMMAND", "試験"), failures.Add);
                throw new Exception("内部の失敗を握りつぶしました。");
            }
            catch (RemoteFault error) when (error.Code == "INVALID_COMMAND")
            {
                checks.Add("監視に無関係な失敗は伝播させる");
            }
        }
        if (focus is null or "login")
        {
            // The wss broker URL maps to https. The keyhole base drops the trailing "/signal", and
            // "/hosts" is appended to that base.
            var endpoints = LoginEndpoints.From("wss://broker.example/remote-window/v1/signal");
            Check(endpoints.KeyholeBase.AbsoluteUri == "https://broker.example/remote-window/v1" &&
                endpoints.Signal.AbsoluteUri == "https://broker.example/remote-window/v1/signal" &&
                endpoints.Hosts.AbsoluteUri == "https://broker.example/remote-window/v1/hosts",
                "仲介のURLから鍵穴・署名の対象・一覧のURLを決める");
            // A ws loopback URL with a port maps to plain http and keeps its port.
            Check(LoginEndpoints.From("ws://127.0.0.1:18980/v1/signal").KeyholeBase.AbsoluteUri ==
                "http://127.0.0.1:18980/v1", "試験用の仲介はhttpのloopback");
            // Each URL must throw InvalidDataException: an https scheme, a path without "/signal",
            // and text that is not a URL. The Exception thrown after a success is not caught here.
            foreach (var url in new[] { "https://broker.example/v1/signal", "wss://broker.example/other", "not a url" })
            {
                try
                {
                    LoginEndpoints.From(url);
                    throw new Exception("不正なURLを受け付けました。");
                }
                catch (InvalidDataException) { }
            }

            // 鍵がなければ、署名ヘッダーを作らない
            var store = new MemoryDeviceKeyStore();
            // Both stores start empty, so this platform has no key to sign with.
            using (var platform = new LoginPlatform(new LoginConfig("client.example", null, null, null, null, "lorbeno"),
                "wss://broker.example/remote-window/v1/signal", _ => { }, null, new MemoryPassStore(), store))
                Check(platform.SignalHeader() is null && !platform.HasKey,
                    "鍵がなければ署名ヘッダーを作らない");

            // 鍵を作り、同じ鍵で署名する
            var keys = new DeviceKeys(store);
            // Creates a key in the same store object, so the platform built next finds it. The
            // call is waited on synchronously.
            keys.ForAccountAsync("google", "subject", null).GetAwaiter().GetResult();
            using (var platform = new LoginPlatform(new LoginConfig("client.example", null, null, null, null, "lorbeno"),
                "wss://broker.example/remote-window/v1/signal", _ => { }, null, new MemoryPassStore(), store))
            {
                // 署名ヘッダーは呼ぶたびに別のnonceを使う
                var first = platform.SignalHeader();
                var second = platform.SignalHeader();
                // Two consecutive headers must differ. The first must match the layout "v1 k=… t=…
                // n=… s=…" with 87, digits, 22 and 86 non-space characters.
                Check(first is not null && second is not null && first != second &&
                    System.Text.RegularExpressions.Regex.IsMatch(first, @"^v1 k=\S{87} t=\d+ n=\S{22} s=\S{86}$"),
                    "署名ヘッダーは形式どおりで、呼ぶたびに別のnonceを持つ");
                // A request to another origin gets no signature header.
                Check(platform.Header(HttpMethod.Post, new Uri("https://other.example/v1/x"), ReadOnlySpan<byte>.Empty) is null,
                    "別のoriginには署名しない");
            }

            // QRの出し方の流れ（実機の作法を決定的に置き換えた試験の作法）
            var fake = new FakePlatform();
            var flow = new LoginFlow(fake);
            Check(flow.State == LoginState.SignedOut, "サインインも鍵もなければサインアウト");
            // サインインの依頼がすぐ失敗したら、利用者の操作で再試行するまで繰り返さない
            fake.Fail = "signin_failed";
            flow.SignInAsync("google").GetAwaiter().GetResult();
            // SpinUntil waits up to 3000 ms for the failure. The extra 100 ms sleep gives an
            // unwanted automatic retry time to show up in fake.Begins.
            SpinWait.SpinUntil(() => flow.State == LoginState.SignedOut && flow.Failure == "signin_failed", 3000);
            Thread.Sleep(100);
            Check(flow.State == LoginState.SignedOut && flow.Failure == "signin_failed" && fake.Begins == 1,
                "最初のQRのサインインの失敗は、理由を出してサインアウトのまま戻り、繰り返さない");
            fake.Fail = null;
            // サインインの依頼は受け付ける時にQRを出す
            flow.SignInAsync("google").GetAwaiter().GetResult();
            // A failing begin throws before made is incremented, so this second begin (Begins 2)
            // produces "qr-1".
            SpinWait.SpinUntil(() => flow.Qr == "qr-1", 3000);
            Check(fake.Begins == 2 && fake.Provider == "google",
                "サインインはQRの依頼の1度だけ（先に別のサインインを行わない）");
            Check(flow.State == LoginState.NotAdmitted && flow.Qr == "qr-1" && flow.Code == null,
                "サインイン後は未承認でQRを出し、参加コードは利用者の操作まで作らない");
            // 参加コードを作る操作でも同じQRのまま作る
            flow.MakeCodeAsync().GetAwaiter().GetResult();
            // The fake binds the code as "code-" plus the QR, so "code-qr-1" proves the code came
            // from the same request.
            Check(flow.Code == "code-qr-1" && flow.Qr == "qr-1", "参加コードを作ると、QRのまま同じ依頼のコードを出す");
            // QRを出したまま時間切れ: 理由を出して止まり、自動で次の依頼を出さない
            fake.Expire();
            SpinWait.SpinUntil(() => flow.Failure == "request_expired", 3000);
            Thread.Sleep(100);
            Check(flow.State == LoginState.NotAdmitted && flow.Qr == null && !flow.Busy &&
                flow.Failure == "request_expired" && fake.Begins == 2,
                "QRが切れたら理由を出して止まり、自動でブラウザを開かない");
            // 新しいQRの操作で作り直せる（行き止まりにしない）
            flow.RenewAsync().GetAwaiter().GetResult();
            SpinWait.SpinUntil(() => flow.Qr == "qr-2", 3000);
            Check(flow.State == LoginState.NotAdmitted && flow.Qr == "qr-2" && fake.Begins == 3,
                "「新しいQRコードを作る」で1回だけ作り直す（行き止まりにならない）");
            // 承認されたらQRは消える
            fake.Admit();
            SpinWait.SpinUntil(() => flow.State == LoginState.Admitted, 3000);
            Check(flow.State == LoginState.Admitted && flow.Qr == null && flow.Code == null,
                "承認で承認済みになりQRと参加コードを消す");
            // 承認が取り消されたら: 理由を出して未承認へ戻り、自動でブラウザを開かない
            flow.MarkNotAdmitted();
            Thread.Sleep(100);
            Check(flow.State == LoginState.NotAdmitted && flow.Qr == null && !flow.Busy &&
                flow.Failure == "not_signed_in" && fake.Begins == 3,
                "承認が取り消されたら理由を出して止まり、自動でブラウザを開かない");
            // A user-driven renew after revocation begins again: Begins 4, "qr-3".
            flow.RenewAsync().GetAwaiter().GetResult();
            SpinWait.SpinUntil(() => flow.Qr == "qr-3", 3000);
            Check(flow.State == LoginState.NotAdmitted && flow.Qr == "qr-3" && fake.Begins == 4,
                "承認の取り消しの後も、利用者の操作でQRを作る");
            // サインアウトは鍵の削除であり、依頼を消すだけの操作ではない
            flow.SignOutAsync().GetAwaiter().GetResult();
            Check(flow.State == LoginState.SignedOut && fake.SignedOut, "サインアウトで鍵穴から外れ、サインアウト状態へ戻る");
        }

        if (focus is null or "localization")
        {
            // The UI culture is process-visible state. It is restored in finally so later blocks
            // and the caller keep the original.
            var originalCulture = System.Globalization.CultureInfo.CurrentUICulture;
            try
            {
                foreach (var (name, expected) in new[]
                {
                    ("ja-JP", "コピーしました"),
                    ("en-US", "Copied"),
                    ("ko-KR", "복사됨"),
                    ("zh-CN", "已复制"),
                    ("zh-TW", "已複製")
                })
                {
                    System.Globalization.CultureInfo.CurrentUICulture =
                        System.Globalization.CultureInfo.GetCultureInfo(name);
                    // The Japanese source text is the lookup key, and each culture must resolve it
                    // to its own translation.
                    Check(L10n.Text("コピーしました") == expected, name + ": OS表示言語からサテライトリソースを取得");
                    // An unknown failure code must still appear inside the localized failure text.
                    Check(L10n.Failure("UNKNOWN_DETAIL").Contains("UNKNOWN_DETAIL"),
                        name + ": 未知のエラー原文を詳細に保持");
                }
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentUICulture = originalCulture;
            }
        }

        if (focus is null)
        {
            // Scaling 1000x1600 to a height of 1080 gives a width of 675. The expected 674 is the
            // even width just below it.
            Check(EncoderProfile.Find("smooth").Fit(new Size(1000, 1600)) == new Size(674, 1080),
                "縦長windowの比率と偶数pixel");
            // A window smaller than the profile keeps its size and is not enlarged.
            Check(EncoderProfile.Find("wqhd120").Fit(new Size(640, 480)) == new Size(640, 480),
                "小さいwindowを拡大しない");
            // Under Windows quoting rules the trailing backslash is doubled, so it cannot escape
            // the closing quote.
            Check(DesktopProcess.QuoteArgument(@"C:\a b\") == "\"C:\\a b\\\\\"",
                "Windows末尾backslashの引数境界");
            // An embedded quote is escaped with a backslash inside the surrounding quotes.
            Check(DesktopProcess.QuoteArgument("a\"b") == "\"a\\\"b\"",
                "Windows引用符の引数境界");
            Check(InputController.SupportsKey("KeyW") && InputController.SupportsKey("IntlYen") &&
                !InputController.SupportsKey("Command"), "物理キーの対応範囲");
            // Two leading entries share the first value 26 with flags 0 then 2. Each character
            // then appears twice with its code unit and flags 4 then 6, in text order, so "のa"
            // gives six entries.
            Check(InputController.TextKeys("のa").SequenceEqual([
                ((ushort)26, (ushort)0, 0u),
                ((ushort)26, (ushort)0, 2u),
                ((ushort)0, (ushort)0x306E, 4u),
                ((ushort)0, (ushort)0x306E, 6u),
                ((ushort)0, (ushort)0x0061, 4u),
                ((ushort)0, (ushort)0x0061, 6u)
            ]), "文字の前に同じ入力列でIMEを閉じ、文字は順に押下・解放する");
            var injected = new List<int>();
            // Inject is static and shared, so the original delegate is restored in finally even
            // when a check throws.
            var originalInject = InputController.Inject;
            try
            {
                // The stub reports 0 accepted inputs. One call of 4 inputs (2 leading plus 2 for
                // "の") must end in INPUT_DENIED.
                InputController.Inject = inputs => { injected.Add(inputs.Length); return 0; };
                var notApplied = Record(() => InputController.TypeText("の"));
                Check(notApplied is not null && notApplied.Code == "INPUT_DENIED" && injected.SequenceEqual([4]),
                    "OSが0件だけ受け付けた文字入力をerrorにする");
                injected.Clear();
                // Accepting 1 of 8 inputs (2 leading plus 2 for each of three characters) must
                // still fail, and in a single call with no resend.
                InputController.Inject = inputs => { injected.Add(inputs.Length); return 1; };
                var partial = Record(() => InputController.TypeText("日本語"));
                Check(partial is not null && partial.Code == "INPUT_DENIED" && injected.SequenceEqual([8]),
                    "IMEのOFFだけ通った部分成功もerrorにし、再送しない");
                injected.Clear();
                // Empty text succeeds without injecting. 4097 characters fail with TEXT_TOO_LONG
                // before Inject is ever called.
                Check(
                    Record(() => InputController.TypeText("")) is null &&
                    Record(() => InputController.TypeText(new string('あ', 4097))) is { Code: "TEXT_TOO_LONG" } &&
                    injected.Count == 0,
                    "空文字は成功、上限超は注入前に拒否");
                using var closed = JsonDocument.Parse(
                    "{\"type\":\"text\",\"text\":\"の\"}");
                // Handle 0 with this process id is a target that cannot be confirmed, so it fails
                // with WINDOW_CLOSED and nothing is injected.
                var closedWindow = Record(() => new InputController(null).Execute(closed.RootElement,
                    new WindowTarget(0, Environment.ProcessId, "閉じた窓"), false));
                Check(closedWindow is not null && closedWindow.Code == "WINDOW_CLOSED" && injected.Count == 0,
                    "対象を確かめられない時はIMEのOFFも文字も送らない");
            }
            finally { InputController.Inject = originalInject; }
            var surface = new CaptureSurface(new WindowTarget(123, 456, "検証"),
                new Rectangle(100, 100, 1280, 720), false, false, "Default");
            // The same surface and profile are built once for each of three GPU names, with video
            // on port 5004, audio on 5006 and SSRC 4567.
            foreach (var gpu in new[] { "nvidia", "intel", "amd" })
            {
                var args = EncoderArguments.BuildVideo(surface, EncoderProfile.Find("smooth"), gpu, 5004,
                    DateTimeOffset.UnixEpoch, 4567);
                var audio = EncoderArguments.BuildAudio(@"\\.\pipe\test", 5006, DateTimeOffset.UnixEpoch);
                // mediaの送出先は、この端末の中のWebRTC受け口だけ
                Check(args.Contains("rtp://127.0.0.1:5004?pkt_size=1200") &&
                    audio.Contains("rtp://127.0.0.1:5006?pkt_size=1200"),
                    gpu + ": mediaの送出先はloopbackだけ");
                Check(args.Contains("skip_rtcp") && audio.Contains("skip_rtcp"),
                    gpu + ": RTCPはWebRTCで所有し隣のRTP受け口へ送らない");
                // This only checks substrings: "4567" and "60" must appear and "whip" must not.
                Check(args.Contains("4567") && args.Contains("60") && !args.Contains("whip"),
                    gpu + ": 明示SSRCと短GOP");
            }

            // A string where a number is required must raise RemoteFault, which is the only
            // exception this catch accepts.
            using (var document = JsonDocument.Parse("{\"x\":\"bad\"}"))
                try { JsonFields.RequiredNumber(document.RootElement, "x"); throw new Exception("不正数値を受理しました。"); }
                catch (RemoteFault) { checks.Add("外部入力の不正な数値を拒否"); }
        }

        if (focus is null or "wheel")
        {
            // Macの端末は小数のscrollを送る。整数単位に貯まった分だけを返す。
            var wheel = new WheelAccumulator();
            // Four steps of 0.25 and -0.25 accumulate to exactly one tick in each direction, so x
            // ends at 1 and y at -1.
            using (var document = JsonDocument.Parse("{\"deltaX\":0.25,\"deltaY\":-0.25}"))
            {
                var x = 0;
                var y = 0;
                for (var index = 0; index < 4; index++)
                {
                    var ticks = wheel.Add(
                        JsonFields.RequiredNumber(document.RootElement, "deltaX"),
                        JsonFields.RequiredNumber(document.RootElement, "deltaY"));
                    x += ticks.Horizontal;
                    y += ticks.Vertical;
                }
                Check(x == 1 && y == -1, "Macの小数scrollを両方向で整数単位へ保存");
            }
            wheel.Add(0.5, -0.5);
            // Without Reset the leftover 0.5 plus the next 0.5 would emit a tick, and the check
            // expects (0, 0).
            wheel.Reset();
            Check(wheel.Add(0.5, -0.5) is (0, 0), "対象変更時に古いscrollの端数を持ち越さない");
            try { wheel.Add(double.NaN, 0); throw new Exception("不正scrollを受理しました。"); }
            catch (RemoteFault) { checks.Add("有限でないscrollを拒否"); }
            wheel.Reset();
            // The remainder plus int.MaxValue is at or past the int edge. The result must keep
            // each sign and stay within plus or minus int.MaxValue on the negative side.
            wheel.Add(0.99999999, -0.99999999);
            var limit = wheel.Add(2147483647d, -2147483647d);
            Check(limit == (int.MaxValue, -2147483647), "scroll上限付近でも方向と整数範囲を保つ");
        }
        if (focus is null or "mouse")
        {
            // 小さい相対移動を貯め、領域の端で止める。
            var pointer = new RelativePointer();
            // A 1001-pixel area spans 1000 pixel steps, so a delta of 0.001 is one pixel.
            var area = new Rectangle(0, 0, 1001, 1001);
            var point = new Point(10, 10);
            for (var index = 0; index < 4; index++)
            {
                var movement = pointer.Plan(area, point, 0.00025, -0.00025);
                // Each plan is committed before the next, so the leftover fraction carries over.
                // Four steps of 0.00025 move the point one pixel to (11, 9).
                pointer.Commit(movement);
                point = movement.Point;
            }
            Check(point == new Point(11, 9), "小さい相対移動を両方向で1ピクセルへ蓄積");
            pointer.Commit(pointer.Plan(area, point, 0.00025, 0.00025));
            // After Reset the committed fraction is gone, so the same tiny delta does not move the
            // point.
            pointer.Reset();
            Check(pointer.Plan(area, point, 0.00025, 0.00025).Point == point, "全解放後に以前の領域の端数を残さない");
            // A full delta from the far corner stops at (1000, 1000). The next small reverse step
            // reaches (999, 999) at once, so no overshoot is stored.
            var edge = pointer.Plan(area, new Point(1000, 1000), 1, 1);
            pointer.Commit(edge);
            Check(edge.Point == new Point(1000, 1000) &&
                pointer.Plan(area, edge.Point, -0.001, -0.001).Point == new Point(999, 999),
                "領域端で止まり逆方向へすぐ戻れる");
            // 0.1 of a 1000-pixel span is 100 and -0.1 of a 500-pixel span is -50, taking (-500,
            // -250) to (-400, -300).
            Check(pointer.Plan(new Rectangle(-1000, -500, 1001, 501), new Point(-500, -250), 0.1, -0.1).Point ==
                new Point(-400, -300), "負座標の画面でも領域比率で相対移動");
            // カーソルが領域の外にあっても、元から触れている端から入れ、止められないようにする
            Check(RelativePointer.Clamp(area, new Point(-5, 2000)) == new Point(0, 1000) &&
                RelativePointer.Clamp(area, new Point(500, 500)) == new Point(500, 500) &&
                RelativePointer.Clamp(new Rectangle(-1000, -500, 1001, 501), new Point(-1001, -501)) ==
                new Point(-1000, -500),
                "領域の外のカーソルは領域の端の画素へ寄せ、内側はそのまま");
            // Non-finite deltas and deltas outside -1..1 must raise RemoteFault. Each delta adds
            // its own check name.
            foreach (var delta in new[] { double.NaN, double.PositiveInfinity, -1.01, 1.01 })
            {
                try { pointer.Plan(area, point, delta, 0); throw new Exception("不正な相対移動を受理しました。"); }
                catch (RemoteFault) { checks.Add("外部の不正な相対移動を拒否: " + delta); }
            }
        }
        if (focus is null or "startup")
        {
            var exe = DesktopProcess.QuoteArgument(@"C:\Program Files\OL RemoteWindow\LorbeNo.exe");
            // The expected command is the quoted path followed by the no-onboarding argument.
            var auto = exe + " --no-onboarding";
            Check(StartupRegistration.Command(@"C:\Program Files\OL RemoteWindow\LorbeNo.exe") == auto,
                "新規の自動起動はQRを表示しない引数を持つ");
            // Only a registration that equals the bare quoted path at the same location is
            // upgraded. Every other case below returns null, meaning no change.
            Check(StartupRegistration.Upgrade(exe, @"C:\Program Files\OL RemoteWindow\LorbeNo.exe") == auto,
                "同じ配置の旧自動起動だけを静かな起動へ移行");
            Check(StartupRegistration.Upgrade(null, @"C:\Program Files\OL RemoteWindow\LorbeNo.exe") == null,
                "無効な自動起動を有効化しない");
            Check(StartupRegistration.Upgrade("C:\\Other\\LorbeNo.exe",
                @"C:\Program Files\OL RemoteWindow\LorbeNo.exe") == null, "別配置の起動登録を変更しない");
            Check(StartupRegistration.Upgrade(auto, @"C:\Program Files\OL RemoteWindow\LorbeNo.exe") == null,
                "移行済みの起動登録を再変更しない");
            Check(StartupRegistration.Upgrade(exe + " --server custom",
                @"C:\Program Files\OL RemoteWindow\LorbeNo.exe") == null, "独自引数の起動登録を上書きしない");
            // The arguments are the existing registration, whether the user turned it off, the
            // executable and the install root. Only a missing, never-disabled registration under
            // the root gets the default.
            Check(StartupRegistration.Default(null, false,
                @"C:\Program Files\OL RemoteWindow\LorbeNo.exe", @"C:\Program Files") == auto,
                "登録も無効化の記録も無ければ既定で自動起動を登録");
            Check(StartupRegistration.Default(null, true,
                @"C:\Program Files\OL RemoteWindow\LorbeNo.exe", @"C:\Program Files") == null,
                "利用者が切った自動起動を再登録しない");
            Check(StartupRegistration.Default(exe, false,
                @"C:\Program Files\OL RemoteWindow\LorbeNo.exe", @"C:\Program Files") == null,
                "既存の起動登録を既定で上書きしない");
            Check(StartupRegistration.Default(null, false,
                @"C:\Dev\LorbeNo.exe", @"C:\Program Files") == null,
                "Program Files外の実行ファイルは登録しない");
        }
        if (focus is null or "local-channel")
        {
            // The helper throws on any failure, so both names are added only after it completes.
            VerifyLocalChannelAsync().GetAwaiter().GetResult();
            checks.Add("実pipeのJSON受信と相手EOF後の破棄で例外を出さない");
            checks.Add("破棄処理が本来のエラーを上書きしない");
        }
        if (focus is null or "desktop-thread")
            DesktopThread.Run(() =>
            {
                Check(Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA,
                    "取得と入力をMTAスレッドが所有");
                using var context = new DesktopContext();
                // The first refresh reports a change. Its check name is empty but still counts.
                Check(context.Refresh(), "");
                Check(!context.Refresh(), "同じdesktopへの再確認を維持");
                return 0;
            });
        if (focus == "desktop-confirmation")
        {
            // 所有元を無効化したmodalの所有窓だけをアプリの確認として数える。
            var confirmationHandle = nint.Zero;
            WindowTarget? selected = null;
            // The filter counts only the test confirmation form. Resolve must prefer it over the
            // selected owner and mark it both confirmation and secure.
            int VerifyResolvedWindow()
            {
                using var context = new DesktopContext(window => window == confirmationHandle);
                context.Refresh();
                Check(context.WindowsConfirmation()?.Handle == confirmationHandle, "");
                Check(context.Name.Equals("Default", StringComparison.OrdinalIgnoreCase), "通常desktopを実測");
                var confirmed = context.Resolve(selected!);
                Check(confirmed is not null && confirmed.Confirmation && confirmed.Secure &&
                    confirmed.Target.Handle == confirmationHandle,
                    "通常desktopのWindows確認を選択窓より優先し、静止中もフレームを出すddagrabで取る");
                return 0;
            }
            // Runs after the confirmation form is hidden, so Resolve must fall back to the
            // selected owner window.
            int VerifyRestoredWindow()
            {
                using var context = new DesktopContext(window => window == confirmationHandle);
                context.Refresh();
                var restored = context.Resolve(selected!);
                Check(restored is not null && !restored.Confirmation && !restored.Secure &&
                    restored.Target.Handle == selected!.Handle,
                    "確認が消えたら元の選択窓へ戻す");
                return 0;
            }
            var owner = new Form { Text = "OL RemoteWindow 確認元の判定試験", Size = new Size(320, 180), ShowInTaskbar = false };
            var confirmation = new Form { Text = "OL RemoteWindow 通常desktopの確認判定試験", Size = new Size(260, 140), ShowInTaskbar = false };
            using (owner)
            using (confirmation)
            {
                owner.Show();
                confirmation.Show();
                // Pumps messages so both forms are actually shown before their handles are read
                // and the desktop is enumerated.
                Application.DoEvents();
                selected = new WindowTarget(owner.Handle, Environment.ProcessId, owner.Text);
                confirmationHandle = confirmation.Handle;
                DesktopThread.Run(VerifyResolvedWindow);
                confirmation.Hide();
                DesktopThread.Run(VerifyRestoredWindow);
                // A borderless window owned by owner, used to check when an owned popup counts as
                // an app confirmation.
                var popup = new PopupForm { Text = "", FormBorderStyle = FormBorderStyle.None, Size = new Size(300, 16), ShowInTaskbar = false };
                using (popup)
                {
                    popup.Show(owner);
                    Application.DoEvents();
                    Check(!DesktopContext.IsAppConfirmation(popup.Handle, owner.Handle),
                        "所有元を無効化しない所有窓は確認にしない");
                    // Disabling the owner is what turns the owned, visible popup into a
                    // confirmation. It is re-enabled before the hide check.
                    owner.Enabled = false;
                    Application.DoEvents();
                    Check(DesktopContext.IsAppConfirmation(popup.Handle, owner.Handle),
                        "所有元を無効化したmodalの所有窓をアプリの確認にする");
                    owner.Enabled = true;
                    popup.Hide();
                    Application.DoEvents();
                    Check(!DesktopContext.IsAppConfirmation(popup.Handle, owner.Handle),
                        "非表示の所有窓は確認にしない");
                }
            }
        }

        // The report lists every recorded name, in order, with their count.
        var report = JsonSerializer.Serialize(new { passed = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true });
        if (output is not null) File.WriteAllText(output, report);
        return 0;

        // Throws at the first failing condition, which stops the run, and otherwise records the
        // name.
        void Check(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException("検証に失敗: " + name);
            checks.Add(name);
        }
    }

    // ログインの試験が使う作法。実際のIDPを開かず、QRの依頼と承認を試験から操作する。
    private sealed class FakePlatform : ILoginPlatform
    {
        /// <summary>
        /// Counts only successful begins and numbers the QR strings, so failed begins consume no
        /// number.
        /// </summary>
        private int made;
        public string? Fail;
        public bool SignedOut;
        public int Begins;
        public string? Provider;
        /// <summary>
        /// Replaced on each successful begin, so Expire and Admit always act on the latest
        /// admission.
        /// </summary>
        private TaskCompletionSource<bool> current = new();
        private TaskCompletionSource<bool> nextOutcome = new();

        /// <summary>
        /// With no provider and no key, a new flow starts signed out.
        /// </summary>
        public string? SignedInProvider => null;
        public bool HasKey => false;

        public Task<IAdmission> BeginAdmissionAsync(string provider, CancellationToken ct)
        {
            // Incremented before the failure check, so failed attempts are counted too.
            Interlocked.Increment(ref Begins);
            Provider = provider;
            if (Fail is { } code) throw new LoginBillingException(code, 0, null);
            // RunContinuationsAsynchronously keeps the flow's continuations off the test thread
            // that calls Expire or Admit.
            current = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return Task.FromResult<IAdmission>(new Admission("qr-" + Interlocked.Increment(ref made), current));
        }

        public Task SignOutAsync(CancellationToken ct) { SignedOut = true; return Task.CompletedTask; }
        public void Expire() => current.TrySetException(new LoginBillingException("request_expired", 0, null));
        public void Admit() => current.TrySetResult(true);

        private sealed class Admission(string qr, TaskCompletionSource<bool> done) : IAdmission
        {
            public string Qr { get; } = qr;
            public Task<string> BoundCodeAsync(CancellationToken ct) => Task.FromResult("code-" + Qr);
            public DateTimeOffset ExpiresAt => DateTimeOffset.UtcNow.AddMinutes(10);
            /// <summary>
            /// Completes, faults or cancels together with the completion source handed to this
            /// admission.
            /// </summary>
            public Task AdmitAsync(CancellationToken ct) => done.Task.WaitAsync(ct);
            public void Dispose() { }
        }

    }

    // 所有元を持つpopup窓（WS_POPUP）。
    private sealed class PopupForm : Form
    {
        protected override CreateParams CreateParams
        {
            get
            {
                var parameters = base.CreateParams;
                // ORs one extra style bit onto the base parameters. unchecked is needed because
                // the value does not fit a positive int.
                parameters.Style |= unchecked((int)0x80000000);
                return parameters;
            }
        }
    }

    /// <summary>
    /// Sends one JSON message over a real named pipe and checks that it arrives exactly once after
    /// the sender closes. It then checks that disposing the receiver does not replace an exception
    /// already in flight.
    /// </summary>
    private static async Task VerifyLocalChannelAsync()
    {
        // A GUID in the name keeps concurrent runs from colliding. CurrentUserOnly limits the
        // server end to the current user.
        var name = @"LorbeNo.Check." + Guid.NewGuid().ToString("N");
        var received = new ReceivedMessage();
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // Waiting is started before the client connects, so the connect has a listener. Both share
        // the 5-second timeout.
        var accepting = server.WaitForConnectionAsync(timeout.Token);
        await client.ConnectAsync(timeout.Token);
        await accepting;
        var transmitter = new JsonConnection(server);
        var receiver = new JsonConnection(client);
        received.Count = 0;
        var read = receiver.ReadAsync(update => received.Add(update), timeout.Token);
        await transmitter.SendAsync(new { type = "確認" }, CancellationToken.None);
        // Disposing the sender gives the receiver end-of-stream, which should end the read loop.
        await transmitter.DisposeAsync();
        await read.WaitAsync(timeout.Token);
        if (received.Count != 1) throw new InvalidOperationException("JSONを一度だけ受信できませんでした。");

        try
        {
            // Disposes the receiver after its peer is gone while an exception is propagating. Any
            // different exception from disposal misses the filter and fails the run.
            await using (receiver)
            {
                throw new RemoteFault("ORIGINAL_FAILURE", "元のエラー");
            }
        }
        catch (RemoteFault error) when (error.Code == "ORIGINAL_FAILURE") { }
    }

    private sealed class ReceivedMessage
    {
        public int Count;
        public void Add(JsonElement message)
        {
            // A message whose type is not the one sent throws, so wrong content cannot be counted.
            if (JsonFields.RequiredString(message, "type") != "確認")
                throw new InvalidDataException("JSONの内容が一致しません。");
            Count++;
        }
    }

    /// <summary>
    /// Returns the RemoteFault raised by action, or null on success. Any other exception type
    /// propagates.
    /// </summary>
    private static RemoteFault? Record(Action action)
    {
        try { action(); return null; }
        catch (RemoteFault error) { return error; }
    }
}
