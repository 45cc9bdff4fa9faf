using TelraTor.Handkasse.Domain.Common;

namespace TelraTor.Handkasse.Domain.Entities;

/// <summary>
/// Stored column layout of one bank's CSV export; the optional columns may stay empty.
/// </summary>
public sealed class BankImportProfile : AuditableEntity
{
    public Guid DepartmentId { get; set; }

    public Department? Department { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Delimiter { get; set; } = ";";

    public string EncodingName { get; set; } = "utf-8";

    public string DateColumn { get; set; } = string.Empty;

    public string? ValueDateColumn { get; set; }

    public string AmountColumn { get; set; } = string.Empty;

    public string? CurrencyColumn { get; set; }

    public string? CounterpartyColumn { get; set; }

    public string? IbanColumn { get; set; }

    public string? ReferenceColumn { get; set; }

    public string? TransactionIdColumn { get; set; }

    /// <summary>
    /// Profiles shipped with the program, as opposed to ones a user saved.
    /// </summary>
    public bool IsSystem { get; set; }
}
