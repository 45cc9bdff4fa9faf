/*
 * Turns a loaded cash book report into a file in one of two forms. ExportPdf draws a heading block
 * with the period totals, then the journal as a table. WrapRow and Wrap wrap each row per column,
 * DrawWrappedRow draws it, and a row that no longer fits moves to a fresh landscape A4 page with
 * the header repeated. Footers with page numbers are added after all pages exist. ExportExcel
 * writes one worksheet with typed dates and signed amounts, a frozen header row and an autofilter.
 */
using System.Globalization;
using ClosedXML.Excel;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Writes the loaded cash book report as a landscape PDF payment journal (PDFsharp) or as an XLSX
/// workbook (ClosedXML). Both show the journal lines as the screen shows them.
/// </summary>
public sealed class CashBookExportService : ICashBookExportService
{
    /// <summary>
    /// Measures in points; LineHeight is the step between wrapped lines of one cell, so a row of n
    /// lines is n × 10 + 6 points high.
    /// </summary>
    private const double Margin = 36;
    private const double CellPadding = 3;
    private const double LineHeight = 10;
    /// <summary>
    /// Excel number format with thousands grouping, two decimals and the euro sign as literal text.
    /// </summary>
    private const string MoneyFormat = "#,##0.00 \"€\"";

    /// <summary>
    /// Column titles for both the PDF header row and the first worksheet row; their order matches
    /// the cells built from each journal line and the ColumnWidths.
    /// </summary>
    private static readonly string[] Headers =
        ["Datum", "H/S", "Vorgang", "Mitglied", "Artikel", "Zweck / Referenz", "Bar", "PayPal", "Barbestand"];

    /// <summary>
    /// Widths of the PDF columns in points; together the width of a landscape A4 page less margins.
    /// The last three columns hold amounts and are right-aligned.
    /// </summary>
    private static readonly double[] ColumnWidths = [55, 22, 95, 100, 130, 188, 60, 60, 60];

    static CashBookExportService()
    {
        // The core build of PDFsharp finds Arial only when it may use the Windows fonts.
        GlobalFontSettings.UseWindowsFontsUnderWindows = true;
    }

    public void ExportPdf(string fileName, CashBookReportDto report)
    {
        var titleFont = new XFont("Arial", 14, XFontStyleEx.Bold);
        var font = new XFont("Arial", 8, XFontStyleEx.Regular);
        var boldFont = new XFont("Arial", 8, XFontStyleEx.Bold);

        using var document = new PdfDocument();
        document.Info.Title = $"Zahlungsjournal {report.PeriodLabel}";

        PdfPage page = AddPage(document);
        XGraphics gfx = XGraphics.FromPdfPage(page);
        double y = Margin;
        // Rows stop 16 points above the bottom margin, which leaves room for the footer drawn
        // there later.
        double bottom = page.Height.Point - Margin - 16;

        // The heading block takes 20 + 14 + 12 + 20 = 66 points, so the table header starts at y =
        // 36 + 66 = 102.
        gfx.DrawString($"Zahlungsjournal {report.PeriodLabel}", titleFont, XBrushes.Black, Margin, y, XStringFormats.TopLeft);
        y += 20;
        gfx.DrawString($"{report.DepartmentName} · {report.DateRangeText}", font, XBrushes.Black, Margin, y, XStringFormats.TopLeft);
        y += 14;
        gfx.DrawString(
            $"Anfangsbestand {report.OpeningBalanceText} · Startbuchung {report.OpeningAdjustmentText} · Einnahmen {report.IncomeTotalText} · Ausgaben {report.ExpenseTotalText} · Endbestand {report.ClosingBalanceText}",
            boldFont, XBrushes.Black, Margin, y, XStringFormats.TopLeft);
        y += 12;
        gfx.DrawString(
            $"PayPal im Zeitraum: {report.PayPalCount} Zahlungen · {report.PayPalTotalText} (nicht Teil des Barbestands)",
            boldFont, XBrushes.Black, Margin, y, XStringFormats.TopLeft);
        y += 20;
        y = DrawHeader(gfx, boldFont, y);

        var lines = report.JournalItems;
        // An empty journal still gets its header row and this notice below it; the loop then draws
        // nothing.
        if (lines.Count == 0)
        {
            gfx.DrawString("Keine Buchungen im gewählten Zeitraum.", font, XBrushes.Black, Margin + CellPadding, y + CellPadding, XStringFormats.TopLeft);
        }

        foreach (var line in lines)
        {
            string[] cells =
            [
                line.DateText, line.HabenSoll, line.EntryType, line.Member, line.Articles, line.Details,
                line.BarText, line.PayPalText, line.BarBalanceText
            ];
            // The row height is known only after wrapping; a row that no longer fits starts a new
            // page with the table header repeated.
            var (wrapped, rowHeight) = WrapRow(gfx, cells, font);
            if (y + rowHeight > bottom)
            {
                gfx.Dispose();
                page = AddPage(document);
                gfx = XGraphics.FromPdfPage(page);
                // Rows on later pages start at the top margin under the repeated header, without
                // the heading block.
                y = DrawHeader(gfx, boldFont, Margin);
            }

            // DrawWrappedRow returns the row's bottom edge, which becomes the top of the next row.
            y = DrawWrappedRow(gfx, wrapped, font, y, rowHeight);
        }

        // The last page's graphics is disposed here; the footer loop opens new ones in Append
        // mode, so the table stays and the footer is drawn over it.
        gfx.Dispose();

        // Page numbers are drawn last, once the page count is known.
        string created = $"Erstellt am {DateTime.Now:dd.MM.yyyy HH:mm}";
        for (int index = 0; index < document.PageCount; index++)
        {
            PdfPage numberedPage = document.Pages[index];
            using var footer = XGraphics.FromPdfPage(numberedPage, XGraphicsPdfPageOptions.Append);
            // Footer text ends at the bottom margin, inside the 16-point strip that the table left
            // free.
            double footerY = numberedPage.Height.Point - Margin;
            footer.DrawString(created, font, XBrushes.Gray, Margin, footerY, XStringFormats.BottomLeft);
            footer.DrawString(
                $"Seite {index + 1} von {document.PageCount}",
                font,
                XBrushes.Gray,
                numberedPage.Width.Point - Margin,
                footerY,
                XStringFormats.BottomRight);
        }

        document.Save(fileName);
    }

    public void ExportExcel(string fileName, CashBookReportDto report)
    {
        using var workbook = new XLWorkbook();
        var journal = workbook.Worksheets.Add("Zahlungsjournal");
        // Worksheet cells are 1-based, so Headers[0] goes to column 1.
        for (int column = 0; column < Headers.Length; column++)
        {
            journal.Cell(1, column + 1).Value = Headers[column];
        }

        journal.Row(1).Style.Font.Bold = true;

        // Data starts under the header row; after the loop, row is one past the last written row.
        int row = 2;
        foreach (var line in report.JournalItems)
        {
            // Dates are written as real dates where the server's date can be read, else as text.
            journal.Cell(row, 1).Value = DateTime.TryParse(line.SortDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date.Date
                : line.DateText;
            journal.Cell(row, 2).Value = line.HabenSoll;
            journal.Cell(row, 3).Value = line.EntryType;
            journal.Cell(row, 4).Value = line.Member;
            journal.Cell(row, 5).Value = line.Articles;
            journal.Cell(row, 6).Value = line.Details;
            // Amounts keep their sign here, so the columns can be summed.
            journal.Cell(row, 7).Value = line.BarAmount is { } bar ? bar : Blank.Value;
            journal.Cell(row, 8).Value = line.PayPalAmount is { } payPal ? payPal : Blank.Value;
            journal.Cell(row, 9).Value = line.BarBalance is { } balance ? balance : Blank.Value;
            row++;
        }

        // The date format applies to the whole column, but only cells that received a DateTime
        // show as dates; text fallbacks stay as text.
        journal.Column(1).Style.DateFormat.Format = "dd.MM.yyyy";
        journal.Columns(7, 9).Style.NumberFormat.Format = MoneyFormat;
        journal.SheetView.FreezeRows(1);
        // With no journal lines, row is still 2, so the filter covers the header row alone.
        journal.Range(1, 1, Math.Max(row - 1, 1), Headers.Length).SetAutoFilter();
        // Column widths follow the content but stay between 8 and 60 character widths.
        journal.Columns().AdjustToContents(8.0, 60.0);

        workbook.SaveAs(fileName);
    }

    /// <summary>
    /// Every page, the first and each continuation, is landscape A4, which the 770-point total of
    /// ColumnWidths assumes.
    /// </summary>
    private static PdfPage AddPage(PdfDocument document)
    {
        PdfPage page = document.AddPage();
        page.Size = PageSize.A4;
        page.Orientation = PageOrientation.Landscape;
        return page;
    }

    /// <summary>
    /// The grey background is drawn before the titles so the text lands on top; the return value is
    /// the y where the first data row starts.
    /// </summary>
    private static double DrawHeader(XGraphics gfx, XFont font, double y)
    {
        var (wrapped, rowHeight) = WrapRow(gfx, Headers, font);
        gfx.DrawRectangle(XBrushes.Gainsboro, Margin, y, ColumnWidths.Sum(), rowHeight);
        return DrawWrappedRow(gfx, wrapped, font, y, rowHeight);
    }

    /// <summary>
    /// Wraps each cell to its column; the row is as high as its longest cell.
    /// </summary>
    private static (IReadOnlyList<string>[] Cells, double Height) WrapRow(XGraphics gfx, string[] cells, XFont font)
    {
        // Each column wraps to its width less the padding on both sides, e.g. 55 − 6 = 49 points
        // for the date.
        var wrapped = cells.Select((text, index) => Wrap(gfx, text, font, ColumnWidths[index] - (2 * CellPadding))).ToArray();
        // Wrap yields at least one line per cell, even for empty text, so a row is at least 16
        // points; a cell that wraps to 3 lines gives 3 × 10 + 6 = 36.
        return (wrapped, (wrapped.Max(cell => cell.Count) * LineHeight) + (2 * CellPadding));
    }

    private static double DrawWrappedRow(XGraphics gfx, IReadOnlyList<string>[] cells, XFont font, double y, double rowHeight)
    {
        double x = Margin;
        for (int column = 0; column < cells.Length; column++)
        {
            // Columns 6 to 8 (Bar, PayPal, Barbestand) are anchored at the column's right inner
            // edge.
            bool amount = column >= 6;
            for (int lineIndex = 0; lineIndex < cells[column].Count; lineIndex++)
            {
                double lineY = y + CellPadding + (lineIndex * LineHeight);
                if (amount)
                {
                    gfx.DrawString(cells[column][lineIndex], font, XBrushes.Black, x + ColumnWidths[column] - CellPadding, lineY, XStringFormats.TopRight);
                }
                else
                {
                    gfx.DrawString(cells[column][lineIndex], font, XBrushes.Black, x + CellPadding, lineY, XStringFormats.TopLeft);
                }
            }

            x += ColumnWidths[column];
        }

        // A light grey rule under the row spans the full table width.
        double rowBottom = y + rowHeight;
        gfx.DrawLine(XPens.LightGray, Margin, rowBottom, Margin + ColumnWidths.Sum(), rowBottom);
        return rowBottom;
    }

    /// <summary>
    /// Breaks text into lines that fit the width, at spaces where possible and inside a word that is
    /// wider than the column.
    /// </summary>
    private static IReadOnlyList<string> Wrap(XGraphics gfx, string? text, XFont font, double width)
    {
        var lines = new List<string>();
        // Null becomes one empty line; carriage returns are dropped so CRLF and LF both split on
        // '\n', and each paragraph gives at least one line.
        foreach (string paragraph in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
        {
            string current = string.Empty;
            // Removing empty entries collapses runs of spaces into single breaks.
            foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (gfx.MeasureString(candidate, font).Width <= width)
                {
                    current = candidate;
                    continue;
                }

                // The line so far is flushed only when it has text, so a first word that is too
                // wide leaves no empty line.
                if (current.Length > 0)
                {
                    lines.Add(current);
                }

                current = word;
                // A word wider than the column is cut: each pass finds the longest prefix that
                // fits, counting down from the end, and keeps the rest for the next pass or the
                // following word.
                while (current.Length > 1 && gfx.MeasureString(current, font).Width > width)
                {
                    int length = current.Length - 1;
                    // length stops at 1, so a single character that does not fit still gets its
                    // own line and the loop always advances.
                    while (length > 1 && gfx.MeasureString(current[..length], font).Width > width)
                    {
                        length--;
                    }

                    lines.Add(current[..length]);
                    current = current[length..];
                }
            }

            // The last line or remaining piece of the paragraph is added even when it is empty.
            lines.Add(current);
        }

        return lines;
    }
}
