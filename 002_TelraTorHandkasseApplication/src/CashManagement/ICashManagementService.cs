/*
 * Contract for a department's cash box covering an overview, a filtered journal, manual entries,
 * cash counts, closes and sale refunds. Counts and closes are created from command objects and
 * listed back with a take parameter that defaults to 25. Refunds go through a candidate list and
 * an optional single lookup by sale id, then a RefundSaleAsync call that carries a command.
 */
namespace TelraTor.Handkasse.Application.CashManagement;

public interface ICashManagementService
{
    Task<CashOverview> GetOverviewAsync(Guid departmentId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CashJournalLine>> GetJournalAsync(CashJournalFilter filter, CancellationToken cancellationToken = default);
    Task AddManualEntryAsync(AddManualCashEntryCommand command, CancellationToken cancellationToken = default);
    Task<CashCountResult> CreateCashCountAsync(CreateCashCountCommand command, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CashCountResult>> GetCashCountsAsync(Guid departmentId, int take = 25, CancellationToken cancellationToken = default);
    Task<CashCloseResult> CreateCloseAsync(CreateCashCloseCommand command, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CashCloseResult>> GetClosesAsync(Guid departmentId, int take = 25, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RefundCandidate>> GetRefundCandidatesAsync(
        Guid departmentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable result lets this lookup report that a sale has no refund candidate.
    /// </summary>
    Task<RefundCandidate?> GetRefundCandidateAsync(
        Guid departmentId,
        Guid saleId,
        CancellationToken cancellationToken = default);

    Task<SaleRefundResult> RefundSaleAsync(
        RefundSaleCommand command,
        CancellationToken cancellationToken = default);
}
