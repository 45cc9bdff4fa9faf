/*
 * Records a refund of a sale with its amount, method and reason, the original payment methods as
 * text, who refunded it and when, and optionally the cash entry it produced.
 */
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class SaleRefundRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid DepartmentId { get; set; }

    public Guid SaleId { get; set; }

    public decimal Amount { get; set; }

    public SaleRefundMethod Method { get; set; }

    public string Reason { get; set; } = string.Empty;

    public string? OriginalPaymentMethods { get; set; }

    public DateTimeOffset RefundedAtUtc { get; set; }

    public string RefundedByUserId { get; set; } = string.Empty;

    public Guid? CashEntryId { get; set; }
}
