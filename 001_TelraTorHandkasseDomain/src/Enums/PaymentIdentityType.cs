/*
 * Kinds of identifier used to recognise a member in payments.
 */
namespace TelraTor.Handkasse.Domain.Enums;

public enum PaymentIdentityType
{
    Email = 0,
    PayPalEmail = 1,
    BankAccountHolder = 2,
    ExternalReference = 3,
    Iban = 4
}
