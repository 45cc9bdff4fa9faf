/*
 * Models a member's sale and keeps its money state consistent. Total, paid amount and status have
 * private setters, so only the methods below change them. AddItem recalculates the total, and
 * ApplyPayment and RemovePayment keep the paid amount between zero and the total. After each
 * change the status is recomputed, except that a cancelled or refunded sale keeps its status.
 */
using TelraTor.Handkasse.Domain.Common;
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Domain.Entities;

public sealed class Sale : AuditableEntity
{
    public Guid DepartmentId { get; set; }

    public Department? Department { get; set; }

    public Guid MemberId { get; set; }

    public Member? Member { get; set; }

    public string SaleNumber { get; set; } = string.Empty;

    public DateTimeOffset SoldAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public decimal TotalAmount { get; private set; }

    public decimal PaidAmount { get; private set; }

    /// <summary>
    /// Clamped at zero; for example, a total of 10 with 4 paid gives 6.
    /// </summary>
    public decimal OpenAmount => Math.Max(0, TotalAmount - PaidAmount);

    public SaleStatus Status { get; private set; } = SaleStatus.Open;

    public string? Notes { get; set; }

    public Guid? RecordedByUserId { get; set; }

    public ICollection<SaleItem> Items { get; set; } = [];

    public ICollection<PaymentAllocation> PaymentAllocations { get; set; } = [];

    public void AddItem(ArticleVariant variant, decimal quantity, decimal unitPrice)
    {
        ArgumentNullException.ThrowIfNull(variant);

        if (quantity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(quantity), "Die Menge muss größer als null sein.");
        }

        if (unitPrice <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(unitPrice), "Der Einzelpreis muss größer als null sein.");
        }

        // Falls back to a generic label when the article navigation is not loaded.
        var articleName = variant.Article?.Name ?? "Artikel";
        // Leaves out the default variant name so that the line reads as the article name alone.
        // Any other variant name is appended after a dash.
        var variantName = string.Equals(variant.Name, "Standard", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : $" – {variant.Name}";

        // The line total rounds the unrounded product to cents. For example, 3 × 1.335 gives 4.01,
        // while the stored unit price is 1.34, so quantity times stored price (4.02) can differ
        // from the line total.
        Items.Add(new SaleItem
        {
            SaleId = Id,
            ArticleVariantId = variant.Id,
            DescriptionSnapshot = $"{articleName}{variantName}",
            Quantity = quantity,
            UnitPrice = Math.Round(unitPrice, 2, MidpointRounding.AwayFromZero),
            LineTotal = Math.Round(quantity * unitPrice, 2, MidpointRounding.AwayFromZero)
        });

        RecalculateTotal();
    }

    public void ApplyPayment(decimal amount)
    {
        if (Status is SaleStatus.Cancelled or SaleStatus.Refunded)
        {
            throw new InvalidOperationException("Auf einen stornierten oder erstatteten Verkauf kann keine Zahlung gebucht werden.");
        }

        if (amount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), "Der zugeordnete Betrag muss größer als null sein.");
        }

        // Caps the paid amount at the total, so any overpayment is dropped: a total of 10 with 8
        // paid, plus a payment of 5, gives 10, not 13.
        PaidAmount = Math.Round(Math.Min(TotalAmount, PaidAmount + amount), 2, MidpointRounding.AwayFromZero);
        RefreshStatus();
    }

    public void RemovePayment(decimal amount)
    {
        if (amount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount));
        }

        // Floors at zero, so removing more than was paid leaves 0.
        PaidAmount = Math.Round(Math.Max(0, PaidAmount - amount), 2, MidpointRounding.AwayFromZero);
        RefreshStatus();
    }

    public void Cancel()
    {
        // Payments must first be taken back with RemovePayment so that the paid amount drops to
        // zero.
        if (PaidAmount > 0)
        {
            throw new InvalidOperationException("Ein bereits bezahlter Verkauf muss vor dem Storno ausgeglichen werden.");
        }

        Status = SaleStatus.Cancelled;
    }

    private void RecalculateTotal()
    {
        TotalAmount = Math.Round(Items.Sum(item => item.LineTotal), 2, MidpointRounding.AwayFromZero);
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        // Cancelled and refunded are terminal here, and payment changes never move a sale out of
        // them.
        if (Status is SaleStatus.Cancelled or SaleStatus.Refunded)
        {
            return;
        }

        // With nothing paid the sale is open, with less than the total it is partially paid, and
        // otherwise it is paid. A payment on an empty sale is capped at 0, so that sale stays
        // open.
        Status = PaidAmount <= 0
            ? SaleStatus.Open
            : PaidAmount < TotalAmount
                ? SaleStatus.PartiallyPaid
                : SaleStatus.Paid;
    }
}
