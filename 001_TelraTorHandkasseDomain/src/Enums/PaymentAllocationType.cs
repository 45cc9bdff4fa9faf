/*
 * Says whether a payment allocation targets a sale or a donation.
 */
namespace TelraTor.Handkasse.Domain.Enums;

public enum PaymentAllocationType
{
    Sale = 0,
    Donation = 1
}
