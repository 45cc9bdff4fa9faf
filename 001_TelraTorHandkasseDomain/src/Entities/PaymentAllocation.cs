/*
 * Assigns an amount of a payment to a sale or a donation. The type names the kind of target, and
 * each target has its own optional link.
 */
using TelraTor.Handkasse.Domain.Common;
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class PaymentAllocation : AuditableEntity
{
    public Guid PaymentId { get; set; }

    public Payment? Payment { get; set; }

    public PaymentAllocationType Type { get; set; }

    public decimal Amount { get; set; }

    public Guid? SaleId { get; set; }

    public Sale? Sale { get; set; }

    public Guid? DonationId { get; set; }

    public Donation? Donation { get; set; }
}
