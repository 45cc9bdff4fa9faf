/*
 * Carries the input for one sale: department, member, the requested lines and optional payment
 * details. Leaving PaidBy null records the sale with no payment at all.
 */
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Application.Sales;

public sealed class CreateSaleRequest
{
    public Guid DepartmentId { get; init; }
    public Guid MemberId { get; init; }
    public IReadOnlyCollection<SaleLineRequest> Lines { get; init; } = [];

    /// <summary>
    /// The default is taken when the request object is built, so an unset sale time means the
    /// moment the request was created.
    /// </summary>
    public DateTimeOffset SoldAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public PaymentMethod? PaidBy { get; init; }
    public decimal? AmountReceived { get; init; }
    public string? Notes { get; init; }
    public Guid? RecordedByUserId { get; init; }

    public string? PayerName { get; init; }
    public string? PayerEmail { get; init; }
    public string? PaymentReference { get; init; }
    public string? ExternalTransactionId { get; init; }
}
