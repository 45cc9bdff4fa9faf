/*
 * Pairs an article variant id with its counted quantity.
 */
namespace TelraTor.Handkasse.Application.Inventory;

public sealed record InventoryCountInput(Guid ArticleVariantId, decimal CountedQuantity);
