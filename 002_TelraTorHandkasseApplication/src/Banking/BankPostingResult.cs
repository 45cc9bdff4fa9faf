namespace TelraTor.Handkasse.Application.Banking;

/// <summary>Result of posting a bank transaction as a payment.</summary>
public sealed record BankPostingResult(
    Guid TransactionId,
    Guid PaymentId,
    decimal SaleAllocationAmount,
    decimal DonationAmount,
    int SaleCount);
