/*
 * Immutable records carry inventory data: a sold quantity per article variant, a stock balance
 * with its minimum and optional current price, and a journal line with its running balance.
 */
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Application.Inventory;

public sealed record InventorySaleLine(Guid ArticleVariantId, decimal Quantity);

public sealed record InventoryBalance(
    Guid ArticleVariantId,
    string ArticleCode,
    string ArticleName,
    string VariantName,
    decimal Quantity,
    decimal MinimumStock,
    decimal? CurrentPrice)
{
    /// <summary>
    /// The comparison is strict, so a quantity of 5 against a minimum of 5 is not below minimum.
    /// </summary>
    public bool IsBelowMinimum => Quantity < MinimumStock;
}

public sealed record InventoryJournalLine(
    Guid Id,
    DateTimeOffset OccurredAtUtc,
    InventoryTransactionType Type,
    string Article,
    string Variant,
    decimal Quantity,
    decimal RunningBalance,
    string Description,
    string Reference);
