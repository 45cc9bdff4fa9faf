/*
 * Matching states of an imported bank line, from unmatched through posted.
 */
namespace TelraTor.Handkasse.Domain.Enums;

public enum BankTransactionStatus
{
    Unmatched = 0,
    Suggested = 1,
    Review = 2,
    Posted = 3,
    Duplicate = 4,
    Ignored = 5
}
