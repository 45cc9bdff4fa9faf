/*
 * Ways a payment is received: cash, PayPal or bank transfer.
 */
namespace TelraTor.Handkasse.Domain.Enums;

public enum PaymentMethod
{
    Cash = 0,
    PayPal = 1,
    BankTransfer = 2
}
