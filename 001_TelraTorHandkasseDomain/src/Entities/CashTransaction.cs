/*
 * Books one movement of a department's cash with a type, amount, time and description. It can link
 * to the payment it came from and to the recording user.
 */
using TelraTor.Handkasse.Domain.Common;
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class CashTransaction : AuditableEntity
{
    public Guid DepartmentId { get; set; }

    public Department? Department { get; set; }

    public Guid? PaymentId { get; set; }

    public Payment? Payment { get; set; }

    public CashTransactionType Type { get; set; }

    public decimal Amount { get; set; }

    public DateTimeOffset BookedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public string Description { get; set; } = string.Empty;

    public string? Reference { get; set; }

    public Guid? RecordedByUserId { get; set; }
}
