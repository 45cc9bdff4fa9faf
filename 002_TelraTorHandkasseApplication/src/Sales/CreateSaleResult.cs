/*
 * Reports the stored sale's identity, totals and status, plus any overpayment booked as a
 * donation.
 */
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Application.Sales;

public sealed record CreateSaleResult(
    Guid SaleId,
    string SaleNumber,
    decimal TotalAmount,
    decimal PaidAmount,
    decimal DonationAmount,
    SaleStatus Status);
