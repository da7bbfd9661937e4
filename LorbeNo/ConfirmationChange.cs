namespace LorbeNo;

/// <summary>
/// One Windows confirmation appearing (Active) or ending; both carry the same EventId.
/// </summary>
internal sealed record ConfirmationChange(string EventId, bool Active);
