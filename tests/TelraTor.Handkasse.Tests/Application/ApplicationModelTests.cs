using TelraTor.Handkasse.Application.Csv;
using TelraTor.Handkasse.Application.Inventory;
using TelraTor.Handkasse.Application.Payments;
using Xunit;

namespace TelraTor.Handkasse.Tests.Application;

public sealed class ApplicationModelTests
{
    private static readonly CsvImportIssue Warning = new(2, "Email", "leer", CsvIssueSeverity.Warning);
    private static readonly CsvImportIssue Error = new(3, "Name", "fehlt");

    private static CsvImportPreviewRow PreviewRow(CsvImportDisposition disposition) => new(1, "A1", "Cola", disposition, []);

    [Fact]
    public void Csv_preview_counts_its_rows_and_imports_only_rows_without_errors()
    {
        var preview = new CsvImportPreview
        {
            Rows = [PreviewRow(CsvImportDisposition.New), PreviewRow(CsvImportDisposition.New), PreviewRow(CsvImportDisposition.Update), PreviewRow(CsvImportDisposition.Error)],
            Issues = [Warning]
        };

        Assert.Equal((2, 1, 0, 1), (preview.NewCount, preview.UpdateCount, preview.ErrorCount, preview.WarningCount));
        Assert.True(preview.CanImport);
        Assert.False(new CsvImportPreview { Rows = preview.Rows, Issues = [Warning, Error] }.CanImport);
        Assert.False(new CsvImportPreview().CanImport);
    }

    [Fact]
    public void Only_errors_make_import_and_parse_results_invalid()
    {
        Assert.True(new CsvImportResult<ArticleCsvRow> { Issues = [Warning] }.IsValid);
        Assert.False(new CsvImportResult<ArticleCsvRow> { Issues = [Warning, Error] }.IsValid);
        Assert.True(new PayPalParseResult { Issues = [new(2, "Gebühr fehlt", false)] }.IsValid);
        Assert.False(new PayPalParseResult { Issues = [new(2, "Datum fehlt")] }.IsValid);
    }

    [Fact]
    public void PayPal_review_counts_leave_out_reviews_that_can_post_their_suggestion()
    {
        var activity = new PayPalActivityRow(1, DateTimeOffset.UtcNow, "Zahlung", "Abgeschlossen", "EUR", 5m, 0m, 5m, "Anna", "anna@example.org", "T1", "", "", "", "");
        PayPalReviewRow Row(PayPalRowKind kind, bool canPost = false) =>
            new(activity, kind, PaymentMatchConfidence.Low, null, "", [], "", canPost, false);
        var review = new PayPalReviewResult
        {
            Rows = [Row(PayPalRowKind.Incoming, true), Row(PayPalRowKind.Duplicate), Row(PayPalRowKind.NeedsReview),
                Row(PayPalRowKind.NeedsReview, true), Row(PayPalRowKind.RefundOrReversal), Row(PayPalRowKind.Pending)]
        };

        Assert.Equal((1, 1, 1, 1), (review.IncomingCount, review.DuplicateCount, review.ReviewCount, review.ReversalCount));
    }

    [Fact]
    public void Stock_exactly_at_the_minimum_is_not_below_it()
    {
        InventoryBalance Balance(decimal quantity) => new(Guid.NewGuid(), "A1", "Cola", "Standard", quantity, 5m, 2.50m);

        Assert.False(Balance(5m).IsBelowMinimum);
        Assert.True(Balance(4.5m).IsBelowMinimum);
    }

    [Theory]
    [InlineData(CsvImportTarget.Members, typeof(MemberCsvRow))]
    [InlineData(CsvImportTarget.Articles, typeof(ArticleCsvRow))]
    public void Import_schema_fields_name_the_properties_of_the_target_row(CsvImportTarget target, Type rowType)
    {
        var fields = CsvImportSchemas.For(target);

        Assert.Equal(rowType.GetProperties().Select(property => property.Name).Order(), fields.Select(field => field.Key).Order());
        Assert.Contains(fields, field => field.Required);
    }
}
