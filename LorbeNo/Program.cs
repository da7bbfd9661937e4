using System.Globalization;
using Jallevan.LoginBilling.Desktop;
using LorbeNo.Shared;

namespace LorbeNo;

internal static class Program
{
    // One tray per sign-in session; the diagnostics start is a tray too and shares the name.
    private const string InstanceName = @"Local\LorbeNo.Tray";

    [STAThread]
    internal static int Main(string[] args)
    {
        try
        {
            switch (args)
            {
                // The service's two children, with their arguments exactly as the service writes them.
                case ["--worker", var pipe, "--guard", var guard]:
                    return CaptureWorker.Run(pipe, guard);
                case ["--input-guard", var pipe, "--parent", var parent]:
                    InputGuardian.RunAsync(pipe, int.Parse(parent, CultureInfo.InvariantCulture), CancellationToken.None)
                        .GetAwaiter().GetResult();
                    return 0;
                case ["--self-test", .. var rest]:
                    return SelfTests.Run(CommandLine.Value(args, "--report"),
                        rest is [var focus, ..] && !focus.StartsWith("--", StringComparison.Ordinal) ? focus : null);
                case ["--probe-service", "--report", var report]:
                    NativeDiagnostics.ProbeServiceAsync(report).GetAwaiter().GetResult();
                    return 0;
                case ["--preview-pairing", .. var kind] when kind is [] or ["expired"]:
                    return Preview(kind is ["expired"]);
                // A mode's flag in any other form is a wrong argument, not a tray start that saves settings.
                case [..] when args.Any(arg => arg is "--worker" or "--guard" or "--input-guard" or "--parent"
                    or "--self-test" or "--probe-service" or "--preview-pairing"):
                    throw new ArgumentException("引数が不正です。");
            }
            if (args.Contains("--signal-diagnostics")) return Diagnose(args);
            return Tray(CommandLine.Parse(args));
        }
        catch (Exception error)
        {
            // The program has no console; a caller that redirects standard error still reads why.
            Console.Error.WriteLine(error.Message);
            return error is ArgumentException ? 2 : 1;
        }
    }

    private static int Tray(CommandLine options)
    {
        using var instance = new Mutex(true, InstanceName, out var first);
        if (!first) return (int)DiagnosticExit.singleInstance;
        try
        {
            // The same overlay as the diagnostics start; the tray also runs before this PC is admitted.
            var settings = DiagnosticStartup.Prepare(options, AppSettings.Load, () => true).Settings;
            return Run(settings, options, null, settings.Save);
        }
        catch (Exception error)
        {
            MessageBox.Show(L10n.Text(error.Message), "OL RemoteWindow", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return (int)DiagnosticExit.startupFailed;
        }
    }

    private static int Diagnose(string[] args)
    {
        if (!DiagnosticStartup.ValidArguments(args)) return (int)DiagnosticExit.startupFailed;
        var options = CommandLine.Parse(args);
        using var instance = new Mutex(true, InstanceName, out var first);
        return DiagnosticStartup.Run(first,
            () => DiagnosticStartup.Prepare(options, AppSettings.Load, () => DeviceKeys.ForApp("LorbeNo").Pub != null),
            snapshot =>
            {
                using var trace = new SignalTraceWriter(options.SignalDiagnosticsFile!);
                return Run(snapshot.Settings, options, trace.Write);
            });
    }

    private static int Run(AppSettings settings, CommandLine options,
        Action<SignalTraceKind, long, int, SignalTraceValue, int?, double?>? trace, Action? built = null)
    {
        Start();
        // The host and the flow post their events here, so the tray's state is touched by this
        // thread only.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var tray = new TrayApplication(settings, options, trace);
        // Kept only once they built a tray, so a server it refused is not saved.
        built?.Invoke();
        Application.Run(tray);
        return (int)DiagnosticExit.success;
    }

    private static int Preview(bool expired)
    {
        Start();
        var flow = new LoginFlow(new PreviewPlatform(expired));
        Application.Run(new PairingForm(flow, true, provider => flow.SignInAsync(provider), () => flow.SignOutAsync()));
        return 0;
    }

    private static void Start()
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
