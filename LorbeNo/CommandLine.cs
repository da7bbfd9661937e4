/*
 * Turns the process arguments into a record of optional settings. Each named option takes the
 * token right after it, and --no-onboarding is a bare flag.
 */
using System.Windows.Forms;
using Jallevan.LoginBilling.Desktop;

namespace LorbeNo;

public sealed record CommandLine(
    string? Server = null, string? Stun = null, string? TargetTitle = null,
    string? ConnectionFile = null, string? ReportFile = null,
    string? Encoder = null, string? Quality = null, bool NoOnboarding = false,
    string? SignalDiagnosticsFile = null) {
  /// <summary>
  /// Only the first occurrence of name counts, so later repeats are ignored. A name in last
  /// position has no value after it and throws.
  /// </summary>
  public static string? Value(string[] args, string name) {
    var i = Array.IndexOf(args, name);
    if (i < 0) return null;
    if (i == args.Length - 1) throw new ArgumentException($"{name}の値が必要です。");
    return args[i + 1];
  }
  public static CommandLine Parse(string[] args) {
    // Only --signal-diagnostics is rejected when repeated; every other option quietly takes its
    // first value.
    if (args.Count(value => value == "--signal-diagnostics") > 1) throw new ArgumentException("診断先は一つだけです。");
    return new(Value(args, "--server"), Value(args, "--stun"), Value(args, "--target"),
      Value(args, "--connection-file"), Value(args, "--report"), Value(args, "--encoder"),
      Value(args, "--quality"), args.Contains("--no-onboarding"),
      Value(args, "--signal-diagnostics"));
  }
}
