/*
 * Tests SaleApplicationService against the in-memory store, with one member and one price of 2,50
 * € for "Cola". They cover open and paid sales, turning cash overpayment into a donation, cash
 * book entries, each refusal message and stopping on a stock shortage. xUnit builds a new instance
 * for every test, so the changes a test makes to the member or price do not carry over.
 */
using TelraTor.Handkasse.Application.Inventory;
using TelraTor.Handkasse.Application.Sales;
using TelraTor.Handkasse.Domain.Entities;
using TelraTor.Handkasse.Domain.Enums;
using Xunit;

namespace TelraTor.Handkasse.Tests.Application;

public sealed class SaleApplicationServiceTests
{
    private readonly Guid _departmentId = Guid.NewGuid();
    private readonly InMemoryHandkasseStore _store = new();
    private readonly Member _member;
    private readonly ArticlePrice _price;

    /// <summary>
    /// The price became valid yesterday so that lookups at the current time find it.
    /// </summary>
    public SaleApplicationServiceTests()
    {
        _member = new Member { DepartmentId = _departmentId, FirstName = "Anna", LastName = "Meier", Email = "anna@example.org" };
        var article = new Article { DepartmentId = _departmentId, Name = "Cola" };
        var variant = new ArticleVariant { ArticleId = article.Id, Article = article };
        _price = new ArticlePrice { ArticleVariantId = variant.Id, ArticleVariant = variant, GrossPrice = 2.50m, ValidFromUtc = DateTimeOffset.UtcNow.AddDays(-1) };
        _store.Members.Add(_member);
        _store.Prices.Add(_price);
    }

    /// <summary>
    /// Two units at 2,50 € make a total of 5 €. The payment method and the amount received are left
    /// out unless given.
    /// </summary>
    private CreateSaleRequest Request(PaymentMethod? paidBy = null, decimal? amountReceived = null) => new()
    {
        DepartmentId = _departmentId,
        MemberId = _member.Id,
        Lines = [new SaleLineRequest(_price.Id, 2)],
        PaidBy = paidBy,
        AmountReceived = amountReceived
    };

    [Fact]
    public async Task Sale_without_payment_stays_open()
    {
        // Without a payment method the sale is stored unpaid.
        var result = await new SaleApplicationService(_store).CreateAsync(Request());

        Assert.True(result.Succeeded);
        Assert.Equal((5m, 0m, 0m, SaleStatus.Open), (result.Value!.TotalAmount, result.Value.PaidAmount, result.Value.DonationAmount, result.Value.Status));
        // The sale number is "HK-", eight digits, "-", then eight uppercase hex digits.
        Assert.Matches(@"^HK-\d{8}-[0-9A-F]{8}$", result.Value.SaleNumber);
        var sale = Assert.Single(_store.Sales);
        Assert.Equal(result.Value.SaleId, sale.Id);
        // The item keeps the article name at sale time.
        Assert.Equal("Cola", Assert.Single(sale.Items).DescriptionSnapshot);
        Assert.Empty(_store.Payments);
        Assert.Equal(1, _store.SaveCount);
    }

    [Fact]
    public async Task Cash_overpayment_becomes_a_donation_with_its_own_cash_entry()
    {
        // Cash of 7 € against 5 € leaves 2 € as a donation.
        var result = await new SaleApplicationService(_store).CreateAsync(Request(PaymentMethod.Cash, 7m));

        Assert.Equal((5m, 5m, 2m, SaleStatus.Paid), (result.Value!.TotalAmount, result.Value.PaidAmount, result.Value.DonationAmount, result.Value.Status));
        var sale = Assert.Single(_store.Sales);
        var payment = Assert.Single(_store.Payments);
        var donation = Assert.Single(_store.Donations);
        // One payment holds the full 7 €. It carries the member's display name as payer and the
        // sale number as reference.
        Assert.Equal((7m, PaymentMethod.Cash, PaymentStatus.Completed, "Anna Meier", sale.SaleNumber),
            (payment.Amount, payment.Method, payment.Status, payment.PayerName, payment.Reference));
        Assert.Equal((2m, payment.Id), (donation.Amount, donation.PaymentId));
        // The 7 € are split into allocations in this order: 5 € to the sale and 2 € to the
        // donation.
        Assert.Collection(payment.Allocations,
            allocation => Assert.Equal((PaymentAllocationType.Sale, 5m, (Guid?)sale.Id), (allocation.Type, allocation.Amount, allocation.SaleId)),
            allocation => Assert.Equal((PaymentAllocationType.Donation, 2m, (Guid?)donation.Id), (allocation.Type, allocation.Amount, allocation.DonationId)));
        // Cash gives two cash book entries, one for the sale and one for the donation, both tied
        // to the payment.
        Assert.Equal(new[] { (CashTransactionType.SaleIncome, 5m), (CashTransactionType.DonationIncome, 2m) },
            _store.CashTransactions.Select(entry => (entry.Type, entry.Amount)));
        Assert.All(_store.CashTransactions, entry => Assert.Equal(payment.Id, entry.PaymentId));
        Assert.Equal(1, _store.SaveCount);
    }

    [Fact]
    public async Task Payment_without_amount_pays_the_total_and_only_cash_reaches_the_cash_book()
    {
        // PayPal without an amount received.
        var result = await new SaleApplicationService(_store).CreateAsync(Request(PaymentMethod.PayPal));

        // The payment covers exactly the total, so there is no donation.
        Assert.Equal((5m, 0m, SaleStatus.Paid), (result.Value!.PaidAmount, result.Value.DonationAmount, result.Value.Status));
        Assert.Equal(5m, Assert.Single(_store.Payments).Amount);
        Assert.Empty(_store.Donations);
        // Cash book entries are only expected for cash payments.
        Assert.Empty(_store.CashTransactions);
    }

    [Theory]
    [InlineData("no department", "Es wurde keine Abteilung ausgewählt.")]
    [InlineData("no member", "Es wurde kein Mitglied ausgewählt.")]
    [InlineData("no lines", "Der Verkauf enthält keine Position.")]
    [InlineData("inactive member", "Das ausgewählte Mitglied ist nicht verfügbar.")]
    [InlineData("no positive quantity", "Alle Positionen haben eine ungültige Menge.")]
    [InlineData("inactive article", "Mindestens eine Artikelposition ist nicht mehr verfügbar.")]
    [InlineData("article of another department", "Mindestens ein Artikel gehört nicht zur ausgewählten Abteilung.")]
    [InlineData("price not above zero", "Mindestens eine Artikelposition besitzt keinen gültigen Verkaufspreis.")]
    [InlineData("amount not above zero", "Der Zahlbetrag muss größer als null sein.")]
    public async Task Refusals_save_nothing(string fault, string message)
    {
        // Every request carries an amount received of 0. The payment method is cash only for the
        // amount case. The other cases expect their own message even with that zero amount and no
        // payment method.
        var request = Request(fault == "amount not above zero" ? PaymentMethod.Cash : null, 0m);
        switch (fault)
        {
            // This and the next two cases build a new request without the field under test. They
            // keep the parts that are still needed.
            case "no department": request = new() { MemberId = _member.Id, Lines = request.Lines }; break;
            case "no member": request = new() { DepartmentId = _departmentId, Lines = request.Lines }; break;
            case "no lines": request = new() { DepartmentId = _departmentId, MemberId = _member.Id }; break;
            case "inactive member": _member.IsActive = false; break;
            // Both a zero and a negative quantity are present, and the message says that all
            // positions are invalid.
            case "no positive quantity": request = new() { DepartmentId = _departmentId, MemberId = _member.Id, Lines = [new(_price.Id, 0), new(_price.Id, -1)] }; break;
            // These cases change the shared member, article or price objects that the store
            // returns.
            case "inactive article": _price.ArticleVariant!.Article!.IsActive = false; break;
            case "article of another department": _price.ArticleVariant!.Article!.DepartmentId = Guid.NewGuid(); break;
            case "price not above zero": _price.GrossPrice = 0m; break;
        }

        var result = await new SaleApplicationService(_store).CreateAsync(request);

        Assert.False(result.Succeeded);
        Assert.Equal(message, result.Error);
        Assert.Empty(_store.Payments);
        // A refusal must save nothing and stage no payment.
        Assert.Equal(0, _store.SaveCount);
    }

    [Fact]
    public async Task Stock_shortage_stops_the_sale_before_anything_is_stored()
    {
        // Records the lines it was asked to check, then throws.
        var inventory = new ShortStock();

        // The shortage arrives as an exception from the inventory service, not as a failed result.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new SaleApplicationService(_store, inventory).CreateAsync(Request(PaymentMethod.Cash)));

        // The inventory check gets the variant id and the total quantity of 2.
        Assert.Equal(new InventorySaleLine(_price.ArticleVariantId, 2), Assert.Single(inventory.CheckedLines!));
        Assert.Empty(_store.Sales);
        // The check runs before anything is staged or saved.
        Assert.Equal(0, _store.SaveCount);
    }

    /// <summary>
    /// Inventory that never has enough stock; only the availability check is called by a sale.
    /// </summary>
    private sealed class ShortStock : IInventoryService
    {
        /// <summary>
        /// Stays null until the sale asks for an availability check.
        /// </summary>
        public IReadOnlyCollection<InventorySaleLine>? CheckedLines { get; private set; }

        public Task EnsureSaleAvailableAsync(Guid departmentId, IReadOnlyCollection<InventorySaleLine> lines, CancellationToken cancellationToken = default)
        {
            CheckedLines = lines;
            throw new InvalidOperationException("Nicht genügend Bestand.");
        }

        /// <summary>
        /// Any call to these members throws, so a sale that used them would fail the test.
        /// </summary>
        public Task<IReadOnlyList<InventoryBalance>> GetBalancesAsync(Guid departmentId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<InventoryJournalLine>> GetJournalAsync(Guid departmentId, Guid? articleVariantId = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task RecordSaleAsync(Guid departmentId, Guid saleId, IReadOnlyCollection<InventorySaleLine> lines, Guid? userId, DateTimeOffset occurredAtUtc, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task RestoreSaleAsync(Guid departmentId, Guid saleId, InventoryTransactionType type, Guid? userId, string description, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task AddManualMovementAsync(Guid departmentId, Guid articleVariantId, InventoryTransactionType type, decimal quantity, string description, string? reference, Guid? userId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<InventoryCountResult> CreateCountAsync(Guid departmentId, DateTimeOffset countedAtUtc, IReadOnlyCollection<InventoryCountInput> lines, string notes, Guid? userId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
