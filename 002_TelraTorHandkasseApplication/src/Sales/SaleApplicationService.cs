/*
 * Records a sale from a request in one pass. It first checks the department, member and lines, and
 * returns a failure message if a check fails. It then prices each line as of the sale time and
 * adds the items to a new sale. Next it checks and books stock, if an inventory service is
 * present. When a payment method is given, it creates the payment. The part of the amount that
 * covers the sale is allocated to the sale, and any surplus becomes a donation. Cash payments also
 * get cash-book entries. Everything is added to the store and saved with a single SaveChangesAsync
 * call.
 */
using TelraTor.Handkasse.Application.Abstractions;
using TelraTor.Handkasse.Application.Common;
using TelraTor.Handkasse.Application.Inventory;
using TelraTor.Handkasse.Domain.Entities;
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Application.Sales;

/// <summary>
/// The inventory service is optional: when it is null, the stock availability check and the stock
/// booking are both skipped.
/// </summary>
public sealed class SaleApplicationService(IHandkasseStore store, IInventoryService? inventoryService = null) : ISaleApplicationService
{
    public async Task<OperationResult<CreateSaleResult>> CreateAsync(
        CreateSaleRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request.DepartmentId == Guid.Empty)
            return OperationResult<CreateSaleResult>.Failure("Es wurde keine Abteilung ausgewählt.");

        if (request.MemberId == Guid.Empty)
            return OperationResult<CreateSaleResult>.Failure("Es wurde kein Mitglied ausgewählt.");

        if (request.Lines.Count == 0)
            return OperationResult<CreateSaleResult>.Failure("Der Verkauf enthält keine Position.");

        var member = await store.GetMemberAsync(request.MemberId, cancellationToken);
        // The member must exist, be active and belong to the requested department; any mismatch
        // gives the same generic message.
        if (member is null || !member.IsActive || member.DepartmentId != request.DepartmentId)
            return OperationResult<CreateSaleResult>.Failure("Das ausgewählte Mitglied ist nicht verfügbar.");

        var sale = new Sale
        {
            DepartmentId = request.DepartmentId,
            MemberId = request.MemberId,
            SaleNumber = CreateSaleNumber(request.SoldAtUtc),
            SoldAtUtc = request.SoldAtUtc,
            Notes = Normalize(request.Notes),
            RecordedByUserId = request.RecordedByUserId,
            CreatedByUserId = request.RecordedByUserId,
            UpdatedByUserId = request.RecordedByUserId
        };

        // Lines with zero or negative quantity are dropped without an error, so a request with
        // some valid lines still succeeds.
        foreach (var line in request.Lines.Where(line => line.Quantity > 0))
        {
            // The price is resolved as of SoldAtUtc, so a backdated sale uses the price that was
            // valid at that time.
            var price = await store.GetArticlePriceAsync(line.ArticlePriceId, request.SoldAtUtc, cancellationToken);
            // One unusable line fails the whole request, and this happens before anything is added
            // to the store.
            if (price?.ArticleVariant?.Article is null || !price.ArticleVariant.IsActive || !price.ArticleVariant.Article.IsActive)
                return OperationResult<CreateSaleResult>.Failure("Mindestens eine Artikelposition ist nicht mehr verfügbar.");

            if (price.ArticleVariant.Article.DepartmentId != request.DepartmentId)
                return OperationResult<CreateSaleResult>.Failure("Mindestens ein Artikel gehört nicht zur ausgewählten Abteilung.");

            if (price.GrossPrice <= 0)
                return OperationResult<CreateSaleResult>.Failure("Mindestens eine Artikelposition besitzt keinen gültigen Verkaufspreis.");

            sale.AddItem(price.ArticleVariant, line.Quantity, price.GrossPrice);
        }

        // This is reached only when every line was dropped by the quantity filter.
        if (sale.Items.Count == 0)
            return OperationResult<CreateSaleResult>.Failure("Alle Positionen haben eine ungültige Menge.");

        // The stock lines are built from the accepted sale items, so skipped request lines never
        // reach the inventory.
        var inventoryLines = sale.Items
            .Select(item => new InventorySaleLine(item.ArticleVariantId, item.Quantity))
            .ToArray();

        if (inventoryService is not null)
            await inventoryService.EnsureSaleAvailableAsync(request.DepartmentId, inventoryLines, cancellationToken);

        // The sale is added before RecordSaleAsync, which receives sale.Id.
        store.AddSale(sale);

        if (inventoryService is not null)
            await inventoryService.RecordSaleAsync(
                request.DepartmentId,
                sale.Id,
                inventoryLines,
                request.RecordedByUserId,
                request.SoldAtUtc,
                cancellationToken);

        decimal donationAmount = 0m;

        if (request.PaidBy.HasValue)
        {
            // Without an explicit amount, the sale total is assumed to have been paid exactly.
            var amountReceived = request.AmountReceived ?? sale.TotalAmount;
            if (amountReceived <= 0)
                return OperationResult<CreateSaleResult>.Failure("Der Zahlbetrag muss größer als null sein.");

            // Rounds to cents, with halves going away from zero: 12.345 becomes 12.35.
            amountReceived = decimal.Round(amountReceived, 2, MidpointRounding.AwayFromZero);
            // Example: OpenAmount 15.00 and 20.00 received gives 15.00 for the sale and a 5.00
            // donation. If 10.00 is received, 10.00 goes to the sale and the donation is 0.
            var paidForSale = Math.Min(amountReceived, sale.OpenAmount);
            donationAmount = Math.Max(0m, amountReceived - paidForSale);

            // The payment holds the full amount received, including any donation. Blank payer
            // fields fall back to the member's name and email, and a blank reference falls back to
            // the sale number.
            var payment = new Payment
            {
                DepartmentId = request.DepartmentId,
                MemberId = request.MemberId,
                Method = request.PaidBy.Value,
                Status = PaymentStatus.Completed,
                Amount = amountReceived,
                PaidAtUtc = request.SoldAtUtc,
                PayerName = Normalize(request.PayerName) ?? member.DisplayName,
                PayerEmail = Normalize(request.PayerEmail) ?? member.Email,
                Reference = Normalize(request.PaymentReference) ?? sale.SaleNumber,
                ExternalTransactionId = Normalize(request.ExternalTransactionId),
                IsImported = false,
                RecordedByUserId = request.RecordedByUserId,
                CreatedByUserId = request.RecordedByUserId,
                UpdatedByUserId = request.RecordedByUserId
            };

            // The payment is split by allocations: one for the sale part and one for the donation
            // part, each added only when positive. In the 20.00 example these are 15.00 and 5.00.
            if (paidForSale > 0)
            {
                // Called before the result is built, so the returned PaidAmount and Status reflect
                // this payment.
                sale.ApplyPayment(paidForSale);
                payment.Allocations.Add(new PaymentAllocation
                {
                    PaymentId = payment.Id,
                    SaleId = sale.Id,
                    Type = PaymentAllocationType.Sale,
                    Amount = paidForSale,
                    CreatedByUserId = request.RecordedByUserId,
                    UpdatedByUserId = request.RecordedByUserId
                });
            }

            if (donationAmount > 0)
            {
                // The donation is linked to the payment by PaymentId and described as an
                // overpayment of this sale.
                var donation = new Donation
                {
                    DepartmentId = request.DepartmentId,
                    MemberId = request.MemberId,
                    PaymentId = payment.Id,
                    Amount = donationAmount,
                    DonatedAtUtc = request.SoldAtUtc,
                    Purpose = "Überzahlung aus Artikelverkauf",
                    Notes = "Überzahlung zu " + sale.SaleNumber,
                    CreatedByUserId = request.RecordedByUserId,
                    UpdatedByUserId = request.RecordedByUserId
                };

                payment.Allocations.Add(new PaymentAllocation
                {
                    PaymentId = payment.Id,
                    DonationId = donation.Id,
                    Type = PaymentAllocationType.Donation,
                    Amount = donationAmount,
                    CreatedByUserId = request.RecordedByUserId,
                    UpdatedByUserId = request.RecordedByUserId
                });

                store.AddDonation(donation);
            }

            // Only cash payments write cash-book entries. Sale income and donation income are
            // booked as separate transactions, both referencing the sale number.
            if (request.PaidBy.Value == PaymentMethod.Cash)
            {
                if (paidForSale > 0)
                {
                    store.AddCashTransaction(new CashTransaction
                    {
                        DepartmentId = request.DepartmentId,
                        PaymentId = payment.Id,
                        Type = CashTransactionType.SaleIncome,
                        Amount = paidForSale,
                        BookedAtUtc = request.SoldAtUtc,
                        Description = "Barverkauf " + sale.SaleNumber,
                        Reference = sale.SaleNumber,
                        RecordedByUserId = request.RecordedByUserId,
                        CreatedByUserId = request.RecordedByUserId,
                        UpdatedByUserId = request.RecordedByUserId
                    });
                }

                if (donationAmount > 0)
                {
                    store.AddCashTransaction(new CashTransaction
                    {
                        DepartmentId = request.DepartmentId,
                        PaymentId = payment.Id,
                        Type = CashTransactionType.DonationIncome,
                        Amount = donationAmount,
                        BookedAtUtc = request.SoldAtUtc,
                        Description = "Spende aus Überzahlung zu " + sale.SaleNumber,
                        Reference = sale.SaleNumber,
                        RecordedByUserId = request.RecordedByUserId,
                        CreatedByUserId = request.RecordedByUserId,
                        UpdatedByUserId = request.RecordedByUserId
                    });
                }
            }

            // The payment is added after its allocations are filled in.
            store.AddPayment(payment);
        }

        // Reached with or without a payment; a single save persists the sale, donation, cash
        // entries and payment together.
        await store.SaveChangesAsync(cancellationToken);

        return OperationResult<CreateSaleResult>.Success(new CreateSaleResult(
            sale.Id,
            sale.SaleNumber,
            sale.TotalAmount,
            sale.PaidAmount,
            donationAmount,
            sale.Status));
    }

    /// <summary>
    /// The result looks like HK- followed by the eight-digit date in the timestamp's own offset, a
    /// dash, and eight uppercase hex digits from a new GUID. Uniqueness is not checked here.
    /// </summary>
    private static string CreateSaleNumber(DateTimeOffset timestamp)
    {
        var suffix = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        return $"HK-{timestamp:yyyyMMdd}-{suffix}";
    }

    /// <summary>
    /// Blank or whitespace input becomes null so the ?? fallbacks apply; other input is trimmed, so
    /// "  x " becomes "x".
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
