namespace TelraTor.Handkasse.Application.Banking;

/// <summary>Outcome of one bank import run.</summary>
public sealed record BankImportResult(Guid BatchId, int RowCount, int NewCount, int DuplicateCount, int SuggestedCount, int ReviewCount);
