/*
 * Kinds of manual cash booking; the values start at 1, not 0.
 */
namespace TelraTor.Handkasse.Domain.Enums;

public enum ManualCashEntryType
{
    Deposit = 1,
    Withdrawal = 2,
    Expense = 3,
    BankDeposit = 4,
    Refund = 5,
    CashDifference = 6
}
