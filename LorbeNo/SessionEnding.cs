/*
 * Checks a session_ended JSON notice and maps its reason to the status and error code that a
 * finished session should report. Parse throws RemoteFault on any deviation, and Matches compares
 * an observed exit code, error code, connection flag and status against those expectations.
 */
using System.Text.Json;

namespace LorbeNo;

internal sealed record SessionEnding(string Reason, bool Connected)
{
    internal string? ExpectedStatus => Reason switch
    {
        "peer_left" => null,
        "session_replaced" => "session_replaced",
        _ => "disconnected"
    };

    internal string? ExpectedError => Reason switch
    {
        "session_replaced" => null,
        "peer_left" => "PEER_LEFT",
        "rtcp_closed" => "RTCP_READ_FAILED",
        _ => "PEER_DISCONNECTED"
    };

    internal static SessionEnding Parse(JsonElement message)
    {
        var names = message.EnumerateObject().Select(p => p.Name).ToArray();
        // Duplicate keys are enumerated separately, so a repeated field fails the distinct-count
        // check even when all three names are present.
        bool invalid = names.Length != 3 || names.Distinct().Count() != 3
            || !names.Contains("type") || !names.Contains("reason")
            || !names.Contains("connected") || JsonFields.RequiredString(message, "type") != "session_ended";
        if (!invalid)
        {
            invalid = JsonFields.RequiredString(message, "reason") is not ("control_closed"
                or "peer_disconnected" or "peer_failed" or "peer_closed"
                or "rtcp_closed" or "peer_left" or "session_replaced");
        }
        if (!invalid)
        {
            invalid = message.GetProperty("connected").ValueKind is not (
                JsonValueKind.True or JsonValueKind.False);
        }
        if (invalid) throw new RemoteFault("TRANSPORT_RESPONSE_INVALID", "通信部品の終端通知が不正です。");
        return new SessionEnding(
            JsonFields.RequiredString(message, "reason"),
            message.GetProperty("connected").GetBoolean());
    }

    /// <summary>
    /// A replaced session must exit 0 with no error, while every other reason needs exit 1 and its
    /// mapped error; for example, rtcp_closed requires RTCP_READ_FAILED and status disconnected.
    /// </summary>
    internal bool Matches(int? exitCode, string? errorCode, bool connected, string status) =>
        Connected == connected && status == ExpectedStatus &&
        (Reason is "session_replaced" ? exitCode == 0 && errorCode is null : exitCode == 1 && errorCode == ExpectedError);
}
