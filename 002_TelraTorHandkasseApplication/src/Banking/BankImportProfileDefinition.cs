/*
 * Describes how to read a delimited bank export: the delimiter, the encoding name and the column
 * that holds each field. Optional columns are nullable.
 */
namespace TelraTor.Handkasse.Application.Banking;

public sealed record BankImportProfileDefinition(
    Guid? Id,
    string Name,
    string Delimiter,
    string EncodingName,
    string DateColumn,
    string? ValueDateColumn,
    string AmountColumn,
    string? CurrencyColumn,
    string? CounterpartyColumn,
    string? IbanColumn,
    string? ReferenceColumn,
    string? TransactionIdColumn,
    bool IsSystem = false);
