/*
 * Yields delays of 2, 4, 8, 16, then 30 seconds; registration restarts at 2, and a ready peer gets
 * zero without advancing.
 */
namespace LorbeNo;

internal sealed class AcceptanceBackoff
{
    int seconds = 2;

    internal TimeSpan Next(bool peerReady, bool registered)
    {
        if (registered) seconds = 2;
        if (peerReady) return TimeSpan.Zero;
        var value = TimeSpan.FromSeconds(seconds);
        seconds = Math.Min(30, seconds * 2);
        return value;
    }
}
