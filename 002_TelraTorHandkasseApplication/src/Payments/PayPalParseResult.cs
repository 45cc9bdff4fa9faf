/*
 * Carries parsed PayPal activity rows together with parse issues tied to row numbers, and reports
 * whether any issue blocks the result.
 */
namespace TelraTor.Handkasse.Application.Payments;

public sealed record PayPalActivityRow(
    int RowNumber,
    DateTimeOffset OccurredAtUtc,
    string Type,
    string Status,
    string Currency,
    decimal GrossAmount,
    decimal FeeAmount,
    decimal NetAmount,
    string PayerName,
    string PayerEmail,
    string TransactionId,
    string ReferenceTransactionId,
    string Note,
    string ItemTitle,
    string TransactionEventCode);

public sealed record PayPalParseIssue(int RowNumber, string Message, bool IsError = true);

public sealed class PayPalParseResult
{
    public IReadOnlyList<PayPalActivityRow> Rows { get; init; } = Array.Empty<PayPalActivityRow>();

    public IReadOnlyList<PayPalParseIssue> Issues { get; init; } = Array.Empty<PayPalParseIssue>();

    /// <summary>
    /// Empty Issues yields true; an issue created without setting IsError defaults to an error and
    /// makes this false.
    /// </summary>
    public bool IsValid => Issues.All(issue => !issue.IsError);
}
