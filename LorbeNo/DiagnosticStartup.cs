/*
 * Checks the diagnostic launch arguments, lays command-line overrides over the saved settings,
 * confirms the device key, and turns each outcome into an exit code. Run calls prepare before
 * start, so a failure in prepare means start never runs.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace LorbeNo;

// 診断起動の引数を検査し、設定を準備して開始する。
internal static class DiagnosticStartup {
  /// <summary>
  /// Accepts "--signal-diagnostics" followed by a value that does not start with "--", plus at most
  /// one "--no-onboarding" anywhere; ["--no-onboarding", "--signal-diagnostics", "x"] passes, and a
  /// missing value fails.
  /// </summary>
  internal static bool ValidArguments(string[] args) =>
    args.Length is 2 or 3 &&
    args.Count(x => x == "--signal-diagnostics") == 1 &&
    args.Count(x => x == "--no-onboarding") == args.Length - 2 &&
    (Array.IndexOf(args, "--signal-diagnostics") is var index &&
     index + 1 < args.Length &&
     !string.IsNullOrWhiteSpace(args[index + 1]) &&
     !args[index + 1].StartsWith("--", StringComparison.Ordinal) &&
     args.Where((_, i) => i != index && i != index + 1).All(x => x == "--no-onboarding"));

  // 二重起動を拒否し、準備と開始の失敗を終了値へ変換する。
  internal static int Run(bool firstInstance, Func<DiagnosticSnapshot> prepare, Func<DiagnosticSnapshot, int> start) {
    // A second instance is rejected before any settings are loaded.
    if (!firstInstance) return (int)DiagnosticExit.singleInstance;
    try { return start(prepare()); }
    catch (DiagnosticStartupFailure failure) { return (int)failure.Code; }
    catch { return (int)DiagnosticExit.startupFailed; }
  }

  // 保存済み設定へ起動引数の値を重ね、端末鍵の有無を確かめる。
  internal static DiagnosticSnapshot Prepare(
      CommandLine options, Func<AppSettings> loadSettings, Func<bool> hasDeviceKey) {
    var settings = loadSettings();
    var effective = settings with {
      Server = options.Server ?? settings.Server,
      Stun = options.Stun ?? settings.Stun,
      Encoder = options.Encoder ?? settings.Encoder,
      Quality = options.Quality ?? settings.Quality
    };
    bool admitted;
    // An exception from the key check maps to startupFailed, while a false result maps to
    // notAdmitted.
    try { admitted = hasDeviceKey(); }
    catch { throw new DiagnosticStartupFailure(DiagnosticExit.startupFailed); }
    if (!admitted) throw new DiagnosticStartupFailure(DiagnosticExit.notAdmitted);
    return new DiagnosticSnapshot(effective);
  }
}

// 診断に使う実効設定。
internal sealed record DiagnosticSnapshot(AppSettings Settings);

// 診断起動の失敗を終了値付きで伝える。
internal sealed class DiagnosticStartupFailure(DiagnosticExit code) : Exception {
  internal DiagnosticExit Code { get; } = code;
}
