namespace LorbeNo;

/// <summary>
/// Decides the command of the sign-in start-up entry. Each rule returns the command to write, or
/// null to leave the entry as it is.
/// </summary>
internal static class StartupRegistration
{
    // 自動起動ではQRの画面を出さない。
    internal static string Command(string executable) =>
        DesktopProcess.QuoteArgument(executable) + " --no-onboarding";

    /// <summary>
    /// Only the entry that older versions wrote for this same executable, the quoted path alone,
    /// moves to the quiet start. A removed, moved, migrated or customised entry stays.
    /// </summary>
    internal static string? Upgrade(string? current, string executable) =>
        string.Equals(current, DesktopProcess.QuoteArgument(executable), StringComparison.OrdinalIgnoreCase)
            ? Command(executable) : null;

    /// <summary>
    /// The entry is made only when none exists, the user has not turned it off, and the executable
    /// is installed under Program Files (a development build never registers itself).
    /// </summary>
    internal static string? Default(string? current, bool disabled, string executable, string programFiles) =>
        current is null && !disabled &&
        executable.StartsWith(programFiles.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)
            ? Command(executable) : null;
}
