namespace TelraTor.Handkasse.Application.CashManagement;

/// <summary>
/// Input for a cash count; PostDifference books the difference to the expected balance as a cash
/// entry.
/// </summary>
public sealed record CreateCashCountCommand(
    Guid DepartmentId,
    DateTimeOffset CountedAtUtc,
    decimal CountedAmount,
    bool PostDifference,
    string? Notes,
    string UserId);

/// <summary>
/// Result of one cash count, with the expected ledger balance and the difference.
/// </summary>
public sealed record CashCountResult(
    Guid Id,
    DateTimeOffset CountedAtUtc,
    decimal ExpectedAmount,
    decimal CountedAmount,
    decimal Difference,
    bool DifferencePosted,
    string? Notes);
