namespace TelraTor.Handkasse.Application.CashManagement;

/// <summary>
/// Current state of one department's cash box, with its latest count and close if any.
/// </summary>
public sealed record CashOverview;

/// <summary>
/// One cash booking, sale, donation or manual entry, with the balance after it.
/// </summary>
public sealed record CashJournalLine;

/// <summary>
/// Null bounds leave the journal open on that side.
/// </summary>
public sealed record CashJournalFilter;
