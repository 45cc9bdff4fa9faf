/*
 * Flat row shapes for CSV output: sale lines, payments and import report entries. Values arrive
 * already reduced to strings or decimals, so times such as SoldAt and PaidAt must be formatted
 * before a row is filled.
 */
namespace TelraTor.Handkasse.Application.Csv;

/// <summary>
/// Each row pairs one item's quantity, unit price and line total with the totals, paid and open
/// amounts of its sale, so a sale with several items repeats those sale values.
/// </summary>
public sealed class SaleCsvRow
{
    public string SaleNumber { get; set; } = string.Empty;
    public string SoldAt { get; set; } = string.Empty;
    public string? MemberNumber { get; set; }
    public string MemberName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Item { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public decimal SaleTotal { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal OpenAmount { get; set; }
}

/// <summary>
/// Payer name, e-mail and member fields are nullable, so a row can stand without a linked member;
/// IsImported flags payments marked as imported.
/// </summary>
public sealed class PaymentCsvRow
{
    public string PaidAt { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Method { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? MemberNumber { get; set; }
    public string? MemberName { get; set; }
    public string? PayerName { get; set; }
    public string? PayerEmail { get; set; }
    public string? Reference { get; set; }
    public string? ExternalTransactionId { get; set; }
    public string? ExternalTransactionType { get; set; }
    public bool IsImported { get; set; }
    public decimal SaleAllocationAmount { get; set; }
    public decimal DonationAmount { get; set; }
}

/// <summary>
/// One import issue as a report line, with severity held as text rather than the enum.
/// </summary>
public sealed class ImportReportCsvRow
{
    public int RowNumber { get; set; }
    public string Severity { get; set; } = string.Empty;
    public string Column { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
