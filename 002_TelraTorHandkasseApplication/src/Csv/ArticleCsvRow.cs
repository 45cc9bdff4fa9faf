/*
 * Holds one article row from a CSV file, with defaults that stand unless set: variant "Standard",
 * unit "Stück", active true.
 */
namespace TelraTor.Handkasse.Application.Csv;

public sealed class ArticleCsvRow
{
    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? Category { get; set; }

    public string Variant { get; set; } = "Standard";

    public string Unit { get; set; } = "Stück";

    public decimal GrossPrice { get; set; }

    public bool IsActive { get; set; } = true;
}
