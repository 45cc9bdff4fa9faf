/*
 * Wraps the web API for the backoffice. Every public method first runs EnsureCompatibleApiAsync,
 * which checks that the configured server is reachable, set up, new enough and accepts the token.
 * The method then builds the route URL with CreateUrl, sends it through SendAsync or
 * SendJsonAsync, and either reads the JSON answer into a DTO with DeserializeAsync or returns the
 * raw bytes. The result of the compatibility check is cached per base URL in _validatedBaseUrl and
 * _validatedServerVersion, so repeated calls to the same server skip the health request, and the
 * feature gates read the stored version string. Each request uses its own HttpClient with a
 * 30-second default timeout and carries the token and the optional acting user id from the
 * connection service. Any non-success status becomes a HandkasseApiException holding the server's
 * message.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TelraTor.Handkasse.Backoffice.Services;

public sealed class HandkasseApiClient : IHandkasseApiClient
{
    /// <summary>
    /// Lowest server version accepted by EnsureCompatibleApiAsync. Versions are compared with
    /// Version.CompareTo, so a server reporting "0.6" has an undefined build number (-1), ranks
    /// below 0.6.0 and is rejected.
    /// </summary>
    internal static readonly Version MinimumApiVersion = new(0, 6, 0);
    /// <summary>
    /// Version gate checked in DeleteUserAsync before the DELETE request is sent; older servers are
    /// refused on the client side with a message naming both versions.
    /// </summary>
    private static readonly Version VerifiedUserDeletionApiVersion = new(0, 6, 6);
    /// <summary>
    /// Version gate read by EnsureTransactionMailApi, which runs before a payment reminder is sent
    /// and before portal settings are saved.
    /// </summary>
    private static readonly Version TransactionMailApiVersion = new(0, 6, 9);

    /// <summary>
    /// Supplies the base URL, API token, acting user id and health check. URL and token are read
    /// again on every call, so changed connection settings apply without creating a new client.
    /// </summary>
    private IWebApiConnectionService _connectionService;
    /// <summary>
    /// Base URL, with trailing slashes removed, of the last server that passed every compatibility
    /// check. It is written together with _validatedServerVersion and only after all checks
    /// succeed, so a failed check leaves the previous cache untouched and the next call checks
    /// again.
    /// </summary>
    private string? _validatedBaseUrl;
    /// <summary>
    /// Raw version string the validated server reported, hyphen suffix included. The user-deletion
    /// and mail gates parse it again on each use; while it is null they always throw.
    /// </summary>
    private string? _validatedServerVersion;
    /// <summary>
    /// Shared by request bodies and responses, so both directions use the same property naming and
    /// number rules.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    public HandkasseApiClient(IWebApiConnectionService connectionService)
    {
        _connectionService = connectionService;
        // The web defaults write camelCase property names. AllowReadingFromString also binds
        // numbers the server sends as strings: a JSON value "12.50" in quotes is read into a
        // numeric property as 12.50.
        _jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
        };
    }

    public async Task<IReadOnlyList<MemberDto>> GetMembersAsync(
        string? search = null,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // CreateUrl already ends with the ?r= parameter, so the search term is appended as a
        // second parameter after &.
        var url = CreateUrl("members");
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is trimmed and escaped, so " ab c" adds "&q=ab%20c". A null or
            // whitespace-only search adds nothing and lists all members the endpoint returns.
            url += "&q=" + Uri.EscapeDataString(search.Trim());
        }

        using var response = await SendAsync(HttpMethod.Get, url, null, cancellationToken);
        // List endpoints wrap their rows in a ListResponse, and only its Items are handed back to
        // the caller.
        var result = await DeserializeAsync<ListResponse<MemberDto>>(response, cancellationToken);
        return result.Items;
    }

    public async Task<MemberDto> SaveMemberAsync(
        MemberEditRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // An Id above zero updates with PUT to members/{Id}. An Id of zero or below creates a
        // member with POST to the collection route. Either way the member is returned as the
        // server sends it back.
        var method = request.Id > 0 ? HttpMethod.Put : HttpMethod.Post;
        var route = request.Id > 0 ? $"members/{request.Id}" : "members";
        using var response = await SendJsonAsync(method, CreateUrl(route), request, cancellationToken);
        return await DeserializeAsync<MemberDto>(response, cancellationToken);
    }

    public async Task DeleteMemberAsync(
        long id,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // No body is read here. SendAsync has already thrown for any non-success status, and the
        // using disposes the response at once.
        using var response = await SendAsync(
            HttpMethod.Delete,
            CreateUrl($"members/{id}"),
            null,
            cancellationToken);
    }

    public async Task<MemberImportResultDto> ImportMembersCsvAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // The file is streamed instead of loaded into memory. A missing file throws here, before
        // the upload request exists. The using declarations dispose in reverse order: response,
        // file part, multipart body, and last the file stream.
        await using var stream = File.OpenRead(filePath);
        using var multipart = new MultipartFormDataContent();
        using var content = new StreamContent(stream);
        content.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
        // The form field is named file and carries only the file name, so a path such as
        // C:\data\m.csv is sent as m.csv.
        multipart.Add(content, "file", Path.GetFileName(filePath));
        // This upload keeps the 30-second default timeout of SendAsync, whereas ImportCsvAsync
        // allows two minutes.
        using var response = await SendAsync(
            HttpMethod.Post,
            CreateUrl("members/import-csv"),
            multipart,
            cancellationToken);
        return await DeserializeAsync<MemberImportResultDto>(response, cancellationToken);
    }

    public async Task<IReadOnlyList<MemberDuplicateGroupDto>> GetMemberDuplicateGroupsAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(
            HttpMethod.Get,
            CreateUrl("members/duplicates"),
            null,
            cancellationToken);
        var result = await DeserializeAsync<ListResponse<MemberDuplicateGroupDto>>(
            response,
            cancellationToken);
        return result.Items;
    }

    public async Task<MemberMergeResultDto> MergeMemberDuplicatesAsync(
        long keepId,
        IReadOnlyList<long> duplicateIds,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // ToList copies the caller's ids into the request object, and the ids are sent together
        // with keepId in a single POST body.
        var request = new MemberMergeRequest
        {
            KeepId = keepId,
            DuplicateIds = duplicateIds.ToList()
        };
        using var response = await SendJsonAsync(
            HttpMethod.Post,
            CreateUrl("members/merge-duplicates"),
            request,
            cancellationToken);
        return await DeserializeAsync<MemberMergeResultDto>(response, cancellationToken);
    }

    public async Task<IReadOnlyList<ArticleSummaryDto>> GetArticlesAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(HttpMethod.Get, CreateUrl("articles"), null, cancellationToken);
        var result = await DeserializeAsync<ListResponse<ArticleSummaryDto>>(response, cancellationToken);
        return result.Items;
    }

    public async Task<ArticleDetailDto> GetArticleAsync(
        long id,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(
            HttpMethod.Get,
            CreateUrl($"articles/{id}"),
            null,
            cancellationToken);
        return await DeserializeAsync<ArticleDetailDto>(response, cancellationToken);
    }

    public async Task<ArticleDetailDto> SaveArticleAsync(
        ArticleEditRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // Same create-or-update rule as for members: a positive Id sends PUT to articles/{Id},
        // otherwise POST to articles.
        var method = request.Id > 0 ? HttpMethod.Put : HttpMethod.Post;
        var route = request.Id > 0 ? $"articles/{request.Id}" : "articles";
        using var response = await SendJsonAsync(method, CreateUrl(route), request, cancellationToken);
        return await DeserializeAsync<ArticleDetailDto>(response, cancellationToken);
    }

    public async Task DeleteArticleAsync(
        long id,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(
            HttpMethod.Delete,
            CreateUrl($"articles/{id}"),
            null,
            cancellationToken);
    }

    public async Task<ArticleVariantDto> SaveVariantAsync(
        long articleId,
        VariantEditRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        var method = request.Id > 0 ? HttpMethod.Put : HttpMethod.Post;
        // An existing variant is addressed only by its own id under variants/{Id}, and articleId
        // is ignored. A new variant (Id zero or below) is posted under
        // articles/{articleId}/variants.
        var route = request.Id > 0
            ? $"variants/{request.Id}"
            : $"articles/{articleId}/variants";
        using var response = await SendJsonAsync(method, CreateUrl(route), request, cancellationToken);
        return await DeserializeAsync<ArticleVariantDto>(response, cancellationToken);
    }

    public async Task DeleteVariantAsync(
        long variantId,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(
            HttpMethod.Delete,
            CreateUrl($"variants/{variantId}"),
            null,
            cancellationToken);
    }

    public async Task<ArticleVariantDto> AddPriceAsync(
        long variantId,
        PriceEditRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // Adding a price returns the whole ArticleVariantDto rather than a single price, the same
        // type UpdatePriceAsync returns.
        using var response = await SendJsonAsync(
            HttpMethod.Post,
            CreateUrl($"variants/{variantId}/prices"),
            request,
            cancellationToken);
        return await DeserializeAsync<ArticleVariantDto>(response, cancellationToken);
    }

    public async Task<ArticleVariantDto> UpdatePriceAsync(
        long variantId,
        long priceId,
        PriceEditRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendJsonAsync(
            HttpMethod.Put,
            CreateUrl($"variants/{variantId}/prices/{priceId}"),
            request,
            cancellationToken);
        return await DeserializeAsync<ArticleVariantDto>(response, cancellationToken);
    }

    public async Task<InventoryCountResultDto> RecordInventoryCountAsync(
        long variantId,
        InventoryCountRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // The count is posted to the variant's stock-count route, and the answer is read as an
        // InventoryCountResultDto.
        using var response = await SendJsonAsync(
            HttpMethod.Post,
            CreateUrl($"variants/{variantId}/stock-count"),
            request,
            cancellationToken);
        return await DeserializeAsync<InventoryCountResultDto>(response, cancellationToken);
    }

    public async Task<IReadOnlyList<UserDto>> GetUsersAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(HttpMethod.Get, CreateUrl("users"), null, cancellationToken);
        var result = await DeserializeAsync<ListResponse<UserDto>>(response, cancellationToken);
        return result.Items;
    }

    public async Task<IReadOnlyList<UserDto>> GetActingUsersAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(
            HttpMethod.Get,
            CreateUrl("acting-users"),
            null,
            cancellationToken);
        var result = await DeserializeAsync<ListResponse<UserDto>>(response, cancellationToken);
        return result.Items;
    }

    public async Task<UserDto> SaveUserAsync(
        UserEditRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        var method = request.Id > 0 ? HttpMethod.Put : HttpMethod.Post;
        // Same Id rule as the other save methods: a positive Id updates users/{Id}, otherwise a
        // user is created under users.
        var route = request.Id > 0 ? $"users/{request.Id}" : "users";
        using var response = await SendJsonAsync(method, CreateUrl(route), request, cancellationToken);
        return await DeserializeAsync<UserDto>(response, cancellationToken);
    }

    public async Task<UserDeleteResultDto> DeleteUserAsync(
        long id,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // EnsureCompatibleApiAsync has just stored the server version, so this compares the cached
        // string. A missing or unparsable version fails the gate just like an older one: a server
        // at 0.6.5 throws here, while 0.6.6 and later proceed to the DELETE.
        if (!TryParseApiVersion(_validatedServerVersion, out var serverVersion) ||
            serverVersion.CompareTo(VerifiedUserDeletionApiVersion) < 0)
        {
            throw new HandkasseApiException(
                $"Die verifizierte Benutzerlöschung benötigt Web-API {VerifiedUserDeletionApiVersion} oder neuer; auf dem Server wurde {_validatedServerVersion ?? "eine unbekannte Version"} gefunden. Bitte zuerst den vollständigen Web-Ordner aktualisieren.");
        }

        using var response = await SendAsync(
            HttpMethod.Delete,
            CreateUrl($"users/{id}"),
            null,
            cancellationToken);
        return await DeserializeAsync<UserDeleteResultDto>(response, cancellationToken);
    }

    public async Task<IReadOnlyList<SaleDto>> GetSalesAsync(CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(HttpMethod.Get, CreateUrl("sales"), null, cancellationToken);
        var result = await DeserializeAsync<ListResponse<SaleDto>>(response, cancellationToken);
        return result.Items;
    }

    public async Task<SaleDto> CreateSaleAsync(SaleCreateRequest request, CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // Create and update share SaleCreateRequest. For an update the id appears only in the
        // route sales/{id}.
        using var response = await SendJsonAsync(HttpMethod.Post, CreateUrl("sales"), request, cancellationToken);
        return await DeserializeAsync<SaleDto>(response, cancellationToken);
    }

    public async Task<SaleDto> UpdateSaleAsync(
        long id,
        SaleCreateRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendJsonAsync(
            HttpMethod.Put,
            CreateUrl($"sales/{id}"),
            request,
            cancellationToken);
        return await DeserializeAsync<SaleDto>(response, cancellationToken);
    }

    public async Task DeleteSaleAsync(long id, CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(HttpMethod.Delete, CreateUrl($"sales/{id}"), null, cancellationToken);
    }

    public async Task<MailDeliveryDto> SendPaymentReminderAsync(
        long saleId,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // Must run after EnsureCompatibleApiAsync, which sets the cached version this gate reads.
        // On a new client without a stored version it would always throw.
        EnsureTransactionMailApi();
        // The POST body is an empty JSON object {}, so the sale id in the route is the only input
        // the server receives.
        using var response = await SendJsonAsync(
            HttpMethod.Post,
            CreateUrl($"sales/{saleId}/payment-reminder"),
            new
            {
            },
            cancellationToken);
        return await DeserializeAsync<MailDeliveryDto>(response, cancellationToken);
    }

    public async Task<IReadOnlyList<PaymentDto>> GetPaymentsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(HttpMethod.Get, CreateUrl("payments"), null, cancellationToken);
        var result = await DeserializeAsync<ListResponse<PaymentDto>>(response, cancellationToken);
        return result.Items;
    }

    public async Task<PaymentDto> CreatePaymentAsync(
        PaymentCreateRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // Payments follow the same pattern as sales: POST to payments creates, and PUT to
        // payments/{id} replaces with the same request type.
        using var response = await SendJsonAsync(HttpMethod.Post, CreateUrl("payments"), request, cancellationToken);
        return await DeserializeAsync<PaymentDto>(response, cancellationToken);
    }

    public async Task<PaymentDto> UpdatePaymentAsync(
        long id,
        PaymentCreateRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendJsonAsync(
            HttpMethod.Put,
            CreateUrl($"payments/{id}"),
            request,
            cancellationToken);
        return await DeserializeAsync<PaymentDto>(response, cancellationToken);
    }

    public async Task DeletePaymentAsync(long id, CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(
            HttpMethod.Delete,
            CreateUrl($"payments/{id}"),
            null,
            cancellationToken);
    }

    public async Task<DashboardDto> GetDashboardAsync(CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(HttpMethod.Get, CreateUrl("dashboard"), null, cancellationToken);
        return await DeserializeAsync<DashboardDto>(response, cancellationToken);
    }

    public async Task<CashBookReportDto> GetCashBookReportAsync(
        int year,
        int quarter,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // Year and quarter are appended after ?r=cash-report as separate query parameters, so
        // quarter 3 adds &quarter=3 after the year.
        var url = CreateUrl("cash-report") + $"&year={year}&quarter={quarter}";
        using var response = await SendAsync(HttpMethod.Get, url, null, cancellationToken);
        return await DeserializeAsync<CashBookReportDto>(response, cancellationToken);
    }

    public async Task<StatisticsDto> GetStatisticsAsync(
        int year,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // Only the year is passed, as an extra query parameter after the escaped route.
        using var response = await SendAsync(
            HttpMethod.Get,
            CreateUrl("statistics") + $"&year={year}",
            null,
            cancellationToken);
        return await DeserializeAsync<StatisticsDto>(response, cancellationToken);
    }

    public async Task<CashOverviewDto> GetCashOverviewAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(HttpMethod.Get, CreateUrl("cash"), null, cancellationToken);
        return await DeserializeAsync<CashOverviewDto>(response, cancellationToken);
    }

    public async Task CreateCashEntryAsync(
        CashEntryRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // The response body is not read; success is signalled only by SendAsync not throwing.
        using var response = await SendJsonAsync(
            HttpMethod.Post,
            CreateUrl("cash/entries"),
            request,
            cancellationToken);
    }

    public async Task UpdateCashEntryAsync(
        long id,
        CashEntryRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendJsonAsync(
            HttpMethod.Put,
            CreateUrl($"cash/entries/{id}"),
            request,
            cancellationToken);
    }

    public async Task DeleteCashEntryAsync(
        long id,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(
            HttpMethod.Delete,
            CreateUrl($"cash/entries/{id}"),
            null,
            cancellationToken);
    }

    public async Task CreateOpeningBalanceAsync(
        OpeningBalanceRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // The opening balance has no id. Creating and updating hit the same route and differ only
        // in POST versus PUT, which the caller picks by choosing the method.
        using var response = await SendJsonAsync(
            HttpMethod.Post,
            CreateUrl("cash/opening-balance"),
            request,
            cancellationToken);
    }

    public async Task UpdateOpeningBalanceAsync(
        OpeningBalanceRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendJsonAsync(
            HttpMethod.Put,
            CreateUrl("cash/opening-balance"),
            request,
            cancellationToken);
    }

    public async Task<byte[]> ExportCsvAsync(
        string target,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // The target is joined to csv/ before CreateUrl escapes the whole route, so characters
        // such as & or = in target stay inside the r parameter instead of starting new ones.
        using var response = await SendAsync(
            HttpMethod.Get,
            CreateUrl("csv/" + target),
            null,
            cancellationToken);
        // The export is returned as raw bytes without any JSON parsing, fully buffered by
        // SendAsync.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public async Task<CsvImportResultDto> ImportCsvAsync(
        string target,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        await using var stream = File.OpenRead(filePath);
        using var multipart = new MultipartFormDataContent();
        using var content = new StreamContent(stream);
        content.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
        multipart.Add(content, "file", Path.GetFileName(filePath));
        // Same multipart layout as the member import, but with a two-minute timeout passed to
        // SendAsync in place of the 30-second default.
        using var response = await SendAsync(
            HttpMethod.Post,
            CreateUrl("csv/" + target),
            multipart,
            cancellationToken,
            timeout: TimeSpan.FromMinutes(2));
        return await DeserializeAsync<CsvImportResultDto>(response, cancellationToken);
    }

    public async Task<PortalSettingsDto> GetPortalSettingsAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(
            HttpMethod.Get,
            CreateUrl("portal/settings"),
            null,
            cancellationToken);
        return await DeserializeAsync<PortalSettingsDto>(response, cancellationToken);
    }

    public async Task<PortalSettingsDto> SavePortalSettingsAsync(
        PortalSettingsDto request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // The mail version gate runs before the PUT, so an older server throws here and the
        // settings are not sent.
        EnsureTransactionMailApi();
        using var response = await SendJsonAsync(
            HttpMethod.Put,
            CreateUrl("portal/settings"),
            request,
            cancellationToken);
        return await DeserializeAsync<PortalSettingsDto>(response, cancellationToken);
    }

    /// <summary>
    /// Sends no request itself. It throws when the cached server version is missing, unparsable or
    /// below TransactionMailApiVersion, so it relies on a preceding EnsureCompatibleApiAsync to
    /// fill _validatedServerVersion.
    /// </summary>
    private void EnsureTransactionMailApi()
    {
        if (!TryParseApiVersion(_validatedServerVersion, out var serverVersion) ||
            serverVersion.CompareTo(TransactionMailApiVersion) < 0)
        {
            throw new HandkasseApiException(
                $"Die E-Mail-Benachrichtigungen benötigen Web-API {TransactionMailApiVersion} oder neuer; auf dem Server wurde {_validatedServerVersion ?? "eine unbekannte Version"} gefunden. Bitte zuerst den vollständigen Web-Ordner aktualisieren.");
        }
    }

    public async Task<MailTestResultDto> TestPortalMailAsync(
        MailTestRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendJsonAsync(
            HttpMethod.Post,
            CreateUrl("portal/mail-test"),
            request,
            cancellationToken);
        return await DeserializeAsync<MailTestResultDto>(response, cancellationToken);
    }

    public async Task<PayPalSettingsDto> GetPayPalSettingsAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        using var response = await SendAsync(
            HttpMethod.Get,
            CreateUrl("paypal/settings"),
            null,
            cancellationToken);
        return await DeserializeAsync<PayPalSettingsDto>(response, cancellationToken);
    }

    public async Task<PayPalSettingsDto> SavePayPalSettingsAsync(
        PayPalSettingsRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // The request type differs from the returned PayPalSettingsDto; the returned settings are
        // whatever the server reports after saving.
        using var response = await SendJsonAsync(
            HttpMethod.Put,
            CreateUrl("paypal/settings"),
            request,
            cancellationToken);
        return await DeserializeAsync<PayPalSettingsDto>(response, cancellationToken);
    }

    public async Task<PayPalTestResultDto> TestPayPalAsync(CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // As with the payment reminder, an empty JSON object {} is posted because the test takes
        // no parameters.
        using var response = await SendJsonAsync(
            HttpMethod.Post,
            CreateUrl("paypal/test"),
            new
            {
            },
            cancellationToken);
        return await DeserializeAsync<PayPalTestResultDto>(response, cancellationToken);
    }

    public async Task<IReadOnlyList<PayPalTransactionDto>> GetPayPalTransactionsAsync(
        PayPalTransactionQuery request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // The query object travels as a JSON body with POST, and the result comes back in the same
        // ListResponse wrapper that the GET list calls use.
        using var response = await SendJsonAsync(
            HttpMethod.Post,
            CreateUrl("paypal/transactions"),
            request,
            cancellationToken);
        var result = await DeserializeAsync<ListResponse<PayPalTransactionDto>>(
            response,
            cancellationToken);
        return result.Items;
    }

    public async Task<PaymentDto> ImportPayPalTransactionAsync(
        PayPalImportRequest request,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // The response is read as a PaymentDto, the same type the payments endpoints return.
        using var response = await SendJsonAsync(
            HttpMethod.Post,
            CreateUrl("paypal/import"),
            request,
            cancellationToken);
        return await DeserializeAsync<PaymentDto>(response, cancellationToken);
    }

    public async Task<byte[]> DownloadBackupAsync(CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // The backup download allows two minutes, and the whole file is buffered in memory as a
        // byte array.
        using var response = await SendAsync(
            HttpMethod.Get,
            CreateUrl("backup"),
            null,
            cancellationToken,
            TimeSpan.FromMinutes(2));
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public async Task<BackupRestoreResponseDto> RestoreBackupAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        await EnsureCompatibleApiAsync(cancellationToken);
        // The whole backup file is read into memory and sent unchanged, with a dedicated media
        // type in place of application/json. Restoring gets the longest timeout, five minutes.
        var content = await File.ReadAllBytesAsync(filePath, cancellationToken);
        using var restoreContent = new ByteArrayContent(content);
        restoreContent.Headers.ContentType = new MediaTypeHeaderValue(
            "application/vnd.telrator.handkasse-backup+json");
        using var response = await SendAsync(
            HttpMethod.Post,
            CreateUrl("backup/restore"),
            restoreContent,
            cancellationToken,
            TimeSpan.FromMinutes(5));
        return await DeserializeAsync<BackupRestoreResponseDto>(response, cancellationToken);
    }

    /// <summary>
    /// Runs a health check at most once per normalized base URL. Its checks run in a fixed order:
    /// configured URL, reachable, initialized, minimum version, authorized. Because of this order
    /// an outdated server is reported before a rejected token.
    /// </summary>
    private async Task EnsureCompatibleApiAsync(CancellationToken cancellationToken)
    {
        var baseUrl = _connectionService.BaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new HandkasseApiException("Keine Web-API-Adresse konfiguriert.");
        }

        // Trailing slashes are trimmed and the comparison ignores case, so a base URL with or
        // without a final slash, or differing only in letter case, reuses the earlier check.
        var normalizedBaseUrl = baseUrl.TrimEnd('/');
        if (string.Equals(_validatedBaseUrl, normalizedBaseUrl, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(_validatedServerVersion))
        {
            return;
        }

        // Only reached on a cache miss, for example on the first call or after the base URL
        // changed; this is the one extra request the check costs.
        var health = await _connectionService.CheckAsync(cancellationToken);
        if (!health.IsReachable)
        {
            throw new HandkasseApiException(health.Message);
        }

        if (!health.IsInitialized)
        {
            throw new HandkasseApiException(
                "Die TelraTor.Handkasse-Webanwendung ist noch nicht eingerichtet.");
        }

        // The hyphen suffix is dropped before comparing, so "0.6.3-dev" passes as 0.6.3, while
        // "0.5.9", an empty value or text that is not a version throws.
        if (!TryParseApiVersion(health.Version, out var serverVersion) ||
            serverVersion.CompareTo(MinimumApiVersion) < 0)
        {
            throw new HandkasseApiException(
                $"Die Webanwendung ist nicht aktuell. Das Backoffice 0.6.22 benötigt Web-API {MinimumApiVersion} oder neuer; auf dem Server wurde {health.Version ?? "eine unbekannte Version"} gefunden. Bitte die Web-API auf mindestens TelraTor.Handkasse Web {MinimumApiVersion} aktualisieren.");
        }

        if (!health.IsAuthorized)
        {
            throw new HandkasseApiException(health.Message);
        }

        // Cached only after all checks passed, so later calls to this URL return early at the
        // comparison above.
        _validatedBaseUrl = normalizedBaseUrl;
        _validatedServerVersion = health.Version;
    }

    /// <summary>
    /// Drops everything after the first hyphen and trims spaces, so " 0.6.9-rc1" yields 0.6.9.
    /// Version.TryParse needs two to four dot-separated numbers, so "7" or "v0.6" fail. On failure
    /// the method returns false and version is 0.0.
    /// </summary>
    internal static bool TryParseApiVersion(string? value, out Version version)
    {
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var baseVersion = value.Split('-', 2, StringSplitOptions.TrimEntries)[0];
        if (!Version.TryParse(baseVersion, out var parsedVersion) || parsedVersion is null)
        {
            return false;
        }

        version = parsedVersion;
        return true;
    }

    private string CreateUrl(string route)
    {
        var baseUrl = _connectionService.BaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new HandkasseApiException("Keine Web-API-Adresse konfiguriert.");
        }

        // The route travels as the r parameter of api/index.php and is escaped as a whole, so
        // members/5 becomes ?r=members%2F5. Callers add further parameters with &.
        return baseUrl.TrimEnd('/') + "/api/index.php?r=" + Uri.EscapeDataString(route);
    }

    private Task<HttpResponseMessage> SendJsonAsync(
        HttpMethod method,
        string url,
        object body,
        CancellationToken cancellationToken)
    {
        // With no media type given, JsonContent uses application/json with UTF-8. The content is
        // handed to SendAsync, and the request disposes it there.
        var content = JsonContent.Create(body, mediaType: null, options: _jsonOptions);
        return SendAsync(method, url, content, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string url,
        HttpContent? content,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null)
    {
        // The token is read on each send, so a token entered after construction is used at once.
        var token = _connectionService.GetApiToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            // No request will own the content on this path, so it is disposed here. Disposing
            // content that a caller also disposes through using is harmless.
            content?.Dispose();
            throw new HandkasseApiException("Im Backoffice ist noch kein API-Token hinterlegt.");
        }

        // A fresh client per call lets each request carry its own timeout: 30 seconds unless the
        // caller passes a longer one.
        using var client = new HttpClient
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(30)
        };
        using var request = new HttpRequestMessage(method, url)
        {
            Content = content
        };
        AddApiHeaders(request, token, _connectionService.ActingUserId);

        // ResponseContentRead buffers the whole body before returning, so the response stays
        // readable after the client and request are disposed at the end of this method.
        var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseContentRead,
            cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            // On success the caller owns the response and disposes it through its own using.
            return response;
        }

        // The status code is captured before the response is disposed, and the exception carries
        // it together with the message read from the body.
        var statusCode = response.StatusCode;
        var error = await ReadErrorAsync(response, cancellationToken);
        response.Dispose();
        throw new HandkasseApiException(error, statusCode);
    }

    /// <summary>
    /// The headers of every API request; WebApiConnectionService sends its requests with them too.
    /// </summary>
    internal static void AddApiHeaders(HttpRequestMessage request, string token, long? actingUser)
    {
        // The same token goes into a standard Bearer Authorization header and into X-API-Token.
        // TryAddWithoutValidation adds the custom headers exactly as given.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.TryAddWithoutValidation("X-API-Token", token);
        // The acting user id is sent only when set, formatted with the invariant culture so it is
        // plain digits such as 42.
        if (actingUser is { } actingUserId)
        {
            request.Headers.TryAddWithoutValidation(
                "X-Acting-User-Id",
                actingUserId.ToString(CultureInfo.InvariantCulture));
        }

        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    private async Task<T> DeserializeAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // A body holding the JSON literal null deserializes to null and is turned into a
        // HandkasseApiException. An empty or malformed body instead makes JsonSerializer throw a
        // JsonException.
        return await JsonSerializer.DeserializeAsync<T>(stream, _jsonOptions, cancellationToken)
            ?? throw new HandkasseApiException("Die Web-API hat eine leere oder ungültige Antwort geliefert.");
    }

    internal static async Task<string> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // Prefers a string "message" property, then a string "error" property. For example, a 403
        // with {"error":"denied"} yields "denied".
        try
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            // A body that is not JSON, such as an HTML error page, or a root that is not an
            // object, such as an array, throws here or in TryGetProperty, and the catch absorbs
            // it.
            using var document = JsonDocument.Parse(content);
            if (document.RootElement.TryGetProperty("message", out var message) &&
                message.ValueKind == JsonValueKind.String)
            {
                return message.GetString() ?? $"HTTP {(int)response.StatusCode}";
            }

            if (document.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.String)
            {
                return error.GetString() ?? $"HTTP {(int)response.StatusCode}";
            }
        }
        catch
        {
            // Unterscheidet sich die Antwort vom erwarteten JSON, wird die HTTP-Statusmeldung verwendet.
        }

        // Fallback when the body is unreadable or has neither string property. A 500 with an HTML
        // page gives "Web-API-Fehler: HTTP 500 (...)" with the server's reason phrase, which may
        // be empty.
        return $"Web-API-Fehler: HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).";
    }
}
