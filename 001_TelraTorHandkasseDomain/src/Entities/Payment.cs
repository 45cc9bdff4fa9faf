/*
 * Records money received in a department by cash, PayPal or bank transfer, optionally from a
 * member, and is completed by default. It holds payer details, a reference, external transaction
 * id and type, and an imported flag. Its amount is split into allocations to sales or donations.
 */
using TelraTor.Handkasse.Domain.Common;
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class Payment : AuditableEntity
{
    public Guid DepartmentId { get; set; }

    public Department? Department { get; set; }

    public Guid? MemberId { get; set; }

    public Member? Member { get; set; }

    public PaymentMethod Method { get; set; }

    public decimal Amount { get; set; }

    public PaymentStatus Status { get; set; } = PaymentStatus.Completed;

    public DateTimeOffset PaidAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public string? PayerName { get; set; }

    public string? PayerEmail { get; set; }

    public string? Reference { get; set; }

    public string? ExternalTransactionId { get; set; }

    public string? ExternalTransactionType { get; set; }

    public bool IsImported { get; set; }

    public Guid? RecordedByUserId { get; set; }

    public ICollection<PaymentAllocation> Allocations { get; set; } = [];
}
