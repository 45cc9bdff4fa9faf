/*
 * How a refund is paid out; the values start at 1, unlike PaymentMethod.
 */
namespace TelraTor.Handkasse.Domain.Enums;

public enum SaleRefundMethod
{
    Cash = 1,
    PayPal = 2,
    BankTransfer = 3
}
