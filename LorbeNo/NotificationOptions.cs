/*
 * Retry and timeout settings for notifications; Default is 2 s initial, 30 s maximum, 15 s
 * timeout.
 */
namespace LorbeNo;

internal sealed record NotificationOptions(
    TimeSpan RetryInitial,
    TimeSpan RetryMax,
    TimeSpan Timeout)
{
    internal static NotificationOptions Default { get; } =
        new(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(15));
}
