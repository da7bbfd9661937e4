/*
 * Looks up the localized text for a Japanese source string in the current UI culture and falls
 * back to the source itself; Failure turns an unknown failure code into a generic message followed
 * by a details line.
 */
using System.Globalization;
using System.Resources;

namespace LorbeNo;

internal static class L10n
{
    private static readonly ResourceManager Resources =
        new("LorbeNo.Resources.Strings", typeof(L10n).Assembly);
    internal static string Text(string source) =>
        Resources.GetString(source, CultureInfo.CurrentUICulture) ?? source;
    /// <summary>
    /// If the code has no resource entry, the result is two lines, the translated generic error and
    /// the translated details template with the code filled into {0}.
    /// </summary>
    internal static string Failure(string source) =>
        Resources.GetString(source, CultureInfo.CurrentUICulture)
        ?? Text("Windowsホストでエラーが発生しました。") + Environment.NewLine +
        string.Format(CultureInfo.CurrentCulture, Text("詳細: {0}"), source);
}
