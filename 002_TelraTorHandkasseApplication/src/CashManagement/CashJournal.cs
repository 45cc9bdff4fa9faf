namespace TelraTor.Handkasse.Application.CashManagement;

/// <summary>
/// Current state of one department's cash box, with its latest count and close if any.
/// </summary>
public sealed record CashOverview(
    Guid DepartmentId,
    decimal Balance,
    decimal Inflows,
    decimal Outflows,
    CashCountResult? LastCount,
    CashCloseResult? LastClose);

/// <summary>
/// One cash booking, sale, donation or manual entry, with the balance after it.
/// </summary>
public sealed record CashJournalLine(
    Guid Id,
    DateTimeOffset BookedAtUtc,
    string Type,
    decimal Amount,
    decimal RunningBalance,
    string Description,
    string? Reference);

/// <summary>
/// Null bounds leave the journal open on that side.
/// </summary>
public sealed record CashJournalFilter(
    Guid DepartmentId,
    DateTimeOffset? FromUtc = null,
    DateTimeOffset? ToUtc = null);
