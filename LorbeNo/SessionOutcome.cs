/*
 * Records whether a session should be retried and why it ended, with fixed non-retry outcomes for
 * an owner stop and an unclassified failure, and the error codes counted as temporary.
 */
namespace LorbeNo;

internal sealed record SessionOutcome(bool Retry, bool Connected, string Reason)
{
    internal const int RoomReclaimLimit = 4;
    internal static SessionOutcome Stopped { get; } = new(false, false, "owner_stop");
    internal static SessionOutcome Failed { get; } = new(false, false, "unclassified_failure");

    internal static bool IsTemporary(string code) => code is
        "SIGNAL_CONNECT_FAILED" or
        "SIGNAL_SEND_FAILED" or
        "SIGNAL_DISCONNECTED" or
        "CONNECT_TIMEOUT" or
        "PEER_UNAVAILABLE" or
        "TIME_OFF";
}
