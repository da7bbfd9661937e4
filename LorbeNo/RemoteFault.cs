namespace LorbeNo;

/// <summary>
/// A failure with a stable code that is reported to the other end of a local channel.
/// </summary>
public sealed class RemoteFault(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
