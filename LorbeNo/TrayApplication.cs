using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LorbeNo;

// 常駐: 通知領域のメニュー、ログインと受付の結び付け。すべてUI threadで動く。
internal sealed partial class TrayApplication : ApplicationContext
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string OwnKey = @"Software\LorbeNo";
    private const string StartupName = "OL RemoteWindow";

    private readonly SynchronizationContext ui;
    private readonly LoginConfig config;
    private readonly LoginPlatform platform;
    private readonly LoginFlow flow;
    private readonly HostController host;
    private readonly ConfirmationNotifier notifier;
    private readonly NotifyIcon icon = new();
    private readonly CancellationTokenSource exit = new();
    private AppSettings settings;
    // A device key means an earlier admission, as for the diagnostics start; the server's
    // NOT_SIGNED_IN or a sign-out ends it.
    private bool admitted;
    private CancellationTokenSource? acceptance;
    private Task accepting = Task.CompletedTask;
    private PairingForm? pairing;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowW(string? className, string windowName);

    internal TrayApplication(AppSettings settings, CommandLine options,
        Action<SignalTraceKind, long, int, SignalTraceValue, int?, double?>? trace)
    {
        ui = SynchronizationContext.Current!;
        this.settings = settings;
        config = LoginConfig.Load();
        platform = new LoginPlatform(config, settings.Server, message => System.Diagnostics.Trace.WriteLine(message));
        flow = new LoginFlow(platform);
        host = new HostController(ui, ServiceChannel.Connect, () => new TransportProcess(), trace);
        notifier = new ConfirmationNotifier(platform, NotificationOptions.Default,
            fault => ui.Post(_ => { if (fault is not null) ShowFailure(fault.Message); }, null));
        host.ServerClock += platform.UseServerTime;
        host.NotSignedIn += OnNotSignedIn;
        // Before admission a send fails for want of a key and would stop notifications for the run.
        host.ConfirmationChanged += change => { if (admitted) notifier.Post(change); };
        host.Status += ShowStatus;
        host.Failure += ShowFailure;
        // The flow changes state from its background admission.
        flow.Changed += () => ui.Post(_ => OnFlowChanged(), null);
        admitted = platform.HasKey;
        ApplyStartupRegistration();
        icon.Icon = CreateTrayIcon();
        icon.Text = StartupName;
        icon.ContextMenuStrip = Menu();
        icon.DoubleClick += (_, _) => ShowPairing();
        icon.Visible = true;
        if (!options.NoOnboarding) ShowPairing();
        Begin();

        // Acceptance starts after the selection, so the two do not both connect the worker.
        async void Begin()
        {
            if (options.TargetTitle is { } title) await Select(WindowTarget.Native.Target(FindWindowW(null, title)));
            Accept();
        }
    }

    private void OnFlowChanged()
    {
        if (flow.State == LoginState.Admitted) admitted = true;
        else if (flow.State == LoginState.SignedOut) admitted = false;
        Accept();
    }

    private void OnNotSignedIn()
    {
        admitted = false;
        flow.MarkNotAdmitted();
        Accept();
    }

    /// <summary>Starts the acceptance loop while admitted and none runs; cancels it otherwise.</summary>
    private void Accept()
    {
        if (!admitted || exit.IsCancellationRequested) { acceptance?.Cancel(); return; }
        if (!accepting.IsCompleted) return;
        acceptance = CancellationTokenSource.CreateLinkedTokenSource(exit.Token);
        accepting = RunAcceptanceAsync(acceptance);
    }

    private async Task RunAcceptanceAsync(CancellationTokenSource source)
    {
        try
        {
            await host.AcceptAsync(settings, platform.SignalHeader, source.Token, (_, delay) => ShowStatus(
                string.Format(CultureInfo.CurrentCulture, L10n.Text("{0}秒後に受付を再開します。"), delay.TotalSeconds)));
        }
        // Without a device key the start is refused before the transport reports it.
        catch (RemoteFault fault) when (fault.Code == "NOT_SIGNED_IN") { OnNotSignedIn(); }
        catch (Exception error) { ShowFailure(error.Message); }
        finally
        {
            // Only the current source is ever cancelled, so an ended one is forgotten before it is freed.
            if (acceptance == source) acceptance = null;
            source.Dispose();
        }
    }

    /// <summary>A new quality takes effect from a fresh acceptance.</summary>
    private async void Change(AppSettings changed)
    {
        try
        {
            settings = changed;
            settings.Save();
            acceptance?.Cancel();
            await accepting;
            Accept();
        }
        catch (Exception error) { ShowFailure(error.Message); }
    }

    private async Task SignOutAsync()
    {
        admitted = false;
        acceptance?.Cancel();
        await accepting;
        await flow.SignOutAsync();
    }

    private void ShowPairing()
    {
        if (pairing is { IsDisposed: false }) { pairing.Activate(); return; }
        pairing = new PairingForm(flow, config.AppleServicesId is not null, provider => flow.SignInAsync(provider), SignOutAsync);
        pairing.Show();
    }

    /// <summary>The one path of --target and the menu's window choice.</summary>
    private async Task Select(WindowTarget? target)
    {
        try
        {
            await host.SelectAsync(target ?? throw new RemoteFault("WINDOW_NOT_FOUND", "指定したウィンドウが見つかりません。"));
        }
        catch (Exception error) { ShowFailure(error.Message); }
    }

    // The tooltip holds at most 127 characters.
    private void ShowStatus(string text)
    {
        var shown = StartupName + Environment.NewLine + L10n.Text(text);
        icon.Text = shown.Length > 127 ? shown[..127] : shown;
    }

    private void ShowFailure(string text) =>
        icon.ShowBalloonTip(10_000, StartupName, L10n.Text(text), ToolTipIcon.Warning);

    private ContextMenuStrip Menu()
    {
        var menu = new ContextMenuStrip();
        var checks = new List<(ToolStripMenuItem Item, Func<bool> Checked)>();
        ToolStripMenuItem Item(string text, Action click, Func<bool>? isChecked = null)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (_, _) => click();
            if (isChecked is not null) checks.Add((item, isChecked));
            return item;
        }
        var quality = new ToolStripMenuItem(L10n.Text("画質"));
        foreach (var profile in EncoderProfile.All)
            quality.DropDownItems.Add(Item(L10n.Text(profile.Label),
                () => Change(settings with { Quality = profile.Id }), () => settings.Quality == profile.Id));
        // Filled as it opens, so it lists the windows open now on the tray's own desktop; the empty
        // item only makes it a submenu until then.
        var window = new ToolStripMenuItem(L10n.Text("共有するウィンドウ"));
        window.DropDownItems.Add(new ToolStripMenuItem());
        window.DropDownOpening += (_, _) =>
        {
            window.DropDownItems.Clear();
            try
            {
                using var desktop = new DesktopContext();
                foreach (var target in desktop.Selectable())
                    window.DropDownItems.Add(new ToolStripMenuItem(target.Title, null, (_, _) => _ = Select(target))
                    {
                        Checked = host.Selected is { } current && (current.Handle, current.ProcessId) == (target.Handle, target.ProcessId)
                    });
            }
            catch (Exception error) { ShowFailure(error.Message); }
        };
        menu.Items.AddRange([
            Item(L10n.Text("接続の画面を開く"), ShowPairing),
            window,
            quality,
            Item(L10n.Text("Windowsの起動時に開始"), () =>
            {
                try { StartsWithWindows = !StartsWithWindows; }
                catch (Exception error) { ShowFailure(error.Message); }
            }, () => StartsWithWindows),
            new ToolStripSeparator(),
            Item(L10n.Text("終了"), Exit)
        ]);
        menu.Opening += (_, _) => { foreach (var (item, isChecked) in checks) item.Checked = isChecked(); };
        return menu;
    }

    private static void ApplyStartupRegistration()
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        using var own = Registry.CurrentUser.CreateSubKey(OwnKey);
        var current = run.GetValue(StartupName) as string;
        var executable = Environment.ProcessPath!;
        var command = StartupRegistration.Upgrade(current, executable) ?? StartupRegistration.Default(current,
            own.GetValue("StartupDisabled") is 1, executable, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        if (command is not null) run.SetValue(StartupName, command);
    }

    /// <summary>Turning it off is recorded, so the default registration does not bring it back.</summary>
    private static bool StartsWithWindows
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(StartupName) is not null;
        }
        set
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            using var own = Registry.CurrentUser.CreateSubKey(OwnKey);
            if (value)
            {
                run.SetValue(StartupName, StartupRegistration.Command(Environment.ProcessPath!));
                own.DeleteValue("StartupDisabled", false);
            }
            else
            {
                run.DeleteValue(StartupName, false);
                own.SetValue("StartupDisabled", 1, RegistryValueKind.DWord);
            }
        }
    }

    private async void Exit()
    {
        // The menu stays live while this awaits; a second click has nothing left to do.
        if (exit.IsCancellationRequested) return;
        exit.Cancel();
        Accept();
        await accepting;
        // The program ends either way; a failed stop was already shown by the host.
        try { await host.DisposeAsync(); } catch (Exception) { }
        notifier.Dispose();
        platform.Dispose();
        pairing?.Close();
        icon.Visible = false;
        icon.Dispose();
        ExitThread();
    }
}
