/*
 * Parses a versioned JSON reply into a LocalReply and opens a pass store in a "local" folder next
 * to the app's default store. Parse needs version 1 plus the id and s fields, while an unreadable
 * add node is dropped.
 */
using System.Text.Json.Nodes;

namespace Jallevan.LoginBilling.Desktop;

public sealed record LocalReply(
    string Id,
    string Store,
    string? Jws = null,
    string? Data = null,
    string? Sig = null,
    string? Pt = null,
    Add? Add = null)
{
    /// <summary>
    /// Only Store is printed, so token and signature fields never appear in this text.
    /// </summary>
    public override string ToString() => $"LocalReply({Store})";

    // 形式を誤ったものは FormatException で拒否する
    internal static LocalReply Parse(string json)
    {
        var obj = JsonNode.Parse(json)!.AsObject();
        // For example, a reply with v set to 2 is rejected here.
        if (obj["v"]!.GetValue<int>() != 1) { throw new FormatException(); }

        Add? add = null;
        if (obj["add"] is { } addNode)
        {
            // A failed add parse leaves add null.
            try { add = Add.FromJson(addNode); }
            catch (LoginBillingException) { }
        }

        return new LocalReply(
            OptionalString(obj["id"]) ?? throw new FormatException(),
            OptionalString(obj["s"]) ?? throw new FormatException(),
            OptionalString(obj["jws"]),
            OptionalString(obj["data"]),
            OptionalString(obj["sig"]),
            OptionalString(obj["pt"]),
            add);
    }

    /// <summary>
    /// A missing key yields null; a non-string value throws.
    /// </summary>
    private static string? OptionalString(JsonNode? o) => o?.GetValue<string>();
}

public static class LocalStore
{
    /// <summary>
    /// The "local" folder sits in the parent directory of the default store's FullPath.
    /// </summary>
    public static IPassStore ForApp(string app) =>
        new FilePassStore(Path.Combine(
            Path.GetDirectoryName(FilePassStore.ForApp(app).FullPath)!, "local"));
}
