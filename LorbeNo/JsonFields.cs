using System.Text.Json;

namespace LorbeNo;

// 外部から届いたJSONの必須項目だけを型どおりに読む。
internal static class JsonFields
{
    internal static string RequiredString(JsonElement element, string name) =>
        Field(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString()! : throw Invalid(name);

    internal static int RequiredInt(JsonElement element, string name) =>
        Field(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number)
            ? number : throw Invalid(name);

    /// <summary>
    /// TryGetDouble refuses values beyond double's range, so the result is always finite.
    /// </summary>
    internal static double RequiredNumber(JsonElement element, string name) =>
        Field(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetDouble(out var number)
            ? number : throw Invalid(name);

    // A non-object element has no fields, rather than throwing InvalidOperationException.
    private static JsonElement? Field(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : null;

    private static RemoteFault Invalid(string name) => new("INVALID_MESSAGE", $"受信した{name}の値が不正です。");
}
