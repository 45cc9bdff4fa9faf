/*
 * Stands in for the sale store in application tests. Members and prices are looked up from public
 * lists that tests fill. Added entities go into lists that tests inspect, and SaveCount shows how
 * often the service saved.
 */
using TelraTor.Handkasse.Application.Abstractions;
using TelraTor.Handkasse.Domain.Entities;

namespace TelraTor.Handkasse.Tests.Application;

/// <summary>
/// Store for the tests: lookups in lists, staged entities kept in lists, saves counted.
/// </summary>
public sealed class InMemoryHandkasseStore : IHandkasseStore
{
    public List<Member> Members { get; } = [];
    public List<ArticlePrice> Prices { get; } = [];
    public List<Sale> Sales { get; } = [];
    public List<Payment> Payments { get; } = [];
    public List<Donation> Donations { get; } = [];
    public List<CashTransaction> CashTransactions { get; } = [];
    /// <summary>
    /// Tests check this to prove that a refused sale never saved, or that a good sale saved exactly
    /// once.
    /// </summary>
    public int SaveCount { get; private set; }

    public Task<Member?> GetMemberAsync(Guid memberId, CancellationToken cancellationToken = default) =>
        Task.FromResult(Members.FirstOrDefault(member => member.Id == memberId));

    public Task<ArticlePrice?> GetArticlePriceAsync(Guid articlePriceId, DateTimeOffset timestamp, CancellationToken cancellationToken = default) =>
        Task.FromResult(Prices.FirstOrDefault(price => price.Id == articlePriceId && price.IsValidAt(timestamp)));

    public void AddSale(Sale sale) => Sales.Add(sale);
    public void AddPayment(Payment payment) => Payments.Add(payment);
    public void AddDonation(Donation donation) => Donations.Add(donation);
    public void AddCashTransaction(CashTransaction cashTransaction) => CashTransactions.Add(cashTransaction);

    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        SaveCount++;
        // Counts every staged entity, including those from earlier saves.
        return Task.FromResult(Sales.Count + Payments.Count + Donations.Count + CashTransactions.Count);
    }
}
