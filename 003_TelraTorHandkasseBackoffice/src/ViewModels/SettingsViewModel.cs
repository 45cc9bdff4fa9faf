/*
 * Backs the settings screen for the Web-API connection, the user that backoffice actions are
 * assigned to, the portal name with its mail sender and transaction mail templates, and the PayPal
 * credentials. Connection values come from the connection service, while portal, acting-user and
 * PayPal data are fetched through the API client. Each save or test runs as a command whose
 * exceptions are passed to ShowException. The _serverSettingsLoaded flag is shared by
 * ActivateAsync, SaveAndTestAsync, ReloadFromConnectionService and the loaders, so portal and
 * PayPal settings are fetched once per connection and fetched again after a failed load or a
 * connection change.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.Dialogs;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed class SettingsViewModel : ObservableObject, IAsyncActivatable
{
    private readonly IWebApiConnectionService _connectionService;
    private readonly IHandkasseApiClient _apiClient;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Awaited right after the connection is saved and checked, before the authorization result is
    /// looked at, so it runs even when the check fails.
    /// </summary>
    private readonly Func<Task> _connectionChanged;

    /// <summary>
    /// True means portal and PayPal settings need no reload on activation; loaders clear it when
    /// they fail, and connection changes clear it as well.
    /// </summary>
    private bool _serverSettingsLoaded;
    private string _baseUrl;
    private string _apiToken;
    private UserDto? _selectedActingUser;
    private string _portalName = "TelraTor.Handkasse";
    private string _portalEmailFrom = string.Empty;
    private string _portalMailTestRecipient = string.Empty;
    private MailTemplateDto _saleConfirmation = new();
    private MailTemplateDto _paymentConfirmation = new();
    private MailTemplateDto _paymentReminder = new();
    private string _transactionMailPlaceholders = string.Empty;
    private string _portalStatusText = string.Empty;
    private string _statusText = string.Empty;
    private string _payPalClientId = string.Empty;
    private string _payPalClientSecret = string.Empty;
    /// <summary>
    /// Holds the option key ("live" or "sandbox"), not the display text, and starts on the first
    /// entry of PayPalEnvironmentOptions.
    /// </summary>
    private string _payPalEnvironment = "live";
    private string _payPalStatusText = "Noch nicht geprüft";
    private string _actingUserStatusText = string.Empty;

    public IReadOnlyList<PayPalEnvironmentOption> PayPalEnvironmentOptions { get; } =
    [
        new("live", "Live"),
        new("sandbox", "Sandbox")
    ];

    public SettingsViewModel(IWebApiConnectionService connectionService,
        IHandkasseApiClient apiClient,
        IDialogService dialogService,
        Func<Task> connectionChanged)
    {
        _connectionService = connectionService;
        _apiClient = apiClient;
        _dialogService = dialogService;
        _connectionChanged = connectionChanged;
        // Null from the service becomes empty, so CanSave and later Trim calls never see null.
        _baseUrl = connectionService.BaseUrl ?? string.Empty;
        _apiToken = connectionService.GetApiToken() ?? string.Empty;

        // Only the connection command has a can-execute check tied to typed input; the BaseUrl and
        // ApiToken setters trigger a requery so its enabled state follows the user's edits.
        SaveAndTestCommand = new AsyncRelayCommand(SaveAndTestAsync, CanSave, ShowException);
        SavePayPalSettingsCommand = new AsyncRelayCommand(SavePayPalSettingsAsync, exceptionHandler: ShowException);
        SavePortalSettingsCommand = new AsyncRelayCommand(SavePortalSettingsAsync, exceptionHandler: ShowException);
        TestPortalMailCommand = new AsyncRelayCommand(TestPortalMailAsync, exceptionHandler: ShowException);
        TestPayPalCommand = new AsyncRelayCommand(TestPayPalAsync, exceptionHandler: ShowException);
        // The SelectedActingUser setter triggers a requery, so this command becomes enabled as
        // soon as a user is picked.
        SaveActingUserCommand = new RelayCommand(SaveActingUser, () => SelectedActingUser != null);
    }

    public string BaseUrl
    {
        get => _baseUrl;
        set
        {
            // Re-evaluates CanSave only when SetProperty reports a real change.
            if (SetProperty(ref _baseUrl, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string ApiToken
    {
        get => _apiToken;
        set
        {
            if (SetProperty(ref _apiToken, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string PayPalClientId
    {
        get => _payPalClientId;
        set => SetProperty(ref _payPalClientId, value);
    }

    public string PayPalClientSecret
    {
        get => _payPalClientSecret;
        // Never filled from the server; it is blanked after every load and save, and a blank value
        // is sent as null in SavePayPalSettingsAsync.
        set => SetProperty(ref _payPalClientSecret, value);
    }

    public string PayPalEnvironment
    {
        get => _payPalEnvironment;
        set => SetProperty(ref _payPalEnvironment, value);
    }

    public string PayPalStatusText
    {
        get => _payPalStatusText;
        private set => SetProperty(ref _payPalStatusText, value);
    }
    public ObservableCollection<UserDto> ActingUsers { get; } = [];

    public UserDto? SelectedActingUser
    {
        get => _selectedActingUser;
        set
        {
            if (SetProperty(ref _selectedActingUser, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string ActingUserStatusText
    {
        get => _actingUserStatusText;
        private set => SetProperty(ref _actingUserStatusText, value);
    }

    public ICommand SaveAndTestCommand { get; }
    public ICommand SavePayPalSettingsCommand { get; }
    public ICommand TestPayPalCommand { get; }
    public ICommand SavePortalSettingsCommand { get; }
    public ICommand TestPortalMailCommand { get; }
    public ICommand SaveActingUserCommand { get; }

    public string PortalName
    {
        get => _portalName;
        set => SetProperty(ref _portalName, value);
    }

    public string PortalEmailFrom
    {
        get => _portalEmailFrom;
        set => SetProperty(ref _portalEmailFrom, value);
    }

    public string PortalMailTestRecipient
    {
        get => _portalMailTestRecipient;
        set => SetProperty(ref _portalMailTestRecipient, value);
    }

    public string PortalStatusText
    {
        get => _portalStatusText;
        private set => SetProperty(ref _portalStatusText, value);
    }

    public MailTemplateDto SaleConfirmation
    {
        get => _saleConfirmation;
        private set => SetProperty(ref _saleConfirmation, value);
    }

    public MailTemplateDto PaymentConfirmation
    {
        get => _paymentConfirmation;
        private set => SetProperty(ref _paymentConfirmation, value);
    }

    public MailTemplateDto PaymentReminder
    {
        get => _paymentReminder;
        private set => SetProperty(ref _paymentReminder, value);
    }

    public string TransactionMailPlaceholders
    {
        get => _transactionMailPlaceholders;
        private set => SetProperty(ref _transactionMailPlaceholders, value);
    }

    /// <summary>
    /// A failure is shown in PortalStatusText and clears _serverSettingsLoaded, so the next
    /// activation loads again.
    /// </summary>
    private async Task LoadPortalSettingsAsync()
    {
        try
        {
            var settings = await _apiClient.GetPortalSettingsAsync();
            PortalName = settings.Name;
            // A blank sender from the server leaves the current local value in place.
            if (!string.IsNullOrWhiteSpace(settings.EmailFrom)) PortalEmailFrom = settings.EmailFrom;
            // Falls back to the sender address when no test recipient is stored; a blank recipient
            // with sender "a@b" gives "a@b".
            PortalMailTestRecipient = !string.IsNullOrWhiteSpace(settings.MailTestRecipient)
                ? settings.MailTestRecipient
                : settings.EmailFrom ?? string.Empty;
            ApplyTransactionMailSettings(settings);
            PortalStatusText = string.Empty;
        }
        catch (Exception exception)
        {
            PortalStatusText = exception.Message;
            _serverSettingsLoaded = false;
        }
    }

    /// <summary>
    /// Has no catch, so a failure reaches the command's exception handler or, when called from
    /// TestPortalMailAsync, stops that method before the test mail is requested.
    /// </summary>
    private async Task SavePortalSettingsAsync()
    {
        // Kept in trimmed form so it can be put back if the response echoes no sender.
        var requestedEmailFrom = PortalEmailFrom.Trim();
        var settings = await _apiClient.SavePortalSettingsAsync(new PortalSettingsDto
        {
            Name = PortalName.Trim(),
            EmailFrom = requestedEmailFrom,
            MailTestRecipient = PortalMailTestRecipient.Trim(),
            TransactionMail = new TransactionMailSettingsDto
            {
                SaleConfirmation = SaleConfirmation,
                PaymentConfirmation = PaymentConfirmation,
                PaymentReminder = PaymentReminder
            }
        });
        PortalName = settings.Name;
        // A blank sender in the response is read as the server not storing it; the locally entered
        // value is restored and the templates from the response are not applied.
        if (string.IsNullOrWhiteSpace(settings.EmailFrom))
        {
            PortalEmailFrom = requestedEmailFrom;
            PortalStatusText = "Portalname gespeichert. Die Web-API unterstützt die Absenderkonfiguration noch nicht; bitte den Web-Ordner auf Version 0.6.7 aktualisieren.";
        }
        else if (string.IsNullOrWhiteSpace(settings.MailTestRecipient))
        {
            // Sender came back but the test recipient did not, so the local recipient and
            // templates stay as they are.
            PortalEmailFrom = settings.EmailFrom;
            PortalStatusText = "Portalname und E-Mail-Absender wurden gespeichert. Die Web-API unterstützt das Speichern des Testempfängers noch nicht; bitte den Web-Ordner auf Version 0.6.7 aktualisieren.";
        }
        else
        {
            PortalEmailFrom = settings.EmailFrom;
            PortalMailTestRecipient = settings.MailTestRecipient;
            ApplyTransactionMailSettings(settings);
            PortalStatusText = "Portal-, Absender- und Benachrichtigungseinstellungen wurden gespeichert.";
        }
    }

    /// <summary>
    /// Replaces the three template objects with the server's instances and builds the placeholder
    /// hint shown next to them.
    /// </summary>
    private void ApplyTransactionMailSettings(PortalSettingsDto settings)
    {
        SaleConfirmation = settings.TransactionMail.SaleConfirmation;
        PaymentConfirmation = settings.TransactionMail.PaymentConfirmation;
        PaymentReminder = settings.TransactionMail.PaymentReminder;
        // Placeholders are joined with two spaces; an empty list shows a hint instead of an empty
        // line.
        TransactionMailPlaceholders = settings.TransactionMailPlaceholders.Count == 0
            ? "Vorlagen-Platzhalter werden von der installierten Web-API noch nicht gemeldet."
            : string.Join("  ", settings.TransactionMailPlaceholders);
    }

    private async Task TestPortalMailAsync()
    {
        // Saving first means the test runs against the values just entered; if the save throws, no
        // test request is sent.
        await SavePortalSettingsAsync();
        var result = await _apiClient.TestPortalMailAsync(new MailTestRequest
        {
            Recipient = PortalMailTestRecipient.Trim()
        });
        PortalStatusText = result.Message;
        _dialogService.ShowMessage("E-Mail-Test",
            result.Message,
            result.Ok ? DialogIcon.Information : DialogIcon.Warning);
    }


    /// <summary>
    /// Acting users are reloaded on every activation, while portal and payment settings load again
    /// only after a failed load or a change of the connection.
    /// </summary>
    public async Task ActivateAsync()
    {
        // Without an address or token nothing is loaded and the flag stays untouched; only the
        // PayPal status shows the hint.
        if (string.IsNullOrWhiteSpace(_connectionService.BaseUrl) || !_connectionService.HasApiToken)
        {
            PayPalStatusText = "Zuerst Web-API-Adresse und API-Token konfigurieren.";
            return;
        }
        await LoadActingUsersAsync();
        if (_serverSettingsLoaded) return;
        // Set before loading; a loader that fails clears it, so the next activation tries again.
        _serverSettingsLoaded = true;
        // Runs the loaders in sequence; either one failing clears the flag, even if the other one
        // succeeds.
        await LoadPortalSettingsAsync();
        await LoadPayPalSettingsAsync();
    }

    /// <summary>
    /// Discards unsaved edits by copying the stored connection values back, and clears the flag so
    /// the next activation fetches server settings for that connection.
    /// </summary>
    public void ReloadFromConnectionService()
    {
        BaseUrl = _connectionService.BaseUrl ?? string.Empty;
        ApiToken = _connectionService.GetApiToken() ?? string.Empty;
        StatusText = string.Empty;
        _serverSettingsLoaded = false;
    }

    /// <summary>
    /// Requires an absolute URI and a token that is not only whitespace; both must hold for the
    /// save command to be enabled.
    /// </summary>
    private bool CanSave()
    {
        return Uri.TryCreate(BaseUrl, UriKind.Absolute, out _)
               && !string.IsNullOrWhiteSpace(ApiToken);
    }

    private async Task SaveAndTestAsync()
    {
        // Settings are stored before the check, so they persist even when the server rejects them.
        _connectionService.SaveSettings(BaseUrl, ApiToken);
        var result = await _connectionService.CheckAsync();
        StatusText = result.Message;
        // Cleared before the callback; on an unauthorized result it stays false, so a later
        // activation tries again.
        _serverSettingsLoaded = false;
        await _connectionChanged();

        if (!result.IsAuthorized)
        {
            _dialogService.ShowMessage("Web-API",
                result.Message,
                icon: DialogIcon.Warning);
        }
        else
        {
            // Set before the loaders so a failing loader can clear it again; unlike ActivateAsync,
            // acting users load after the portal settings here.
            _serverSettingsLoaded = true;
            await LoadPortalSettingsAsync();
            await LoadActingUsersAsync();
            await LoadPayPalSettingsAsync();
        }
    }

    /// <summary>
    /// Rebuilds the list and picks the stored user by id, or the first entry if none matches.
    /// </summary>
    private async Task LoadActingUsersAsync()
    {
        try
        {
            // If this call throws, the previous list and selection stay as they were and only the
            // status text changes; the flag is not touched.
            var users = await _apiClient.GetActingUsersAsync();
            ActingUsers.Clear();
            foreach (var user in users)
                ActingUsers.Add(user);
            var savedUserId = _connectionService.ActingUserId;
            var selected = ActingUsers.FirstOrDefault(user => user.Id == savedUserId);
            SelectedActingUser = selected ?? ActingUsers.FirstOrDefault();
            // Example: stored id 5 with users 3 and 7 selects user 3 and reports that the stored
            // person is no longer available; no users gives the empty-list message.
            ActingUserStatusText = ActingUsers.Count == 0
                ? "Kein aktiver Administrator oder Kassenwart verfügbar."
                : savedUserId == null
                    ? "Bitte den Benutzer auswählen, dem Backoffice-Aktionen zugeordnet werden."
                    : selected == null
                        ? "Die gespeicherte Person ist nicht mehr verfügbar. Bitte eine neue Zuordnung speichern."
                        : "Gespeicherte Zuordnung geladen.";
        }
        catch (Exception exception)
        {
            ActingUserStatusText = exception.Message;
        }
    }

    /// <summary>
    /// Selecting a user alone stores nothing; only this command writes the id through the
    /// connection service.
    /// </summary>
    private void SaveActingUser()
    {
        if (SelectedActingUser == null) return;
        _connectionService.SaveActingUser(SelectedActingUser.Id);
        ActingUserStatusText = $"Backoffice-Aktionen werden {SelectedActingUser.DisplayName} zugeordnet.";
    }

    /// <summary>
    /// Clears the secret field every time, and a failure clears the flag so the next activation
    /// retries.
    /// </summary>
    private async Task LoadPayPalSettingsAsync()
    {
        try
        {
            var settings = await _apiClient.GetPayPalSettingsAsync();
            PayPalClientId = settings.ClientId ?? string.Empty;
            PayPalEnvironment = settings.Environment;
            PayPalClientSecret = string.Empty;
            // A configured account with a last-sync value reads "Konfiguriert · <environment> ·
            // zuletzt synchronisiert <local time>"; without that value the sync part is left off.
            PayPalStatusText = settings.Configured
                ? $"Konfiguriert · {settings.EnvironmentDisplay}" +
                  (string.IsNullOrWhiteSpace(settings.LastSyncUtc)
                      ? string.Empty
                      : $" · zuletzt synchronisiert {FormatUtc(settings.LastSyncUtc)}")
                : "Noch nicht konfiguriert";
        }
        catch (Exception exception)
        {
            PayPalStatusText = exception.Message;
            _serverSettingsLoaded = false;
        }
    }

    private async Task SavePayPalSettingsAsync()
    {
        var request = new PayPalSettingsRequest
        {
            ClientId = PayPalClientId.Trim(),
            ClientSecret = string.IsNullOrWhiteSpace(PayPalClientSecret) ? null : PayPalClientSecret,
            Environment = PayPalEnvironment
        };
        var settings = await _apiClient.SavePayPalSettingsAsync(request);
        PayPalClientSecret = string.Empty;
        PayPalStatusText = settings.Configured
            ? $"Konfiguration gespeichert · {settings.EnvironmentDisplay}"
            : "Konfiguration unvollständig";
        // Counts a successful save as loaded, so the next activation does not fetch portal and
        // PayPal settings again.
        _serverSettingsLoaded = true;
    }

    private async Task TestPayPalAsync()
    {
        var result = await _apiClient.TestPayPalAsync();
        PayPalStatusText = result.Message;
        _dialogService.ShowMessage("PayPal-Verbindung",
            result.Message,
            result.Ok ? DialogIcon.Information : DialogIcon.Warning);
    }

    /// <summary>
    /// Parses the value, converts it to local time and formats it as day.month.year hours:minutes;
    /// a value that does not parse is returned unchanged.
    /// </summary>
    private static string FormatUtc(string value)
    {
        return DateTimeOffset.TryParse(value, out var parsed)
            ? parsed.LocalDateTime.ToString("dd.MM.yyyy HH:mm")
            : value;
    }

    /// <summary>
    /// Shows the exception message, with the full exception text as details.
    /// </summary>
    private void ShowException(Exception exception)
    {
        _dialogService.ShowMessage("Einstellungen",
            exception.Message,
            icon: DialogIcon.Error,
            details: exception.ToString());
    }
}
