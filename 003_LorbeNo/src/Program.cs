namespace LorbeNo;

internal static class Program
{
    // Only the self-test runs until the program's start is written; any other start is refused.
    [STAThread]
    private static int Main(string[] args) =>
        args.Contains("--self-test") ? SelfTests.Run(CommandLine.Value(args, "--report")) : 2;
}
