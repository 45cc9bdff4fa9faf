/*
 * Carry the results of reading and previewing a CSV import. Issues are tied to a row number and
 * column, and default to Error severity. Parse results and previews judge themselves by counting
 * issue severities, so only Error issues block while warnings pass.
 */
namespace TelraTor.Handkasse.Application.Csv;

/// <summary>
/// Severity defaults to Error, so an issue built without one blocks the import.
/// </summary>
public sealed record CsvImportIssue(
    int RowNumber,
    string Column,
    string Message,
    CsvIssueSeverity Severity = CsvIssueSeverity.Error);

public sealed record CsvImportExecutionResult(
    int CreatedCount,
    int UpdatedCount,
    int SkippedCount);

public sealed class CsvImportResult<T>
{
    public IReadOnlyList<T> Records { get; init; } = Array.Empty<T>();
    public IReadOnlyList<CsvImportIssue> Issues { get; init; } = Array.Empty<CsvImportIssue>();
    /// <summary>
    /// True when no issue is an Error; an empty list or warnings only still count as valid.
    /// </summary>
    public bool IsValid => Issues.All(issue => issue.Severity != CsvIssueSeverity.Error);
}

public sealed record CsvImportPreviewRow(
    int RowNumber,
    string Key,
    string Description,
    CsvImportDisposition Disposition,
    IReadOnlyList<CsvImportIssue> Issues);

public sealed class CsvImportPreview
{
    public IReadOnlyList<CsvImportPreviewRow> Rows { get; init; } = Array.Empty<CsvImportPreviewRow>();
    public IReadOnlyList<CsvImportIssue> Issues { get; init; } = Array.Empty<CsvImportIssue>();

    public int NewCount => Rows.Count(row => row.Disposition == CsvImportDisposition.New);
    public int UpdateCount => Rows.Count(row => row.Disposition == CsvImportDisposition.Update);
    public int ErrorCount => Issues.Count(issue => issue.Severity == CsvIssueSeverity.Error);
    public int WarningCount => Issues.Count(issue => issue.Severity == CsvIssueSeverity.Warning);
    /// <summary>
    /// Needs at least one row and no errors: three rows with two warnings can import, zero rows
    /// cannot.
    /// </summary>
    public bool CanImport => Rows.Count > 0 && ErrorCount == 0;
}
