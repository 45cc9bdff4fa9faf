/*
 * Records one stock movement of a variant in a department with a type, quantity, time and
 * description. It can link to the sale or the stock count that caused it.
 */
using TelraTor.Handkasse.Domain.Common;
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class InventoryTransaction : AuditableEntity
{
    public Guid DepartmentId { get; set; }

    public Department? Department { get; set; }

    public Guid ArticleVariantId { get; set; }

    public ArticleVariant? ArticleVariant { get; set; }

    public Guid? SaleId { get; set; }

    public Sale? Sale { get; set; }

    public Guid? InventoryCountId { get; set; }

    public InventoryCount? InventoryCount { get; set; }

    public InventoryTransactionType Type { get; set; }

    /// <summary>
    /// A decimal, so fractional quantities are possible.
    /// </summary>
    public decimal Quantity { get; set; }

    public DateTimeOffset OccurredAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public string Description { get; set; } = string.Empty;

    public string? Reference { get; set; }

    public Guid? RecordedByUserId { get; set; }
}
