/*
 * Records one imported bank statement file for a department, with an optional import profile, the
 * source format, the import time and importing user, and the counts of rows, new lines and
 * duplicates. It owns the bank transactions read from the file.
 */
using TelraTor.Handkasse.Domain.Common;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class BankImportBatch : AuditableEntity
{
    public Guid DepartmentId { get; set; }

    public Department? Department { get; set; }

    public Guid? ProfileId { get; set; }

    public BankImportProfile? Profile { get; set; }

    public string FileName { get; set; } = string.Empty;

    public string SourceFormat { get; set; } = string.Empty;

    public DateTimeOffset ImportedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public int RowCount { get; set; }

    public int NewCount { get; set; }

    public int DuplicateCount { get; set; }

    public Guid? ImportedByUserId { get; set; }

    public ICollection<BankTransaction> Transactions { get; set; } = [];
}
