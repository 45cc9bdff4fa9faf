/*
 * Records a manual cash booking such as a deposit, withdrawal, expense, bank deposit, refund or
 * cash difference. It can point back at the cash count, period close or sale refund that produced
 * it.
 */
using TelraTor.Handkasse.Domain.Common;
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class ManualCashEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid DepartmentId { get; set; }

    public DateTimeOffset BookedAtUtc { get; set; }

    public ManualCashEntryType Type { get; set; }

    public decimal Amount { get; set; }

    public string Description { get; set; } = string.Empty;

    public string? Reference { get; set; }

    public Guid? SourceCashCountId { get; set; }

    public Guid? SourceCashCloseId { get; set; }

    public Guid? SourceSaleRefundId { get; set; }

    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public string CreatedByUserId { get; set; } = string.Empty;
}
