/*
 * Lifecycle states of a payment: pending, completed, reversed or refunded.
 */
namespace TelraTor.Handkasse.Domain.Enums;

public enum PaymentStatus
{
    Pending = 0,
    Completed = 1,
    Reversed = 2,
    Refunded = 3
}
