/*
 * Outcome of one imported CSV row: new record, update, or error.
 */
namespace TelraTor.Handkasse.Application.Csv;

public enum CsvImportDisposition
{
    New,
    Update,
    Error
}
