/*
 * Collects a feedback request from the form, re-checks it and its payload size on every input
 * change, and sends it through PayloadAirlockFeedbackService. CurrentRequest builds a fresh
 * FeedbackRequest from the controls each time it is read, so validation and sending see the
 * current input. The _isSending flag, set around the await in Send_Click, disables the send button
 * and blocks closing the window. On success the window closes with a positive result. On failure
 * it stays open and shows the response text as details.
 */
using TelraTor.Handkasse.Backoffice.Services;
using System.Windows.Media;

namespace TelraTor.Handkasse.Backoffice.Dialogs;

/// <summary>
/// Erfasst eine Rückmeldung, prüft Betreff, Beschreibung und Nachrichtengröße und sendet sie.
/// </summary>
public partial class FeedbackWindow : Window
{
    /// <summary>
    /// True only while SendAsync is awaited. UpdateValidation, the close handlers and the Closing
    /// event all read it.
    /// </summary>
    private bool _isSending;

    public FeedbackWindow()
    {
        InitializeComponent();
        UpdateValidation();
        Loaded += (_, _) => SubjectTextBox.Focus();
        // While a request runs, no way of closing (cancel button, Escape, system close) closes the
        // window, so its result still has a window to show in.
        Closing += (_, e) => e.Cancel |= _isSending;
    }

    private FeedbackRequest CurrentRequest
    {
        get
        {
            // Indexes 1 and 2 map to feature request and general feedback. Any other index,
            // including -1 when nothing is selected, counts as a bug report.
            var kind = TypeCombo.SelectedIndex switch
            {
                1 => FeedbackKind.FeatureRequest,
                2 => FeedbackKind.GeneralFeedback,
                _ => FeedbackKind.BugReport
            };
            return new FeedbackRequest(kind, SubjectTextBox.Text, DescriptionTextBox.Text,
                TechnicalInfoCheckBox.IsChecked == true);
        }
    }

    private void Checkbox_Changed(object sender, RoutedEventArgs e)
    {
        // The IsLoaded check skips change events raised while InitializeComponent is still
        // building the controls, when later control fields can still be null. The constructor's
        // own call sets the initial state.
        if (IsLoaded)
        {
            UpdateValidation();
        }
    }

    private void TextInput_Changed(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded)
        {
            UpdateValidation();
        }
    }

    private void Selection_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
        {
            UpdateValidation();
        }
    }

    private void UpdateValidation()
    {
        var request = CurrentRequest;
        // The service computes the size for the whole request, not from the text length alone.
        // Above 4096 bytes the counter turns red and sending is refused.
        var payloadSize = PayloadAirlockFeedbackService.GetPayloadSize(request);
        PayloadSizeText.Text = $"{payloadSize:N0} von {4096:N0} Bytes";
        PayloadSizeText.Foreground = payloadSize > 4096
            ? (Brush)FindResource("DangerBrush")
            : (Brush)FindResource("MutedTextBrush");

        string? message = null;
        // Only the first failing check is reported, in the order subject, description, size.
        if (string.IsNullOrWhiteSpace(request.Subject))
        {
            message = "Bitte geben Sie einen Betreff ein.";
        }
        else if (string.IsNullOrWhiteSpace(request.Description))
        {
            message = "Bitte beschreiben Sie Ihre Rückmeldung.";
        }
        else if (payloadSize > 4096)
        {
            message = $"Die Nachricht ist zu groß. Erlaubt sind höchstens {4096:N0} Bytes.";
        }

        ValidationText.Text = message ?? string.Empty;
        ValidationText.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        SendButton.IsEnabled = !_isSending && message is null;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (_isSending)
        {
            return;
        }

        var request = CurrentRequest;
        // The exact values and text are shown for confirmation only when technical information is
        // included. Answering No or closing the dialog aborts before any state changes.
        if (request.IncludeTechnicalInformation)
        {
            var preview = string.Join(Environment.NewLine, request.PreviewLines);
            var details =
                $"Gesendete Werte{Environment.NewLine}================{Environment.NewLine}{preview}{Environment.NewLine}{Environment.NewLine}Beschreibung{Environment.NewLine}==========={Environment.NewLine}{request.Subject}{Environment.NewLine}{Environment.NewLine}{request.Description}";
            var confirmation = new MessageDialogWindow("Diagnosedaten senden?",
                "Die angezeigten Werte werden über den Endpoint einer älteren Anwendungsversion gesendet. Ihre eingegebene Beschreibung wird im Feld 'purpose' übertragen. Vor der Anfrage wurden Windows-Anmeldename, Computername und Maschinenname entfernt.",
                DialogIcon.Warning, DialogButtons.YesNo, details) { Owner = this };
            // The dialog closes without setting DialogResult, so its own Result tells the answer.
            confirmation.ShowDialog();
            if (confirmation.Result != DialogResultKind.Yes)
            {
                return;
            }
        }

        // Setting the flag and re-validating disables the send button before the await, so a
        // second click cannot start another request.
        _isSending = true;
        UpdateValidation();
        SendStatusText.Text = "Rückmeldung wird über Airlock gesendet …";

        var result = await new PayloadAirlockFeedbackService().SendAsync(request);
        // If SendAsync throws, the flag stays set and the window can no longer be closed.
        _isSending = false;
        UpdateValidation();

        if (result.Success)
        {
            SendStatusText.Text = result.Message;
            ShowMessage("Rückmeldung gesendet", result.Message, DialogIcon.Information, request.ReceiptText);
            DialogResult = true;
            Close();
        }
        else
        {
            SendStatusText.Text = result.Message;
            // On failure the window stays open with its input kept, so the user can try again.
            ShowMessage("Senden nicht möglich", result.Message, DialogIcon.Warning, result.ResponseText);
        }
    }

    private void ShowMessage(string title, string message, DialogIcon icon, string? details = null)
    {
        var dialog = new MessageDialogWindow(title, message, icon, DialogButtons.Ok, details) { Owner = this };
        dialog.ShowDialog();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is blocked while sending; the Closing handler blocks the IsCancel button too.
        if (e.Key == Key.Escape && !_isSending)
        {
            Close();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isSending)
        {
            Close();
        }
    }
}
