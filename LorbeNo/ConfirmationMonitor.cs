namespace LorbeNo;

/// <summary>
/// Turns the Windows confirmation seen at each sample into one start and one end per confirmation,
/// whatever the capture is doing. A desktop that cannot be read is reported apart, once per reason.
/// </summary>
internal sealed class ConfirmationMonitor(Action<ConfirmationChange> report)
{
    private WindowTarget? current;
    private string eventId = "";
    private string? unavailable;

    internal void Observe(WindowTarget? confirmation)
    {
        // The window and its process identify a confirmation; a changed title is the same one, and
        // its text is never reported.
        if (current is not null && confirmation is not null &&
            current.Handle == confirmation.Handle && current.ProcessId == confirmation.ProcessId) return;
        if (current is not null)
        {
            current = null;
            report(new(eventId, false));
        }
        if (confirmation is null) return;
        current = confirmation;
        eventId = Guid.NewGuid().ToString("N");
        report(new(eventId, true));
    }

    internal void Sample(Func<WindowTarget?> read, Action<RemoteFault?> availability)
    {
        WindowTarget? confirmation;
        try { confirmation = read(); }
        catch (RemoteFault fault) when (fault.Code is "DESKTOP_UNAVAILABLE" or "DESKTOP_ATTACH_FAILED")
        {
            // Not seeing the desktop is not the end of its confirmation: the state is kept until a
            // sample succeeds again.
            if (unavailable == fault.Code) return;
            unavailable = fault.Code;
            availability(fault);
            return;
        }
        Observe(confirmation);
        if (unavailable is null) return;
        unavailable = null;
        availability(null);
    }
}
