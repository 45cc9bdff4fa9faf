/*
 * Holds one gross price of a variant for a time window.
 */
using TelraTor.Handkasse.Domain.Common;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class ArticlePrice : AuditableEntity
{
    public Guid ArticleVariantId { get; set; }

    public ArticleVariant? ArticleVariant { get; set; }

    public decimal GrossPrice { get; set; }

    public DateTimeOffset ValidFromUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? ValidToUtc { get; set; }

    /// <summary>
    /// The start is inclusive and the end exclusive, so a price valid from T1 to T2 matches at T1
    /// but not at T2, and back-to-back windows never both match. A null end means no end.
    /// </summary>
    public bool IsValidAt(DateTimeOffset timestamp) =>
        timestamp >= ValidFromUtc && (ValidToUtc is null || timestamp < ValidToUtc);
}
