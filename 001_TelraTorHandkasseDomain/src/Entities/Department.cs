using TelraTor.Handkasse.Domain.Common;

namespace TelraTor.Handkasse.Domain.Entities;

/// <summary>
/// Club department that owns its members, articles, sales and cash box.
/// </summary>
public sealed class Department : AuditableEntity
{
}
