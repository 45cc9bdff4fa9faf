/*
 * Creates a sale from a request and wraps the outcome in an OperationResult.
 */
using TelraTor.Handkasse.Application.Common;

namespace TelraTor.Handkasse.Application.Sales;

public interface ISaleApplicationService
{
    Task<OperationResult<CreateSaleResult>> CreateAsync(CreateSaleRequest request, CancellationToken cancellationToken = default);
}
