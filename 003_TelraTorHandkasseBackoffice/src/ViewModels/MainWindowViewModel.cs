/*
 * Builds the backoffice shell. The constructor creates the module view models, wires callbacks
 * between them and lists them as navigation items. Selecting an item swaps CurrentViewModel and
 * starts that module's activation. RefreshWebApiStatusAsync turns a connection health check into
 * an availability flag, which it passes to every item, plus a status text and dashboard details. A
 * successful deployment saves the setup URL, rechecks the API and returns to the overview. The
 * update check asks the user before it downloads and starts the installer, then shuts the
 * application down.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.Dialogs;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;
using TelraTor.Handkasse.Deployment;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed class MainWindowViewModel : ObservableObject
{
    private readonly DashboardViewModel _dashboardViewModel;
    private readonly SalesPaymentsViewModel _salesPaymentsViewModel;
    private readonly SalesModuleViewModel _salesViewModel;
    private readonly PaymentsModuleViewModel _paymentsViewModel;
    private readonly PayPalViewModel _payPalViewModel;
    private readonly DeploymentWizardViewModel _deploymentWizardViewModel;
    private readonly SettingsViewModel _settingsViewModel;
    private readonly HelpViewModel _helpViewModel;
    private readonly IWebApiConnectionService _webApiConnectionService;
    private readonly IUpdateService _updateService;
    private readonly IDialogService _dialogService;

    /// <summary>
    /// Null while the help page is shown, because OpenHelp clears the selection.
    /// </summary>
    private NavigationItemViewModel? _selectedNavigationItem;
    private object? _currentViewModel;
    private bool _isWebApiAvailable;
    /// <summary>
    /// Shown until the first RefreshWebApiStatusAsync, since the constructor's
    /// SetWebApiAvailable(false) leaves the text unchanged.
    /// </summary>
    private string _webApiStatusText = "Web-API nicht bereit";
    private string _updateStatusText = "Updates";

    public MainWindowViewModel(
        IDialogService dialogService,
        IWebApiConnectionService webApiConnectionService,
        IHandkasseApiClient apiClient,
        IUpdateService updateService,
        IDeploymentService deploymentService,
        IDeploymentWizardSettingsService deploymentWizardSettingsService,
        bool isClientMode = false)
    {
        _webApiConnectionService = webApiConnectionService;
        _updateService = updateService;
        _dialogService = dialogService;
        var membersViewModel = new MembersViewModel(apiClient, dialogService);
        var articlesViewModel = new ArticlesViewModel(apiClient, dialogService);
        // A single instance backs both the sales and the payments module. Its OpenPaymentAsync is
        // also passed to the cash book and cash management modules, so a payment they open lands
        // in this shared state.
        _salesPaymentsViewModel = new SalesPaymentsViewModel(apiClient, dialogService);
        _salesViewModel = new SalesModuleViewModel(_salesPaymentsViewModel);
        _paymentsViewModel = new PaymentsModuleViewModel(_salesPaymentsViewModel);
        var usersViewModel = new UsersViewModel(apiClient, dialogService);
        var dataExchangeViewModel = new DataExchangeViewModel(apiClient, dialogService);
        var cashBookReportViewModel = new CashBookReportViewModel(apiClient, new CashBookExportService(), dialogService, _salesPaymentsViewModel.OpenPaymentAsync);
        var cashManagementViewModel = new CashManagementViewModel(apiClient, dialogService, _salesPaymentsViewModel.OpenPaymentAsync);
        var statisticsViewModel = new StatisticsViewModel(apiClient, dialogService);
        _payPalViewModel = new PayPalViewModel(apiClient, dialogService);
        // The callback lets the settings page rerun the health check; the lambda passes no token,
        // so the default is used.
        _settingsViewModel = new SettingsViewModel(
            webApiConnectionService,
            apiClient,
            dialogService,
            () => RefreshWebApiStatusAsync());
        // The wizard reports a finished deployment through MarkDeploymentSucceededAsync, which
        // receives the setup URL.
        _deploymentWizardViewModel = new DeploymentWizardViewModel(
            deploymentService,
            dialogService,
            deploymentWizardSettingsService,
            MarkDeploymentSucceededAsync);
        // Dashboard and help get NavigateTo so they can switch pages by title, which must match a
        // navigation item's title exactly.
        _dashboardViewModel = new DashboardViewModel(apiClient, NavigateTo, isClientMode);
        _helpViewModel = new HelpViewModel(NavigateTo);

        // Order matters: index 0 becomes the initial selection, and MarkDeploymentSucceededAsync
        // finds the overview by its literal title "Übersicht".
        NavigationItems = new ObservableCollection<NavigationItemViewModel>
        {
            new("Übersicht", "\uE80F", _dashboardViewModel, false, true),
            new("Mitglieder", "\uE716", membersViewModel, true, false),
            new("Artikel & Preise", "\uE719", articlesViewModel, true, false),
            new("Verkäufe", "\uE7BF", _salesViewModel, true, false),
            new("Zahlungen", "\uE8C7", _paymentsViewModel, true, false),
            new("Statistik", "\uE9D9", statisticsViewModel, true, false),
            new("PayPal", "\uE8A7", _payPalViewModel, true, false),
            new("Benutzer", "\uE77B", usersViewModel, true, false),
            new("Import & Export", "\uE8B5", dataExchangeViewModel, true, false),
            new("Kasse & Ausgaben", "\uE9D2", cashManagementViewModel, true, false),
            new("Kassenbuch", "\uE9D2", cashBookReportViewModel, true, false),
            new("Datensicherung", "\uE74E", new BackupRestoreViewModel(apiClient, dialogService), true, false)
        };

        // Client mode leaves out the deployment wizard, so settings then directly follow the
        // backup item.
        if (!isClientMode)
        {
            NavigationItems.Add(new NavigationItemViewModel("Deployment-Wizard", "\uE896", _deploymentWizardViewModel, false, true));
        }

        NavigationItems.Add(new NavigationItemViewModel("Einstellungen", "\uE713", _settingsViewModel, false, true));

        CheckForUpdatesCommand = new AsyncRelayCommand(() => CheckForUpdatesAsync(silent: false));
        FeedbackCommand = new RelayCommand(OpenFeedback);
        HelpCommand = new RelayCommand(OpenHelp);
        AboutCommand = new RelayCommand(dialogService.ShowAbout);
        // Goes through the setter, so the dashboard is activated right away.
        SelectedNavigationItem = NavigationItems[0];
        // Every item starts with the API marked unavailable until a health check says otherwise.
        SetWebApiAvailable(false);
    }

    public ObservableCollection<NavigationItemViewModel> NavigationItems { get; }

    public NavigationItemViewModel? SelectedNavigationItem
    {
        get => _selectedNavigationItem;
        set
        {
            // Disabled items are ignored, and the current page stays as it was.
            if (value is not null && !value.IsEnabled)
            {
                return;
            }

            // SetProperty returns false when the same item is chosen again, so reselecting does
            // not reactivate the module.
            if (SetProperty(ref _selectedNavigationItem, value) && value is not null)
            {
                // ActivateAsync is started but not awaited, so the setter returns before the
                // module has finished loading.
                CurrentViewModel = value.ViewModel;
                (value.ViewModel as IAsyncActivatable)?.ActivateAsync();
            }
        }
    }

    public object? CurrentViewModel
    {
        get => _currentViewModel;
        private set => SetProperty(ref _currentViewModel, value);
    }

    public bool IsWebApiAvailable
    {
        get => _isWebApiAvailable;
        private set => SetProperty(ref _isWebApiAvailable, value);
    }

    public string WebApiStatusText
    {
        get => _webApiStatusText;
        private set => SetProperty(ref _webApiStatusText, value);
    }

    public string UpdateStatusText
    {
        get => _updateStatusText;
        private set => SetProperty(ref _updateStatusText, value);
    }

    /// <summary>
    /// Falls back to the fixed string when there is no entry assembly or it has no informational
    /// version attribute. The update check compares against this value.
    /// </summary>
    public string Version => Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.6.22";

    public ICommand CheckForUpdatesCommand { get; }

    public ICommand FeedbackCommand { get; }

    public ICommand HelpCommand { get; }

    public ICommand AboutCommand { get; }

    public async Task RefreshWebApiStatusAsync(CancellationToken cancellationToken = default)
    {
        var health = await _webApiConnectionService.CheckAsync(cancellationToken);
        // Available only when all three flags hold, e.g. reachable and initialized but not
        // authorized gives false.
        SetWebApiAvailable(health is { IsReachable: true, IsInitialized: true, IsAuthorized: true });
        // Checked in order: authorized wins. Otherwise an initialized, reachable API whose message
        // contains "zu alt" asks for an API update, and one whose message contains "Schema-Update"
        // asks for a DB update. An initialized, reachable API with neither message points at the
        // token. Reachable only means setup is pending, and anything else means unreachable. Trim
        // drops the trailing space when Version is empty.
        WebApiStatusText = health.IsAuthorized
            ? $"Web-API {health.Version} verbunden".Trim()
            : health.IsInitialized && health.IsReachable && health.Message.Contains("zu alt", StringComparison.OrdinalIgnoreCase)
                ? "Web-API aktualisieren"
                : health.IsInitialized && health.IsReachable && health.Message.Contains("Schema-Update", StringComparison.OrdinalIgnoreCase) ? "DB-Update erforderlich"
                : health.IsInitialized && health.IsReachable ? "Web-API bereit · Token prüfen"
                : health.IsReachable ? "Web-Setup ausstehend" : "Web-API nicht erreichbar";
        // The dashboard gets the raw details on every check, including failures.
        _dashboardViewModel.SetWebApiStatus(health.IsReachable, health.IsInitialized, health.Provider, health.Version, health.SchemaVersion, health.RequiredSchemaVersion);
        if (health is { IsReachable: true, IsInitialized: true, IsAuthorized: true })
        {
            // Metrics are only loaded when the API is fully available, avoiding calls that would
            // be rejected.
            await _dashboardViewModel.RefreshMetricsAsync();
        }
    }

    public async Task CheckForUpdatesAsync(bool silent, CancellationToken cancellationToken = default)
    {
        try
        {
            UpdateStatusText = "Update wird geprüft …";
            var result = await _updateService.CheckAsync(Version, cancellationToken);
            // A reported update without details is handled as no update.
            if (!result.UpdateAvailable || result.Update is null)
            {
                UpdateStatusText = "Version aktuell";
                if (!silent)
                {
                    // Silent checks only change the status text, while a manual check also
                    // confirms the result to the user.
                    _dialogService.ShowMessage("Softwareupdate", $"TelraTor.Handkasse {Version} ist aktuell.", DialogIcon.Information, DialogButtons.Ok, null);
                }

                return;
            }

            var update = result.Update;
            UpdateStatusText = $"Update {update.Version} verfügbar";
            // The detail area shows the release notes, or the manifest source and the SHA-256 note
            // when there are none.
            var answer = _dialogService.ShowMessage(
                "Softwareupdate verfügbar",
                $"TelraTor.Handkasse {update.Version} ist verfügbar. Soll das Update jetzt heruntergeladen und installiert werden?",
                DialogIcon.Information,
                DialogButtons.YesNo,
                string.IsNullOrWhiteSpace(update.ReleaseNotes)
                    ? $"Quelle: {_updateService.ManifestUrl}\nDer Installer wird vor dem Start per SHA-256 geprüft."
                    : update.ReleaseNotes);

            // Any answer other than Yes leaves the status at "available" without downloading.
            if (answer != DialogResultKind.Yes)
            {
                return;
            }

            UpdateStatusText = $"Update {update.Version} wird geladen …";
            var installer = await _updateService.DownloadInstallerAsync(update, cancellationToken);
            UpdateStatusText = "Installer wird gestartet …";
            // The installer runs silently and receives this process's id, so it can tell which
            // instance to close.
            Process.Start(new ProcessStartInfo
            {
                FileName = installer,
                Arguments = $"/VERYSILENT /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /NORESTART /AUTOUPDATE /PARENTPID={Environment.ProcessId}",
                UseShellExecute = true
            });
            // Shuts down right after starting the installer; without an Application (Current null)
            // nothing happens.
            Application.Current?.Shutdown();
        }
        catch (Exception exception)
        {
            // Any exception lands here, including cancellation, download errors and a failed
            // process start. A silent check reports it only in the status text.
            UpdateStatusText = "Updateprüfung fehlgeschlagen";
            if (!silent)
            {
                _dialogService.ShowMessage("Softwareupdate", "Die Updateprüfung konnte nicht abgeschlossen werden.", DialogIcon.Error, DialogButtons.Ok, exception.Message);
            }
        }
    }

    /// <summary>
    /// Passes the flag to every navigation item as well as the shell property.
    /// </summary>
    public void SetWebApiAvailable(bool isAvailable)
    {
        IsWebApiAvailable = isAvailable;
        foreach (var item in NavigationItems)
        {
            item.SetWebApiAvailable(isAvailable);
        }
    }

    /// <summary>
    /// The connection is saved before the settings reload and the recheck, so both see the new URL.
    /// </summary>
    public async Task MarkDeploymentSucceededAsync(string setupUrl)
    {
        _webApiConnectionService.SaveFromSetupUrl(setupUrl);
        _settingsViewModel.ReloadFromConnectionService();
        _dashboardViewModel.MarkDeploymentPublished();
        WebApiStatusText = "Web-API wird geprüft …";
        // Items are told the API is unavailable while the new endpoint is checked.
        SetWebApiAvailable(false);
        await RefreshWebApiStatusAsync();

        // Navigation only happens when the new API passed every check; otherwise the user stays on
        // the wizard.
        if (IsWebApiAvailable)
        {
            var dashboardItem = NavigationItems.FirstOrDefault(item => string.Equals(item.Title, "Übersicht", StringComparison.Ordinal));
            if (dashboardItem is not null)
            {
                SelectedNavigationItem = dashboardItem;
            }
        }
    }

    /// <summary>
    /// Only the deployment wizard's settings are persisted here.
    /// </summary>
    public void SaveLocalState()
    {
        _deploymentWizardViewModel.SaveSettings();
    }

    private static void OpenFeedback()
    {
        // Modal, owned by the main window when one exists.
        var window = new FeedbackWindow { Owner = Application.Current?.MainWindow };
        window.ShowDialog();
    }

    private void OpenHelp()
    {
        // The topic is chosen from the page that was open before the selection is cleared.
        _helpViewModel.SelectTopicForContext(SelectedNavigationItem?.Title);
        // Null passes the enabled guard, but the setter swaps views only for non-null items, so
        // the help page is set directly below.
        SelectedNavigationItem = null;
        CurrentViewModel = _helpViewModel;
    }

    private void NavigateTo(string title)
    {
        var item = NavigationItems.FirstOrDefault(candidate => string.Equals(candidate.Title, title, StringComparison.Ordinal));
        // An unknown title or a disabled item leaves the current page unchanged.
        if (item is not null && item.IsEnabled)
        {
            SelectedNavigationItem = item;
        }
    }
}
