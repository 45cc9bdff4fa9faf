/*
 * Reasons a stock quantity changes, from initial stock to count differences.
 */
namespace TelraTor.Handkasse.Domain.Enums;

public enum InventoryTransactionType
{
    InitialStock = 0,
    Receipt = 1,
    Sale = 2,
    SaleCancellation = 3,
    Refund = 4,
    Adjustment = 5,
    InventoryDifference = 6
}
