/*
 * Severity of a CSV issue: a warning or an error.
 */
namespace TelraTor.Handkasse.Application.Csv;

public enum CsvIssueSeverity
{
    Warning,
    Error
}
