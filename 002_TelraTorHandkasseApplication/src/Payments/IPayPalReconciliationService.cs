/*
 * Reconciles parsed PayPal activity rows for a department. ReviewAsync reviews a list of rows, and
 * GetOpenSalesAsync lists sales a row can be assigned to. Each Post method books one row as the
 * suggested match, against a chosen sale, or as a donation. ApplyFullReversalAsync handles a
 * reversed row, and every posting returns a PayPalPostingResult.
 */
namespace TelraTor.Handkasse.Application.Payments;

public interface IPayPalReconciliationService
{
    Task<PayPalReviewResult> ReviewAsync(
        Guid departmentId,
        IReadOnlyList<PayPalActivityRow> rows,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OpenSaleOption>> GetOpenSalesAsync(
        Guid departmentId,
        CancellationToken cancellationToken = default);

    Task<PayPalPostingResult> PostSuggestedAsync(
        Guid departmentId,
        Guid? userId,
        PayPalActivityRow row,
        bool rememberPayerEmail,
        CancellationToken cancellationToken = default);

    Task<PayPalPostingResult> PostToSaleAsync(
        Guid departmentId,
        Guid? userId,
        PayPalActivityRow row,
        Guid saleId,
        bool rememberPayerEmail,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// memberId is nullable, so a donation need not be tied to a member.
    /// </summary>
    Task<PayPalPostingResult> PostAsDonationAsync(
        Guid departmentId,
        Guid? userId,
        PayPalActivityRow row,
        Guid? memberId,
        bool rememberPayerEmail,
        CancellationToken cancellationToken = default);

    Task<PayPalPostingResult> ApplyFullReversalAsync(
        Guid departmentId,
        Guid? userId,
        PayPalActivityRow row,
        CancellationToken cancellationToken = default);
}
