/*
 * Converts between streams and CSV rows. ReadSource turns a stream into a document, and
 * SuggestMapping builds a mapping from its headers. MapMembers or MapArticles then combine a
 * document and a mapping into typed results. ReadMembers and ReadArticles work from a stream
 * directly, and the Write methods write rows, including an import report, to a stream.
 */
namespace TelraTor.Handkasse.Application.Csv;

public interface ICsvImportExportService
{
    CsvSourceDocument ReadSource(Stream stream);
    IReadOnlyDictionary<string, string> SuggestMapping(CsvImportTarget target, IReadOnlyList<string> headers);
    CsvImportResult<MemberCsvRow> MapMembers(CsvSourceDocument document, IReadOnlyDictionary<string, string> mapping);
    CsvImportResult<ArticleCsvRow> MapArticles(CsvSourceDocument document, IReadOnlyDictionary<string, string> mapping);

    CsvImportResult<MemberCsvRow> ReadMembers(Stream stream);
    CsvImportResult<ArticleCsvRow> ReadArticles(Stream stream);

    void WriteMembers(Stream stream, IEnumerable<MemberCsvRow> records);
    void WriteArticles(Stream stream, IEnumerable<ArticleCsvRow> records);
    void WriteSales(Stream stream, IEnumerable<SaleCsvRow> records);
    void WritePayments(Stream stream, IEnumerable<PaymentCsvRow> records);
    void WriteImportReport(Stream stream, IEnumerable<ImportReportCsvRow> records);
}
