/*
 * The kind of entity a CSV import or preview targets.
 */
namespace TelraTor.Handkasse.Application.Csv;

public enum CsvImportTarget
{
    Members,
    Articles
}
