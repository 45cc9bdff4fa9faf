/*
 * Classification of one PayPal activity row during review.
 */
namespace TelraTor.Handkasse.Application.Payments;

public enum PayPalRowKind
{
    Incoming,
    RefundOrReversal,
    Pending,
    Unsupported,
    Duplicate,
    NeedsReview
}
