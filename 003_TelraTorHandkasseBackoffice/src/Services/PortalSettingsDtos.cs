/*
 * Maps the portal-wide settings JSON: sender address, test recipient, the three transaction mail
 * templates and the list of placeholders the server allows in them, plus the request and result of
 * a test mail. Nested template objects start as empty instances, so a response that omits a key
 * still leaves a template to bind to instead of null.
 */
using System.Text.Json.Serialization;

namespace TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Backoffice-DTO: globale Portal-Einstellungen (SMTP-Absender, Testempfänger).
/// </summary>
public sealed class PortalSettingsDto
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "TelraTor.Handkasse";

    [JsonPropertyName("email_from")]
    public string? EmailFrom { get; set; }

    [JsonPropertyName("mail_test_recipient")]
    public string? MailTestRecipient { get; set; }

    [JsonPropertyName("transaction_mail")]
    public TransactionMailSettingsDto TransactionMail { get; set; } = new();

    /// <summary>
    /// Starts as an empty list, so a response without this key yields no placeholders rather than
    /// null.
    /// </summary>
    [JsonPropertyName("transaction_mail_placeholders")]
    public List<string> TransactionMailPlaceholders { get; set; } = [];
}

public sealed class TransactionMailSettingsDto
{
    [JsonPropertyName("sale_confirmation")]
    public MailTemplateDto SaleConfirmation { get; set; } = new();

    [JsonPropertyName("payment_confirmation")]
    public MailTemplateDto PaymentConfirmation { get; set; } = new();

    [JsonPropertyName("payment_reminder")]
    public MailTemplateDto PaymentReminder { get; set; } = new();
}

/// <summary>
/// Eine Benachrichtigungsvorlage; Betreff und Text dürfen die gemeldeten Platzhalter enthalten.
/// </summary>
public sealed class MailTemplateDto
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; set; } = string.Empty;
}

/// <summary>Anfrage für <c>POST /settings/mail-test</c>.</summary>
public sealed class MailTestRequest
{
    [JsonPropertyName("recipient")]
    public string Recipient { get; set; } = string.Empty;
}

/// <summary>
/// Same shape as PayPalTestResultDto; Message stays empty when the server sends none.
/// </summary>
public sealed class MailTestResultDto
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}
