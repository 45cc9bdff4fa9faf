using TelraTor.Handkasse.Domain.Common;

namespace TelraTor.Handkasse.Domain.Entities;

/// <summary>
/// One line of a sale; the description is a snapshot, so later renames do not change old sales.
/// </summary>
public sealed class SaleItem : AuditableEntity
{
    public Guid SaleId { get; set; }

    public Guid ArticleVariantId { get; set; }

    public string DescriptionSnapshot { get; set; } = string.Empty;

    public decimal Quantity { get; set; }

    public decimal UnitPrice { get; set; }

    public decimal LineTotal { get; set; }
}
