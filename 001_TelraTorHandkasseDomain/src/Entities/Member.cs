/*
 * Represents a member of a department with names, an optional number and email, an optional
 * external source and id, the payment identities used to recognise them, and their sales.
 */
using TelraTor.Handkasse.Domain.Common;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class Member : AuditableEntity
{
    public Guid DepartmentId { get; set; }

    public Department? Department { get; set; }

    public string FirstName { get; set; } = string.Empty;

    public string LastName { get; set; } = string.Empty;

    public string? MemberNumber { get; set; }

    public string? Email { get; set; }

    public bool IsActive { get; set; } = true;

    public string? ExternalSource { get; set; }

    public string? ExternalMemberId { get; set; }

    /// <summary>
    /// Joins only the name parts that are not blank, with one space between them. A first name
    /// alone gives just that name, and two blank parts give an empty string.
    /// </summary>
    public string DisplayName =>
        string.Join(" ", new[] { FirstName, LastName }.Where(value => !string.IsNullOrWhiteSpace(value)));

    public ICollection<MemberPaymentIdentity> PaymentIdentities { get; set; } = [];

    public ICollection<Sale> Sales { get; set; } = [];
}
