namespace TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Eingegebenes Feedback aus dem Backoffice.
/// </summary>
internal sealed record FeedbackRequest(
    FeedbackKind Kind,
    string Subject,
    string Description,
    bool IncludeTechnicalInformation)
{
    /// <summary>
    /// The technical values as "Name: Wert" lines, exactly those that are sent; empty unless the
    /// user chose to include them.
    /// </summary>
    public IReadOnlyList<string> PreviewLines => IncludeTechnicalInformation
        ? PayloadAirlockFeedbackService.CollectTechnicalValues()
            .Select(value => $"{value.Label}: {value.Value}")
            .ToArray()
        : [];

    /// <summary>
    /// What was sent, as shown to the user after a successful send.
    /// </summary>
    public string ReceiptText
    {
        get
        {
            var kind = Kind switch
            {
                FeedbackKind.FeatureRequest => "Funktionswunsch",
                FeedbackKind.GeneralFeedback => "Allgemeines Feedback",
                _ => "Fehlerbericht"
            };
            var receipt = $"Art: {kind}{Environment.NewLine}Betreff: {Subject}{Environment.NewLine}{Environment.NewLine}{Description}";
            return IncludeTechnicalInformation
                ? $"{receipt}{Environment.NewLine}{Environment.NewLine}Technische Informationen{Environment.NewLine}{string.Join(Environment.NewLine, PreviewLines)}"
                : receipt;
        }
    }
}

/// <summary>
/// Ergebnis des Feedback-Versands. ResponseText holds the server's answer, on failure too;
/// MessageId stays null when the server names none.
/// </summary>
internal sealed record FeedbackSendResult(
    bool Success,
    string Message,
    string? ResponseText,
    string? MessageId = null,
    int PayloadBytes = 0);

/// <summary>
/// Fehler beim Feedback-Versand.
/// </summary>
internal sealed class FeedbackSendException : Exception
{
    /// <summary>
    /// StatusCode stays null when the failure happened without an HTTP response.
    /// </summary>
    public FeedbackSendException(string message, System.Net.HttpStatusCode? statusCode = null, Exception? innerException = null, string? responseText = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        ResponseText = responseText;
    }

    public System.Net.HttpStatusCode? StatusCode { get; }

    public string? ResponseText { get; }
}
