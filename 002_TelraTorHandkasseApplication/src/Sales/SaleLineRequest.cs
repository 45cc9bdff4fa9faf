/*
 * One requested sale line: a price entry and a quantity. Lines with a non-positive quantity are
 * skipped when the sale is created.
 */
namespace TelraTor.Handkasse.Application.Sales;

public sealed record SaleLineRequest(Guid ArticlePriceId, decimal Quantity);
