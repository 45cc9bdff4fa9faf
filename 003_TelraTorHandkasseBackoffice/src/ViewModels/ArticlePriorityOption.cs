/*
 * Pairs a priority value with a display name that ToString returns.
 */
namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed record ArticlePriorityOption(string Value, string Name)
{
    public override string ToString() => Name;
}
