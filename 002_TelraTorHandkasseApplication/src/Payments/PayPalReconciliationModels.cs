/*
 * Holds PayPal reconciliation data: a review result whose counts are recomputed from its rows on
 * every access, plus records for a posting outcome and for an open sale option.
 */
namespace TelraTor.Handkasse.Application.Payments;

public sealed class PayPalReviewResult
{
    /// <summary>
    /// Defaults to empty arrays, so every count is zero when no rows or issues are set.
    /// </summary>
    public IReadOnlyList<PayPalReviewRow> Rows { get; init; } = Array.Empty<PayPalReviewRow>();

    public IReadOnlyList<PayPalParseIssue> Issues { get; init; } = Array.Empty<PayPalParseIssue>();

    public int IncomingCount => Rows.Count(row => row.Kind == PayPalRowKind.Incoming);

    public int DuplicateCount => Rows.Count(row => row.Kind == PayPalRowKind.Duplicate);

    /// <summary>
    /// Rows needing review that have a postable suggestion are left out of this count.
    /// </summary>
    public int ReviewCount => Rows.Count(row => row.Kind == PayPalRowKind.NeedsReview && !row.CanPostSuggestion);

    public int ReversalCount => Rows.Count(row => row.Kind == PayPalRowKind.RefundOrReversal);
}

public sealed record PayPalPostingResult(
    Guid PaymentId,
    decimal SaleAllocationAmount,
    decimal DonationAmount,
    int SaleCount,
    string Message);

public sealed record OpenSaleOption(
    Guid SaleId,
    string SaleNumber,
    string MemberName,
    decimal OpenAmount,
    DateTimeOffset SoldAtUtc);
