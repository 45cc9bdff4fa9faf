/*
 * Records a stock count session in a department with its time, counting user and notes, and owns
 * the count lines.
 */
using TelraTor.Handkasse.Domain.Common;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class InventoryCount : AuditableEntity
{
    public Guid DepartmentId { get; set; }

    public Department? Department { get; set; }

    public string? Notes { get; set; }

    public Guid? CountedByUserId { get; set; }

    public DateTimeOffset CountedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public ICollection<InventoryCountLine> Lines { get; set; } = [];
}
