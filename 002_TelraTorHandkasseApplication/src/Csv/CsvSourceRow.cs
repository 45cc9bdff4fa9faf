namespace TelraTor.Handkasse.Application.Csv;

public sealed class CsvSourceRow
{
    /// <summary>
    /// Line number in the source file, as reported in import issues; Values are keyed by header.
    /// </summary>
    public int RowNumber { get; init; }
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();
}
