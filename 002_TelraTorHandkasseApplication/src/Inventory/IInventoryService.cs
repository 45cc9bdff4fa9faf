/*
 * Contract for per-department stock of article variants: balances, a journal that can be narrowed
 * to one variant, and movements from sales, manual entries and counts. A sale is checked with
 * EnsureSaleAvailableAsync and recorded with RecordSaleAsync under a sale id. RestoreSaleAsync
 * later takes that sale id together with a transaction type and a description.
 */
namespace TelraTor.Handkasse.Application.Inventory;

public interface IInventoryService
{
    Task<IReadOnlyList<InventoryBalance>> GetBalancesAsync(
        Guid departmentId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InventoryJournalLine>> GetJournalAsync(
        Guid departmentId,
        Guid? articleVariantId = null,
        CancellationToken cancellationToken = default);

    Task EnsureSaleAvailableAsync(
        Guid departmentId,
        IReadOnlyCollection<InventorySaleLine> lines,
        CancellationToken cancellationToken = default);

    Task RecordSaleAsync(
        Guid departmentId,
        Guid saleId,
        IReadOnlyCollection<InventorySaleLine> lines,
        Guid? userId,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken = default);

    Task RestoreSaleAsync(
        Guid departmentId,
        Guid saleId,
        Domain.Enums.InventoryTransactionType type,
        Guid? userId,
        string description,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// quantity is a decimal, so the signature accepts fractional amounts.
    /// </summary>
    Task AddManualMovementAsync(
        Guid departmentId,
        Guid articleVariantId,
        Domain.Enums.InventoryTransactionType type,
        decimal quantity,
        string description,
        string? reference,
        Guid? userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// countedAtUtc is supplied by the caller rather than taken at call time.
    /// </summary>
    Task<InventoryCountResult> CreateCountAsync(
        Guid departmentId,
        DateTimeOffset countedAtUtc,
        IReadOnlyCollection<InventoryCountInput> lines,
        string notes,
        Guid? userId,
        CancellationToken cancellationToken = default);
}
