/*
 * Holds one bank transaction for review: its booking details and status, plus any suggested
 * member, sales, match reason and score.
 */
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Application.Banking;

/// <summary>
/// The suggested member's id and name are nullable, so a transaction can have no member suggestion.
/// </summary>
public sealed record BankTransactionReview(
    Guid Id,
    DateTimeOffset BookedAtUtc,
    decimal Amount,
    string Currency,
    string? Counterparty,
    string? Iban,
    string? Reference,
    string? ExternalTransactionId,
    BankTransactionStatus Status,
    Guid? SuggestedMemberId,
    string? SuggestedMemberName,
    IReadOnlyList<Guid> SuggestedSaleIds,
    string? MatchReason,
    int MatchScore);
