/*
 * Sale states; Sale derives the first three, and the last two are terminal.
 */
namespace TelraTor.Handkasse.Domain.Enums;

public enum SaleStatus
{
    Open = 0,
    PartiallyPaid = 1,
    Paid = 2,
    Cancelled = 3,
    Refunded = 4
}
