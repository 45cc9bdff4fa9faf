/*
 * Records for a sale refund: the command carries the department, sale, method, reason and user,
 * and the result's nullable CashEntryId may be absent.
 */
using TelraTor.Handkasse.Domain.Enums;

namespace TelraTor.Handkasse.Application.CashManagement;

public sealed record RefundSaleCommand(
    Guid DepartmentId,
    Guid SaleId,
    SaleRefundMethod Method,
    string Reason,
    string UserId);

public sealed record SaleRefundResult(
    Guid RefundId,
    Guid SaleId,
    decimal Amount,
    SaleRefundMethod Method,
    DateTimeOffset RefundedAtUtc,
    Guid? CashEntryId);
