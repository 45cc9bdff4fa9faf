/*
 * One member row of a CSV import: the names default to empty text, the optional fields to null,
 * and IsActive starts as true.
 */
namespace TelraTor.Handkasse.Application.Csv;

public sealed class MemberCsvRow
{
    public string? MemberNumber { get; set; }

    public string FirstName { get; set; } = string.Empty;

    public string LastName { get; set; } = string.Empty;

    public string? Email { get; set; }

    public string? PayPalEmail { get; set; }

    public bool IsActive { get; set; } = true;

    public string? ExternalSource { get; set; }

    public string? ExternalMemberId { get; set; }
}
