/*
 * Strength of a payment match, from none up to exact.
 */
namespace TelraTor.Handkasse.Application.Payments;

public enum PaymentMatchConfidence
{
    None,
    Low,
    Medium,
    High,
    Exact
}
