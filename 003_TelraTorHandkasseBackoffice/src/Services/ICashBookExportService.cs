/*
 * Contract for writing a cash book report to a named PDF or Excel file.
 */
namespace TelraTor.Handkasse.Backoffice.Services;

public interface ICashBookExportService
{
    void ExportPdf(string fileName, CashBookReportDto report);

    void ExportExcel(string fileName, CashBookReportDto report);
}
