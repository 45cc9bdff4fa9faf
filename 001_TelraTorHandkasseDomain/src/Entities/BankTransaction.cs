/*
 * Holds one booked line from a bank import batch, with amount, currency, counterparty, reference
 * and external id. A status tracks how far matching has got. It can carry a suggested member,
 * suggested sales, a match reason and score, and the payment it was finally posted to.
 */
using TelraTor.Handkasse.Domain.Common;
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class BankTransaction : AuditableEntity
{
    public Guid DepartmentId { get; set; }

    public Department? Department { get; set; }

    public Guid BankImportBatchId { get; set; }

    public BankImportBatch? BankImportBatch { get; set; }

    public DateTimeOffset BookedAtUtc { get; set; }

    public DateTimeOffset? ValueDateUtc { get; set; }

    public decimal Amount { get; set; }

    public string Currency { get; set; } = "EUR";

    public string? CounterpartyName { get; set; }

    public string? CounterpartyIban { get; set; }

    public string? Reference { get; set; }

    public string ExternalTransactionId { get; set; } = string.Empty;

    public BankTransactionStatus Status { get; set; }

    public Guid? SuggestedMemberId { get; set; }

    public Member? SuggestedMember { get; set; }

    /// <summary>
    /// Kept as a single string, not as a relation to sale rows.
    /// </summary>
    public string? SuggestedSaleIds { get; set; }

    public string? MatchReason { get; set; }

    public int MatchScore { get; set; }

    public Guid? PaymentId { get; set; }

    public Payment? Payment { get; set; }
}
