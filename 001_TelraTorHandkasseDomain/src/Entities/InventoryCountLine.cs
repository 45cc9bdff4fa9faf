/*
 * Compares the expected and counted quantity of one variant within a stock count. The difference
 * is stored, not computed here, so whoever creates the line must set it.
 */
using TelraTor.Handkasse.Domain.Common;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class InventoryCountLine : AuditableEntity
{
    public Guid InventoryCountId { get; set; }

    public InventoryCount? InventoryCount { get; set; }

    public Guid ArticleVariantId { get; set; }

    public ArticleVariant? ArticleVariant { get; set; }

    public decimal ExpectedQuantity { get; set; }

    public decimal CountedQuantity { get; set; }

    public decimal Difference { get; set; }
}
