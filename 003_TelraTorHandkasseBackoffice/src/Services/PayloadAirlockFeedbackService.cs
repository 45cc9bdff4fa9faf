using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Sends feedback to the configured Web-API as one JSON payload: kind, subject, the description
/// in the field 'purpose' and, when chosen, the technical values. Windows user, computer and
/// machine name are never collected. The payload's UTF-8 size is what the feedback window checks
/// against its limit.
/// </summary>
internal sealed class PayloadAirlockFeedbackService
{
    private static readonly JsonSerializerOptions PayloadOptions = new()
    {
        // Umlauts stay as UTF-8 bytes instead of six-byte escapes, so the size matches the text.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly WebApiConnectionService _connectionService = new();

    public static int GetPayloadSize(FeedbackRequest request) => BuildPayload(request).Length;

    /// <summary>
    /// Values that help to reproduce a problem and name no person or computer.
    /// </summary>
    internal static IReadOnlyList<(string Key, string Label, string Value)> CollectTechnicalValues() =>
    [
        ("app_version", "Backoffice-Version",
            Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.6.22"),
        ("os", "Betriebssystem", RuntimeInformation.OSDescription),
        ("architecture", "Architektur", RuntimeInformation.OSArchitecture.ToString()),
        ("runtime", ".NET-Laufzeit", RuntimeInformation.FrameworkDescription),
        ("culture", "Sprache", CultureInfo.CurrentUICulture.Name),
        ("time_zone", "Zeitzone", TimeZoneInfo.Local.Id)
    ];

    /// <summary>
    /// Never throws for a failed send: every failure comes back as a result with the server's
    /// answer, so the window can show it and let the user retry.
    /// </summary>
    public async Task<FeedbackSendResult> SendAsync(FeedbackRequest request, CancellationToken cancellationToken = default)
    {
        byte[] payload = BuildPayload(request);
        try
        {
            var (messageId, responseText) = await PostAsync(payload, cancellationToken);
            return new FeedbackSendResult(
                true,
                messageId is null
                    ? "Vielen Dank! Ihre Rückmeldung wurde übermittelt."
                    : $"Vielen Dank! Ihre Rückmeldung wurde unter der Nummer {messageId} übermittelt.",
                responseText,
                messageId,
                payload.Length);
        }
        catch (FeedbackSendException exception)
        {
            return new FeedbackSendResult(false, exception.Message, exception.ResponseText, null, payload.Length);
        }
    }

    private static byte[] BuildPayload(FeedbackRequest request)
    {
        var payload = new Dictionary<string, object>
        {
            ["kind"] = request.Kind.ToString(),
            ["subject"] = request.Subject,
            ["purpose"] = request.Description
        };
        if (request.IncludeTechnicalInformation)
        {
            payload["technical"] = CollectTechnicalValues().ToDictionary(value => value.Key, value => value.Value);
        }

        return JsonSerializer.SerializeToUtf8Bytes(payload, PayloadOptions);
    }

    /// <summary>
    /// Posts to the route "feedback" with the address and token that WebApiConnectionService holds.
    /// </summary>
    private async Task<(string? MessageId, string ResponseText)> PostAsync(byte[] payload, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_connectionService.BaseUrl))
        {
            throw new FeedbackSendException("Keine Web-API-Adresse konfiguriert. Bitte zuerst unter Einstellungen die Verbindung einrichten.");
        }

        if (!_connectionService.HasApiToken)
        {
            throw new FeedbackSendException("Im Backoffice ist noch kein API-Token hinterlegt.");
        }

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var request = _connectionService.CreateApiRequest(HttpMethod.Post, "feedback");
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            using var response = await client.SendAsync(request, cancellationToken);
            string responseText = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw new FeedbackSendException(
                    await HandkasseApiClient.ReadErrorAsync(response, cancellationToken),
                    response.StatusCode,
                    responseText: responseText);
            }

            return (ReadMessageId(responseText), responseText);
        }
        catch (Exception exception) when (exception is not FeedbackSendException)
        {
            throw new FeedbackSendException($"Die Web-API ist nicht erreichbar: {exception.Message}", null, exception);
        }
    }

    private static string? ReadMessageId(string responseText)
    {
        try
        {
            using var document = JsonDocument.Parse(responseText);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("message_id", out var id) &&
                   id.ValueKind is JsonValueKind.String or JsonValueKind.Number
                ? id.ToString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
