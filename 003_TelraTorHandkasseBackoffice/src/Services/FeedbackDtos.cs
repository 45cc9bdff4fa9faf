namespace TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Eingegebenes Feedback aus dem Backoffice.
/// </summary>
internal sealed record FeedbackRequest(
    FeedbackKind Kind,
    string Subject,
    string Description,
    bool IncludeTechnicalInformation);

/// <summary>
/// Ergebnis des Feedback-Versands.
/// </summary>
internal sealed record FeedbackSendResult(string MessageId, int PayloadBytes);

/// <summary>
/// Fehler beim Feedback-Versand.
/// </summary>
internal sealed class FeedbackSendException : Exception
{
    /// <summary>
    /// StatusCode stays null when the failure happened without an HTTP response.
    /// </summary>
    public FeedbackSendException(string message, System.Net.HttpStatusCode? statusCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }

    public System.Net.HttpStatusCode? StatusCode { get; }
}
