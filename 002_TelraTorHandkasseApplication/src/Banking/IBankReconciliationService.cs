/*
 * Contract for importing bank statement files through saved column profiles and then reconciling
 * the imported transactions. Every method is scoped by a department id. Profiles are listed and
 * saved, and a stream is imported. Batches are read back as reviews, and each transaction is
 * either posted from its suggestion or ignored.
 */
namespace TelraTor.Handkasse.Application.Banking;

public interface IBankReconciliationService
{
    Task<IReadOnlyList<BankImportProfileDefinition>> GetProfilesAsync(Guid departmentId, CancellationToken cancellationToken = default);
    Task<Guid> SaveProfileAsync(Guid departmentId, BankImportProfileDefinition profile, Guid? userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// profileId is nullable, so an import can run without naming a profile.
    /// </summary>
    Task<BankImportResult> ImportAsync(Guid departmentId, Stream stream, string fileName, Guid? profileId, Guid? userId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BankTransactionReview>> GetBatchAsync(Guid departmentId, Guid batchId, CancellationToken cancellationToken = default);
    Task<BankPostingResult> PostSuggestionAsync(Guid departmentId, Guid bankTransactionId, Guid? userId, bool rememberIban, CancellationToken cancellationToken = default);
    Task IgnoreAsync(Guid departmentId, Guid bankTransactionId, Guid? userId, CancellationToken cancellationToken = default);
}
