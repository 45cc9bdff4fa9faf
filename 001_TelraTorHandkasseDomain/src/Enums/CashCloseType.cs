/*
 * Tells a daily cash close apart from a close covering a longer period.
 */
namespace TelraTor.Handkasse.Domain.Enums;

public enum CashCloseType
{
    Daily = 1,
    Period = 2
}
