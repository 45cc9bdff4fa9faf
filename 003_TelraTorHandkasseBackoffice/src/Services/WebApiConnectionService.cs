/*
 * Holds the Web-API connection settings and checks them. The constructor reads
 * webapi-connection.json from the local application data folder. Each setter changes a field and
 * writes the whole file again, and CreateApiRequest builds routed requests from the stored
 * address, token and acting user. CheckAsync walks from a health.php call to one authorized call
 * and turns each failure into a message instead of an exception.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Keeps the Web-API address, the API token and the acting user in webapi-connection.json beside
/// the deployment wizard's settings. The token is written only in protected form for the Windows
/// user.
/// </summary>
public sealed class WebApiConnectionService : IWebApiConnectionService
{
    private readonly string _settingsPath;
    /// <summary>
    /// In-memory copies of the stored values; Load fills them once, and Save writes all three
    /// together, so every save rewrites the whole file.
    /// </summary>
    private string _baseUrl = string.Empty;
    private string _apiToken = string.Empty;
    private long? _actingUserId;

    public WebApiConnectionService()
    {
        // A fixed folder under the local application data of the current Windows user.
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelraTor.Handkasse");

        _settingsPath = Path.Combine(folder, "webapi-connection.json");
        // Load runs in the constructor, so each new instance rereads the file as it is at that
        // moment.
        Load();
    }

    public string BaseUrl => _baseUrl;

    /// <summary>
    /// A token made only of spaces counts as missing.
    /// </summary>
    public bool HasApiToken => !string.IsNullOrWhiteSpace(_apiToken);

    public string GetApiToken() => _apiToken;

    public long? ActingUserId => _actingUserId;

    public void SaveSettings(string baseUrl, string apiToken)
    {
        // Trailing slashes are dropped so that appending "/health.php" or "/api/index.php" gives a
        // single slash; an address ending in "/app/ " becomes ".../app".
        _baseUrl = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        // A null token becomes empty and is then saved as no token at all.
        _apiToken = (apiToken ?? string.Empty).Trim();
        Save();
    }

    public void SaveActingUser(long? userId)
    {
        _actingUserId = userId;
        Save();
    }

    /// <summary>
    /// The setup link has the form "{public address}/setup/?token=…". Its public address becomes
    /// the API address; the setup token is not an API token, so the stored token stays.
    /// </summary>
    public void SaveFromSetupUrl(string setupUrl)
    {
        // A link that is not an absolute URI throws here, before any field changes.
        var uri = new Uri(setupUrl.Trim(), UriKind.Absolute);
        // Query and fragment are not part of AbsolutePath, so the setup token drops out here; e.g.
        // "/kasse/setup/" becomes "/kasse/setup" and then "/kasse".
        string path = uri.AbsolutePath.TrimEnd('/');
        if (path.EndsWith("/setup", StringComparison.OrdinalIgnoreCase))
        {
            path = path[..^"/setup".Length];
        }

        // GetLeftPart(Authority) gives scheme, host and any non-default port; the stored token and
        // acting user are saved unchanged.
        _baseUrl = uri.GetLeftPart(UriPartial.Authority) + path;
        Save();
    }

    /// <summary>
    /// Asks health.php for version, setup state and schema, then makes one authorized API call.
    /// The checks run in the order reachable, set up, version, schema, token; the first that fails
    /// gives the message, and a network failure never throws.
    /// </summary>
    public async Task<WebApiHealthResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        string baseUrl = BaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return new WebApiHealthResult { Message = "Keine Web-API-Adresse konfiguriert." };
        }

        // A single client with a 15-second timeout serves both the health call and the authorized
        // call.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        WebApiHealthResult result;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/health.php");
            // Caches are bypassed so the check sees the server's current state.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var response = await client.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return new WebApiHealthResult
                {
                    Message = $"Web-API nicht erreichbar: {baseUrl}/health.php antwortet mit HTTP {(int)response.StatusCode} ({response.ReasonPhrase})."
                };
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var health = document.RootElement;
            // A JSON value that is not an object takes the same path as unreadable JSON.
            if (health.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException();
            }

            // IsInitialized is true only for a literal JSON true; a missing value, the string
            // "true" or 1 all count as not set up.
            result = new WebApiHealthResult
            {
                IsReachable = true,
                IsInitialized = health.TryGetProperty("initialized", out var initialized) &&
                                initialized.ValueKind == JsonValueKind.True,
                Version = ReadString(health, "version"),
                Provider = ReadString(health, "provider"),
                SchemaVersion = ReadInt(health, "schema_version"),
                RequiredSchemaVersion = ReadInt(health, "required_schema_version")
            };
        }
        catch (JsonException)
        {
            return new WebApiHealthResult
            {
                Message = $"Web-API nicht erreichbar: {baseUrl}/health.php liefert keine TelraTor.Handkasse-Statusantwort."
            };
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Timeouts and network errors are reported as unreachable; when the caller's token is
            // cancelled, the filter fails and the exception propagates.
            return new WebApiHealthResult { Message = $"Web-API nicht erreichbar: {exception.Message}" };
        }

        // From here each failed check returns the result with only Message set, so IsAuthorized
        // stays false.
        if (!result.IsInitialized)
        {
            return result with
            {
                Message = "Die Webanwendung ist erreichbar, aber noch nicht eingerichtet. Bitte das Web-Setup abschließen."
            };
        }

        // A version that cannot be parsed is treated like one that is too old.
        if (!HandkasseApiClient.TryParseApiVersion(result.Version, out var serverVersion) ||
            serverVersion.CompareTo(HandkasseApiClient.MinimumApiVersion) < 0)
        {
            return result with
            {
                Message = $"Die Web-API-Version {result.Version ?? "unbekannt"} ist zu alt. Benötigt wird mindestens {HandkasseApiClient.MinimumApiVersion}."
            };
        }

        // A lifted comparison is false when either value is null, so 3 < 4 gives the update
        // message, while null < 4 lets the check pass.
        if (result.SchemaVersion < result.RequiredSchemaVersion)
        {
            return result with
            {
                Message = $"Die Datenbank benötigt ein Schema-Update (Schema {result.SchemaVersion}, erwartet {result.RequiredSchemaVersion})."
            };
        }

        // The token is checked only after all server-side checks have passed.
        if (!HasApiToken)
        {
            return result with { Message = "Im Backoffice ist noch kein API-Token hinterlegt." };
        }

        try
        {
            // The dashboard route serves as a probe; any success status means the token and
            // acting-user headers were accepted.
            using var request = CreateApiRequest(HttpMethod.Get, "dashboard");
            using var response = await client.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return result with { IsAuthorized = true, Message = $"Web-API {result.Version} verbunden." };
            }

            string error = await HandkasseApiClient.ReadErrorAsync(response, cancellationToken);
            return result with
            {
                Message = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? $"Das API-Token wurde abgelehnt: {error}"
                    : error
            };
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return result with { Message = $"Die Web-API-Anfrage ist fehlgeschlagen: {exception.Message}" };
        }
    }

    /// <summary>
    /// A request to a route of api/index.php with the token and acting user, as HandkasseApiClient
    /// sends them.
    /// </summary>
    internal HttpRequestMessage CreateApiRequest(HttpMethod method, string route)
    {
        // The route is escaped into the query parameter r, so a slash in a route is sent as %2F.
        var request = new HttpRequestMessage(
            method,
            BaseUrl + "/api/index.php?r=" + Uri.EscapeDataString(route));
        HandkasseApiClient.AddApiHeaders(request, _apiToken, _actingUserId);
        return request;
    }

    /// <summary>
    /// An empty or whitespace string reads as null, the same as a missing property.
    /// </summary>
    private static string? ReadString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;

    /// <summary>
    /// Accepts numbers and numeric strings, as the API client does.
    /// </summary>
    private static int? ReadInt(JsonElement element, string name)
    {
        // There is no object check here; CheckAsync calls this only after confirming that the root
        // is an object.
        if (!element.TryGetProperty(name, out var value))
        {
            return null;
        }

        // A fractional number or one outside int range fails TryGetInt32 and, not being a string,
        // gives null; the string "7" gives 7.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number))
        {
            return number;
        }

        return value.ValueKind == JsonValueKind.String &&
               int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
            ? number
            : null;
    }

    private void Load()
    {
        try
        {
            // A missing file leaves all values at their empty defaults.
            if (!File.Exists(_settingsPath))
            {
                return;
            }

            var settings = JsonSerializer.Deserialize<WebApiConnectionSettings>(File.ReadAllText(_settingsPath));
            if (settings is null)
            {
                return;
            }

            _baseUrl = settings.BaseUrl ?? string.Empty;
            _actingUserId = settings.ActingUserId;
            // A token protected for another Windows user cannot be read and counts as missing.
            _apiToken = string.IsNullOrWhiteSpace(settings.ProtectedApiToken)
                ? string.Empty
                : WindowsDataProtector.Unprotect(settings.ProtectedApiToken);
        }
        catch
        {
            // Any read, parse or unprotect failure clears only the token; fields already set
            // before the failure keep their values.
            _apiToken = string.Empty;
        }
    }

    private void Save()
    {
        // The token is protected anew on every save; an empty token is written as null, which Load
        // treats as missing.
        var settings = new WebApiConnectionSettings
        {
            BaseUrl = _baseUrl,
            ProtectedApiToken = string.IsNullOrEmpty(_apiToken)
                ? null
                : WindowsDataProtector.Protect(_apiToken, "TelraTor.Handkasse API Token"),
            ActingUserId = _actingUserId
        };

        // The folder is created on the first save; Save has no catch, so a write failure reaches
        // the caller of SaveSettings, SaveActingUser or SaveFromSetupUrl.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        File.WriteAllText(
            _settingsPath,
            JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Shape of the JSON file; with no naming options set, properties are written under these exact
    /// names.
    /// </summary>
    private sealed class WebApiConnectionSettings
    {
        public string? BaseUrl { get; set; }

        public string? ProtectedApiToken { get; set; }

        public long? ActingUserId { get; set; }
    }
}

/// <summary>
/// Outcome of a connection check. Message always says why a flag is false; MainWindowViewModel
/// matches its "zu alt" and "Schema-Update" wordings.
/// </summary>
public sealed record WebApiHealthResult
{
    /// <summary>
    /// True once health.php answered with a JSON object, even when later checks fail.
    /// </summary>
    public bool IsReachable { get; init; }

    public bool IsInitialized { get; init; }

    /// <summary>
    /// Set only when the dashboard call returned a success status.
    /// </summary>
    public bool IsAuthorized { get; init; }

    public string? Version { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? Provider { get; init; }

    /// <summary>
    /// Null when health.php omits the value or sends one that is not an integer.
    /// </summary>
    public int? SchemaVersion { get; init; }

    public int? RequiredSchemaVersion { get; init; }
}
