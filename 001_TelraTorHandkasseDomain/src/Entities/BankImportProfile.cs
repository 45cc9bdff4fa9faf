using TelraTor.Handkasse.Domain.Common;

namespace TelraTor.Handkasse.Domain.Entities;

/// <summary>
/// Stored column layout of one bank's CSV export; the optional columns may stay empty.
/// </summary>
public sealed class BankImportProfile : AuditableEntity
{
}
