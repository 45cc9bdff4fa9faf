/*
 * Maps the portal's PayPal endpoints to snake_case JSON classes: settings read and saved, the
 * connection test result, a date-range filter, each fetched transaction and the request that
 * imports one as a payment. PayPalTransactionDto carries the server's matching (member, suggested
 * sale, import state) and adds read-only display texts derived from those fields, so list views
 * need no formatting of their own. A PayPalImportRequest repeats the transaction's identity and
 * amount and adds the chosen sale or member, both optional.
 */
using System.Text.Json.Serialization;

namespace TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Backoffice-DTO: PayPal-Einstellungen des Portals (ohne Client-Secret im Klartext).
/// </summary>
public sealed class PayPalSettingsDto
{
    [JsonPropertyName("configured")]
    public bool Configured { get; set; }

    [JsonPropertyName("environment")]
    public string Environment { get; set; } = "live";

    [JsonPropertyName("client_id")]
    public string? ClientId { get; set; }

    [JsonPropertyName("secret_saved")]
    public bool SecretSaved { get; set; }

    [JsonPropertyName("last_sync_utc")]
    public string? LastSyncUtc { get; set; }

    /// <summary>
    /// Only a case-insensitive "sandbox" shows as Sandbox, so "SANDBOX" gives Sandbox, while
    /// "live", an empty string or any unknown value falls back to Live.
    /// </summary>
    public string EnvironmentDisplay =>
        string.Equals(Environment, "sandbox", StringComparison.OrdinalIgnoreCase)
            ? "Sandbox"
            : "Live";
}

/// <summary>
/// Ein leeres ClientSecret (null) behält das auf dem Server gespeicherte Secret.
/// </summary>
public sealed class PayPalSettingsRequest
{
    [JsonPropertyName("client_id")]
    public string ClientId { get; set; } = string.Empty;

    [JsonPropertyName("client_secret")]
    public string? ClientSecret { get; set; }

    /// <summary>
    /// Defaults to live, the same value EnvironmentDisplay falls back to.
    /// </summary>
    [JsonPropertyName("environment")]
    public string Environment { get; set; } = "live";
}

public sealed class PayPalTestResultDto
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

/// <summary>Filter für PayPal-Transaktionen.</summary>
public sealed class PayPalTransactionQuery
{
    /// <summary>
    /// Both bounds are sent as plain strings and stay empty unless set.
    /// </summary>
    [JsonPropertyName("from_date")]
    public string FromDate { get; set; } = string.Empty;

    [JsonPropertyName("to_date")]
    public string ToDate { get; set; } = string.Empty;
}

/// <summary>Backoffice-DTO: abgerufene PayPal-Zahlung samt Zuordnung.</summary>
public sealed class PayPalTransactionDto
{
    [JsonPropertyName("transaction_id")]
    public string TransactionId { get; set; } = string.Empty;

    [JsonPropertyName("occurred_at")]
    public string OccurredAt { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("event_code")]
    public string? EventCode { get; set; }

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("fee_amount")]
    public decimal FeeAmount { get; set; }

    [JsonPropertyName("currency")]
    public string Currency { get; set; } = string.Empty;

    [JsonPropertyName("payer_name")]
    public string? PayerName { get; set; }

    [JsonPropertyName("payer_email")]
    public string? PayerEmail { get; set; }

    [JsonPropertyName("reference")]
    public string? Reference { get; set; }

    [JsonPropertyName("member_id")]
    public long? MemberId { get; set; }

    [JsonPropertyName("member_name")]
    public string? MemberName { get; set; }

    [JsonPropertyName("suggested_sale_id")]
    public long? SuggestedSaleId { get; set; }

    [JsonPropertyName("suggested_sale_number")]
    public string? SuggestedSaleNumber { get; set; }

    [JsonPropertyName("is_imported")]
    public bool IsImported { get; set; }

    [JsonPropertyName("can_import")]
    public bool CanImport { get; set; }

    [JsonPropertyName("import_hint")]
    public string? ImportHint { get; set; }

    /// <summary>
    /// Parses OccurredAt with the current culture and converts it to local time before showing only
    /// the day; text that does not parse is shown unchanged.
    /// </summary>
    public string DateText =>
        DateTime.TryParse(OccurredAt, out var value)
            ? value.ToLocalTime().ToString("dd.MM.yyyy")
            : OccurredAt;

    /// <summary>
    /// Formats with the current culture and two decimals, e.g. Amount 1234.5 with Currency EUR
    /// gives "1.234,50 EUR" under a German culture.
    /// </summary>
    public string AmountText => $"{Amount:N2} {Currency}";

    /// <summary>
    /// A blank name falls through to the email; only a null email gives the dash, so an empty email
    /// string shows as empty text.
    /// </summary>
    public string PayerDisplay =>
        !string.IsNullOrWhiteSpace(PayerName) ? PayerName! : PayerEmail ?? "–";

    /// <summary>
    /// A suggested sale outranks the member; only null is tested, so an empty SuggestedSaleNumber
    /// still yields "Vorschlag: " with nothing after it, and "Keine Zuordnung" appears only when
    /// both values are null.
    /// </summary>
    public string AssignmentText =>
        SuggestedSaleNumber is not null
            ? $"Vorschlag: {SuggestedSaleNumber}"
            : MemberName is not null
                ? $"Mitglied: {MemberName}"
                : "Keine Zuordnung";

    /// <summary>
    /// Checked in order: already imported, importable, a non-blank server hint, and finally the raw
    /// Status, so IsImported wins even when CanImport is also true.
    /// </summary>
    public string ImportStatusText =>
        IsImported ? "Bereits übernommen" :
        CanImport ? "Bereit" :
        !string.IsNullOrWhiteSpace(ImportHint) ? ImportHint! :
        Status;
}

/// <summary>Übernahme einer PayPal-Transaktion als Zahlung, optional einem Verkauf zugeordnet.</summary>
public sealed class PayPalImportRequest
{
    [JsonPropertyName("transaction_id")]
    public string TransactionId { get; set; } = string.Empty;

    [JsonPropertyName("payment_date")]
    public string PaymentDate { get; set; } = string.Empty;

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("currency")]
    public string Currency { get; set; } = string.Empty;

    [JsonPropertyName("payer_name")]
    public string? PayerName { get; set; }

    [JsonPropertyName("payer_email")]
    public string? PayerEmail { get; set; }

    [JsonPropertyName("reference_text")]
    public string? ReferenceText { get; set; }

    /// <summary>
    /// Either link may stay null to import the payment without that assignment.
    /// </summary>
    [JsonPropertyName("sale_id")]
    public long? SaleId { get; set; }

    [JsonPropertyName("member_id")]
    public long? MemberId { get; set; }
}
