/*
 * Asynchronous client contract for the WebAPI, covering members, articles with variants and
 * prices, users, sales, payments, cash book entries, reports, CSV transfer, portal and PayPal
 * settings, and backups. Every method takes an optional CancellationToken, and records are
 * addressed by long ids. Save and update calls take request objects and, where they return
 * anything, hand back a resulting DTO rather than the request. Nested records need their parent's
 * id first: a variant is saved under an article id, and a price is added or updated under a
 * variant id.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace TelraTor.Handkasse.Backoffice.Services;

public interface IHandkasseApiClient
{
    /// <summary>
    /// search defaults to null, so callers may omit it; the members come back as a read-only list.
    /// </summary>
    Task<IReadOnlyList<MemberDto>> GetMembersAsync(string? search = null, CancellationToken cancellationToken = default);

    Task<MemberDto> SaveMemberAsync(MemberEditRequest request, CancellationToken cancellationToken = default);

    Task DeleteMemberAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a local file path rather than file contents, so reading the file is left to the
    /// implementation; the outcome comes back as an import result DTO.
    /// </summary>
    Task<MemberImportResultDto> ImportMembersCsvAsync(string filePath, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MemberDuplicateGroupDto>> GetMemberDuplicateGroupsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a single keepId plus a read-only list of duplicate ids, and reports the outcome in a
    /// merge result DTO.
    /// </summary>
    Task<MemberMergeResultDto> MergeMemberDuplicatesAsync(long keepId, IReadOnlyList<long> duplicateIds, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ArticleSummaryDto>> GetArticlesAsync(CancellationToken cancellationToken = default);

    Task<ArticleDetailDto> GetArticleAsync(long id, CancellationToken cancellationToken = default);

    Task<ArticleDetailDto> SaveArticleAsync(ArticleEditRequest request, CancellationToken cancellationToken = default);

    Task DeleteArticleAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// A variant is saved under its article's id, while DeleteVariantAsync needs only the variant
    /// id.
    /// </summary>
    Task<ArticleVariantDto> SaveVariantAsync(long articleId, VariantEditRequest request, CancellationToken cancellationToken = default);

    Task DeleteVariantAsync(long variantId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both price calls return the whole variant DTO rather than the price alone; updating also
    /// needs the price id within that variant.
    /// </summary>
    Task<ArticleVariantDto> AddPriceAsync(long variantId, PriceEditRequest request, CancellationToken cancellationToken = default);

    Task<ArticleVariantDto> UpdatePriceAsync(long variantId, long priceId, PriceEditRequest request, CancellationToken cancellationToken = default);

    Task<InventoryCountResultDto> RecordInventoryCountAsync(long variantId, InventoryCountRequest request, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<UserDto>> GetUsersAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<UserDto>> GetActingUsersAsync(CancellationToken cancellationToken = default);

    Task<UserDto> SaveUserAsync(UserEditRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike every other delete here, deleting a user returns a result DTO instead of a bare Task.
    /// </summary>
    Task<UserDeleteResultDto> DeleteUserAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SaleDto>> GetSalesAsync(CancellationToken cancellationToken = default);

    Task<SaleDto> CreateSaleAsync(SaleCreateRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updating reuses SaleCreateRequest, as UpdatePaymentAsync does with PaymentCreateRequest, so
    /// one request shape serves both creating and changing a record.
    /// </summary>
    Task<SaleDto> UpdateSaleAsync(long id, SaleCreateRequest request, CancellationToken cancellationToken = default);

    Task DeleteSaleAsync(long id, CancellationToken cancellationToken = default);

    Task<MailDeliveryDto> SendPaymentReminderAsync(long saleId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PaymentDto>> GetPaymentsAsync(CancellationToken cancellationToken = default);

    Task<PaymentDto> CreatePaymentAsync(PaymentCreateRequest request, CancellationToken cancellationToken = default);

    Task<PaymentDto> UpdatePaymentAsync(long id, PaymentCreateRequest request, CancellationToken cancellationToken = default);

    Task DeletePaymentAsync(long id, CancellationToken cancellationToken = default);

    Task<DashboardDto> GetDashboardAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// year and quarter are plain ints; the interface itself sets no range for them.
    /// </summary>
    Task<CashBookReportDto> GetCashBookReportAsync(int year, int quarter, CancellationToken cancellationToken = default);

    Task<StatisticsDto> GetStatisticsAsync(int year, CancellationToken cancellationToken = default);

    Task<CashOverviewDto> GetCashOverviewAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Cash entry and opening balance writes return no data, so updated figures have to be fetched
    /// again, for example through GetCashOverviewAsync.
    /// </summary>
    Task CreateCashEntryAsync(CashEntryRequest request, CancellationToken cancellationToken = default);

    Task UpdateCashEntryAsync(long id, CashEntryRequest request, CancellationToken cancellationToken = default);

    Task DeleteCashEntryAsync(long id, CancellationToken cancellationToken = default);

    Task CreateOpeningBalanceAsync(OpeningBalanceRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no id, unlike UpdateCashEntryAsync, so the request alone has to identify the opening
    /// balance.
    /// </summary>
    Task UpdateOpeningBalanceAsync(OpeningBalanceRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// target is a free string; the CSV comes back as raw bytes for the caller to store.
    /// ImportCsvAsync takes the same kind of target string together with a local file path.
    /// </summary>
    Task<byte[]> ExportCsvAsync(string target, CancellationToken cancellationToken = default);

    Task<CsvImportResultDto> ImportCsvAsync(string target, string filePath, CancellationToken cancellationToken = default);

    Task<PortalSettingsDto> GetPortalSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Portal settings are saved with the same DTO they are read as, whereas PayPal settings use a
    /// separate request type.
    /// </summary>
    Task<PortalSettingsDto> SavePortalSettingsAsync(PortalSettingsDto request, CancellationToken cancellationToken = default);

    Task<MailTestResultDto> TestPortalMailAsync(MailTestRequest request, CancellationToken cancellationToken = default);

    Task<PayPalSettingsDto> GetPayPalSettingsAsync(CancellationToken cancellationToken = default);

    Task<PayPalSettingsDto> SavePayPalSettingsAsync(PayPalSettingsRequest request, CancellationToken cancellationToken = default);

    Task<PayPalTestResultDto> TestPayPalAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Transactions are listed through a query object, and one is then imported with a separate
    /// request that returns a PaymentDto.
    /// </summary>
    Task<IReadOnlyList<PayPalTransactionDto>> GetPayPalTransactionsAsync(PayPalTransactionQuery request, CancellationToken cancellationToken = default);

    Task<PaymentDto> ImportPayPalTransactionAsync(PayPalImportRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// The whole backup is returned as one in-memory byte array, while RestoreBackupAsync takes a
    /// local file path instead.
    /// </summary>
    Task<byte[]> DownloadBackupAsync(CancellationToken cancellationToken = default);

    Task<BackupRestoreResponseDto> RestoreBackupAsync(string filePath, CancellationToken cancellationToken = default);
}
