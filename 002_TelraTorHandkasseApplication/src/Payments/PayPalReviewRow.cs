/*
 * Pairs a parsed PayPal activity row with its classification, match confidence, optional member
 * and suggested sale allocations, plus flags for which follow-up actions are permitted.
 */
namespace TelraTor.Handkasse.Application.Payments;

public sealed record PayPalReviewRow(
    PayPalActivityRow Row,
    PayPalRowKind Kind,
    PaymentMatchConfidence Confidence,
    Guid? MemberId,
    string MemberName,
    IReadOnlyList<PayPalAllocationSuggestion> SuggestedAllocations,
    string Reason,
    bool CanPostSuggestion,
    bool CanApplyReversal);

public sealed record PayPalAllocationSuggestion(
    Guid SaleId,
    string SaleNumber,
    decimal Amount,
    decimal OpenAmount,
    DateTimeOffset SoldAtUtc);
