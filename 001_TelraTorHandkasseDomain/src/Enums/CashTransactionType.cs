/*
 * Kinds of cash movement: income, deposits, withdrawals, expenses and corrections.
 */
namespace TelraTor.Handkasse.Domain.Enums;

public enum CashTransactionType
{
    SaleIncome = 0,
    DonationIncome = 1,
    Deposit = 2,
    Withdrawal = 3,
    Expense = 4,
    Correction = 5
}
