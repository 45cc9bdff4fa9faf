using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Application.CashManagement;

/// <summary>
/// Input for a daily or period close; PostDifference books the difference to the expected closing
/// balance as a cash entry.
/// </summary>
public sealed record CreateCashCloseCommand(
    Guid DepartmentId,
    CashCloseType CloseType,
    DateTimeOffset PeriodStartUtc,
    DateTimeOffset PeriodEndUtc,
    decimal CountedClosingBalance,
    bool PostDifference,
    string? Notes,
    string UserId);

/// <summary>
/// Result of one cash closing, with expected and counted closing balances for the period and their
/// difference.
/// </summary>
public sealed record CashCloseResult(
    Guid Id,
    CashCloseType CloseType,
    DateTimeOffset PeriodStartUtc,
    DateTimeOffset PeriodEndUtc,
    decimal OpeningBalance,
    decimal Inflows,
    decimal Outflows,
    decimal ExpectedClosingBalance,
    decimal CountedClosingBalance,
    decimal Difference,
    bool DifferencePosted,
    string? Notes,
    DateTimeOffset ClosedAtUtc);

/// <summary>
/// A sale offered for refund; AlreadyRefunded is carried alongside the amounts.
/// </summary>
public sealed record RefundCandidate(
    Guid SaleId,
    string SaleNumber,
    DateTimeOffset SaleDateUtc,
    string? MemberName,
    decimal SaleAmount,
    decimal PaidAmount,
    string Status,
    bool AlreadyRefunded);
