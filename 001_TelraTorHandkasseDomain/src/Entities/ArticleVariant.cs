/*
 * Describes one sellable variant of an article, with an optional SKU, sort position, minimum
 * stock, its dated prices and its stock movements. Its default name "Standard" is left out of sale
 * line descriptions.
 */
using TelraTor.Handkasse.Domain.Common;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class ArticleVariant : AuditableEntity
{
    public Guid ArticleId { get; set; }

    public Article? Article { get; set; }

    public string Name { get; set; } = "Standard";

    public string? Sku { get; set; }

    public int SortOrder { get; set; }

    public bool IsActive { get; set; } = true;

    public decimal MinimumStock { get; set; }

    public ICollection<ArticlePrice> Prices { get; set; } = [];

    public ICollection<InventoryTransaction> InventoryTransactions { get; set; } = [];
}
