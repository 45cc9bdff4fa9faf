/*
 * Result of a stored inventory count: id, line count, differences.
 */
namespace TelraTor.Handkasse.Application.Inventory;

public sealed record InventoryCountResult(
    Guid InventoryCountId,
    int LineCount,
    int DifferenceCount);
