/*
 * Immutable value pairing an owner-termination flag with an integer exit code.
 */
namespace LorbeNo;

public sealed record EncoderStopResult(bool TerminatedByOwner, int ExitCode);
