/*
 * Records a physical cash count for a department: the expected and counted amounts, their
 * difference, and whether that difference was posted as an entry.
 */
namespace TelraTor.Handkasse.Domain.Entities;

public sealed class CashCountRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid DepartmentId { get; set; }

    public DateTimeOffset CountedAtUtc { get; set; }

    public decimal ExpectedAmount { get; set; }

    public decimal CountedAmount { get; set; }

    public decimal Difference { get; set; }

    public bool DifferencePosted { get; set; }

    public Guid? DifferenceEntryId { get; set; }

    public string? Notes { get; set; }

    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Unlike the auditable entities, the creating user is held as a string, not a Guid.
    /// </summary>
    public string CreatedByUserId { get; set; } = string.Empty;
}
