/*
 * Declares the store the application layer uses: asynchronous lookups that may yield null,
 * synchronous Add methods for sales, payments, donations and cash transactions, and one
 * SaveChangesAsync returning an int.
 */
using TelraTor.Handkasse.Domain.Entities;

namespace TelraTor.Handkasse.Application.Abstractions;

public interface IHandkasseStore
{
    Task<Member?> GetMemberAsync(Guid memberId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The price lookup takes a timestamp along with the id.
    /// </summary>
    Task<ArticlePrice?> GetArticlePriceAsync(Guid articlePriceId, DateTimeOffset timestamp, CancellationToken cancellationToken = default);
    void AddSale(Sale sale);
    void AddPayment(Payment payment);
    void AddDonation(Donation donation);
    void AddCashTransaction(CashTransaction cashTransaction);
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
