/*
 * Walks through one sale against an in-memory store. Anna Meier buys two colas at 2,50 € and pays
 * 7,00 € in cash. The example then prints the outcome, the payment allocations and the cash book
 * entries. It returns exit code 1 when the service refuses the sale.
 */
using TelraTor.Handkasse.Application.Abstractions;
using TelraTor.Handkasse.Application.Sales;
using TelraTor.Handkasse.Domain.Entities;
using TelraTor.Handkasse.Domain.Enums;

// A member buys two colas for 2,50 € each and pays 7,00 € in cash; the rest becomes a donation.
var departmentId = Guid.NewGuid();
var member = new Member { DepartmentId = departmentId, FirstName = "Anna", LastName = "Meier" };
var article = new Article { DepartmentId = departmentId, Code = "COLA", Name = "Cola" };
var variant = new ArticleVariant { ArticleId = article.Id, Article = article };
// The price became valid a day earlier so that the IsValidAt check in GetArticlePriceAsync accepts
// it at sale time.
var price = new ArticlePrice { ArticleVariantId = variant.Id, ArticleVariant = variant, GrossPrice = 2.50m, ValidFromUtc = DateTimeOffset.UtcNow.AddDays(-1) };

var store = new InMemoryStore([member], [price]);
// 2 × 2,50 € gives a total of 5,00 €. Of the 7,00 € received, 2,00 € are left over.
var result = await new SaleApplicationService(store).CreateAsync(new CreateSaleRequest
{
    DepartmentId = departmentId,
    MemberId = member.Id,
    Lines = [new SaleLineRequest(price.Id, 2)],
    PaidBy = PaymentMethod.Cash,
    AmountReceived = 7.00m
});

if (!result.Succeeded)
{
    Console.WriteLine($"Verkauf abgelehnt: {result.Error}");
    // A refused sale ends the program with exit code 1.
    return 1;
}

var sale = result.Value!;
Console.WriteLine($"Verkauf {sale.SaleNumber} für {member.DisplayName}: {sale.Status}");
Console.WriteLine($"Summe {sale.TotalAmount:0.00} €, bezahlt {sale.PaidAmount:0.00} €, Spende {sale.DonationAmount:0.00} €");
// The payment's allocations split the amount received between the sale and the donation.
foreach (var allocation in store.Payments.SelectMany(payment => payment.Allocations))
{
    Console.WriteLine($"Zahlung: {allocation.Type} {allocation.Amount:0.00} €");
}

foreach (var entry in store.CashTransactions)
{
    Console.WriteLine($"Kassenbuch: {entry.Type} {entry.Amount:0.00} € ({entry.Description})");
}

return 0;

/// <summary>
/// Store of the example: members and prices in lists, staged entities kept in lists.
/// </summary>
sealed class InMemoryStore(List<Member> members, List<ArticlePrice> prices) : IHandkasseStore
{
    /// <summary>
    /// These lists hold what the service stages. Nothing is written anywhere else.
    /// </summary>
    public List<Sale> Sales { get; } = [];
    public List<Payment> Payments { get; } = [];
    public List<Donation> Donations { get; } = [];
    public List<CashTransaction> CashTransactions { get; } = [];

    public Task<Member?> GetMemberAsync(Guid memberId, CancellationToken cancellationToken = default) =>
        Task.FromResult(members.FirstOrDefault(member => member.Id == memberId));

    /// <summary>
    /// Yields null both for an unknown price id and for a price that is not valid at the timestamp.
    /// </summary>
    public Task<ArticlePrice?> GetArticlePriceAsync(Guid articlePriceId, DateTimeOffset timestamp, CancellationToken cancellationToken = default) =>
        Task.FromResult(prices.FirstOrDefault(price => price.Id == articlePriceId && price.IsValidAt(timestamp)));

    public void AddSale(Sale sale) => Sales.Add(sale);
    public void AddPayment(Payment payment) => Payments.Add(payment);
    public void AddDonation(Donation donation) => Donations.Add(donation);
    public void AddCashTransaction(CashTransaction cashTransaction) => CashTransactions.Add(cashTransaction);

    /// <summary>
    /// Returns the total number of staged entities, not just those added since the last save.
    /// </summary>
    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Sales.Count + Payments.Count + Donations.Count + CashTransactions.Count);
}
