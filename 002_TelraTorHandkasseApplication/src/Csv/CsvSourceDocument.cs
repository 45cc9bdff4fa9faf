/*
 * Holds a parsed CSV source: delimiter, defaulting to semicolon, header names and data rows.
 */
namespace TelraTor.Handkasse.Application.Csv;

public sealed class CsvSourceDocument
{
    public string Delimiter { get; init; } = ";";
    public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<CsvSourceRow> Rows { get; init; } = Array.Empty<CsvSourceRow>();
}
