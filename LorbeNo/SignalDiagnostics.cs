namespace LorbeNo;

// 受付の常駐診断に残す出来事の種類。
internal enum SignalTraceKind
{
    child_start,
    child_exit,
    transport_status,
    transport_error,
    release,
    retry_delay,
    cleanup,
    diagnostics_disabled
}

/// <summary>
/// Only fixed values are traced. The members after otherProtocol are the protocol's own states,
/// error codes and ending reasons, spelled as the transport sends them.
/// </summary>
internal enum SignalTraceValue
{
    none,
    failed,
    eof,
    readerFault,
    cleaned,
    cleanupFailed,
    otherProtocol,
    registered,
    connecting,
    connected,
    signaling_complete,
    signaling_unavailable,
    session_replaced,
    disconnected,
    control_closed,
    peer_disconnected,
    peer_failed,
    peer_closed,
    rtcp_closed,
    peer_left,
    SIGNAL_CONNECT_FAILED,
    SIGNAL_SEND_FAILED,
    SIGNAL_DISCONNECTED,
    CONNECT_TIMEOUT,
    PEER_UNAVAILABLE,
    TIME_OFF,
    ROOM_BUSY,
    NOT_SIGNED_IN,
    PEER_LEFT,
    PEER_DISCONNECTED,
    RTCP_READ_FAILED
}

internal static class SignalDiagnostics
{
    /// <summary>
    /// Maps a protocol state, code or reason to its fixed value. Anything else, including the
    /// names of the non-protocol values and numbers, becomes otherProtocol, so no free text is kept.
    /// </summary>
    internal static SignalTraceValue Known(string? text) =>
        text is not null && Enum.GetNames<SignalTraceValue>().Contains(text) &&
        Enum.Parse<SignalTraceValue>(text) is var value && value > SignalTraceValue.otherProtocol
            ? value : SignalTraceValue.otherProtocol;
}
