using System.Text.RegularExpressions;

namespace TelraTor.Handkasse.Backoffice.Infrastructure;

/// <summary>
/// Shared rule of the amount and quantity fields, which accept the current and the invariant
/// culture.
/// </summary>
internal static class DecimalInput
{
    /// <summary>
    /// True when each group separator of the current culture in the text is followed by three
    /// digits, so the current culture's reading counts: under a German culture "1.250" is 1250,
    /// while "12.50" is left to the invariant culture.
    /// </summary>
    public static bool HasOnlyThreeDigitGroups(string value) =>
        !Regex.IsMatch(value, Regex.Escape(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator) + @"(?!\d{3}(\D|$))");
}
