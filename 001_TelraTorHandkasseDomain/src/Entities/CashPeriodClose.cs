/*
 * Records closing the cash for a day or a longer period in a department. It holds the opening
 * balance, inflows and outflows, the expected and counted closing balances, their difference, and
 * whether that difference was posted as an entry.
 */
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class CashPeriodClose
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid DepartmentId { get; set; }

    public CashCloseType CloseType { get; set; }

    public DateTimeOffset PeriodStartUtc { get; set; }

    public DateTimeOffset PeriodEndUtc { get; set; }

    public decimal OpeningBalance { get; set; }

    public decimal Inflows { get; set; }

    public decimal Outflows { get; set; }

    public decimal ExpectedClosingBalance { get; set; }

    public decimal CountedClosingBalance { get; set; }

    public decimal Difference { get; set; }

    public bool DifferencePosted { get; set; }

    public Guid? DifferenceEntryId { get; set; }

    public string? Notes { get; set; }

    public DateTimeOffset ClosedAtUtc { get; set; }

    /// <summary>
    /// The closing user is a string here, not a Guid as on auditable entities.
    /// </summary>
    public string ClosedByUserId { get; set; } = string.Empty;
}
