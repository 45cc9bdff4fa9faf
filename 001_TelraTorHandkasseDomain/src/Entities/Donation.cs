/*
 * Records a donation in a department, optionally from a member. It is tied to one payment and
 * holds the amount, time, purpose and notes.
 */
using TelraTor.Handkasse.Domain.Common;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class Donation : AuditableEntity
{
    public Guid DepartmentId { get; set; }

    public Department? Department { get; set; }

    public Guid? MemberId { get; set; }

    public Member? Member { get; set; }

    public Guid PaymentId { get; set; }

    public Payment? Payment { get; set; }

    public decimal Amount { get; set; }

    public DateTimeOffset DonatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public string? Purpose { get; set; }

    public string? Notes { get; set; }
}
