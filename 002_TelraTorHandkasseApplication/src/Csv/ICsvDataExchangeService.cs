/*
 * Department-scoped CSV exchange. An import target, a parsed source document and a
 * string-to-string mapping drive both PreviewAsync and ImportAsync. Four export methods return row
 * lists for members, articles, sales and payments.
 */
namespace TelraTor.Handkasse.Application.Csv;

public interface ICsvDataExchangeService
{
    Task<CsvImportPreview> PreviewAsync(
        CsvImportTarget target,
        Guid departmentId,
        CsvSourceDocument document,
        IReadOnlyDictionary<string, string> mapping,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same arguments as PreviewAsync plus a nullable user id, so a preview can be run
    /// first with identical input.
    /// </summary>
    Task<CsvImportExecutionResult> ImportAsync(
        CsvImportTarget target,
        Guid departmentId,
        Guid? userId,
        CsvSourceDocument document,
        IReadOnlyDictionary<string, string> mapping,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MemberCsvRow>> GetMembersExportAsync(Guid departmentId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ArticleCsvRow>> GetArticlesExportAsync(Guid departmentId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SaleCsvRow>> GetSalesExportAsync(Guid departmentId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PaymentCsvRow>> GetPaymentsExportAsync(Guid departmentId, CancellationToken cancellationToken = default);
}
