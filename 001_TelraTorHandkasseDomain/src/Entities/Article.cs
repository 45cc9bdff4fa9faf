/*
 * Describes a sellable item of one department, with a code, name, unit, optional category and its
 * variants. It is active by default, and a flag says whether its stock is tracked.
 */
using TelraTor.Handkasse.Domain.Common;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class Article : AuditableEntity
{
    public Guid DepartmentId { get; set; }

    public Department? Department { get; set; }

    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Unit { get; set; } = "Stück";

    public string? Category { get; set; }

    public bool TrackInventory { get; set; }

    public bool IsActive { get; set; } = true;

    public ICollection<ArticleVariant> Variants { get; set; } = [];
}
