/*
 * Links a member to an identifier seen in payments, such as an email, an IBAN or an account
 * holder. The identifier is stored both raw and normalized, with primary and verified flags. The
 * normalized value is not derived here and must be filled in separately.
 */
using TelraTor.Handkasse.Domain.Common;
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class MemberPaymentIdentity : AuditableEntity
{
    public Guid MemberId { get; set; }

    public Member? Member { get; set; }

    public PaymentIdentityType Type { get; set; }

    public string Value { get; set; } = string.Empty;

    public string NormalizedValue { get; set; } = string.Empty;

    public bool IsPrimary { get; set; }

    public bool IsVerified { get; set; }
}
