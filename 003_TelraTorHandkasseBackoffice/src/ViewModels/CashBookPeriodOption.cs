/*
 * Pairs a report period number with a display name that ToString returns.
 */
namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed record CashBookPeriodOption(int Value, string Name)
{
    public override string ToString() => Name;
}
