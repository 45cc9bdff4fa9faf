using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Application.CashManagement;

/// <summary>
/// Input for a hand-booked cash movement; the Type decides whether it adds to or removes from cash.
/// </summary>
public sealed record AddManualCashEntryCommand(
    Guid DepartmentId,
    DateTimeOffset BookedAtUtc,
    ManualCashEntryType Type,
    decimal Amount,
    string Description,
    string? Reference,
    string UserId);
