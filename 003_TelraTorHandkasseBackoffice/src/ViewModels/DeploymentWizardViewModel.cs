/*
 * Holds every deployment wizard input in one settings object loaded at construction, and its
 * properties read and write that object's fields directly. The commands turn the inputs into
 * connection settings or a full deployment profile and pass them to the deployment service. All
 * five commands share the IsBusy flag, and each async command sets it before awaiting and clears
 * it in a finally block. The intended order is: discover and pin the host key, test the connection
 * with that pin, then deploy. A successful deployment saves the settings, shows the results and
 * hands the setup URL to the callback.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Win32;
using TelraTor.Handkasse.Backoffice.Dialogs;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;
using TelraTor.Handkasse.Deployment;
using TelraTor.Handkasse.Deployment.Models;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

/// <summary>
/// Pairs a target mode with the label shown in the selection list; TargetModeOptions offers two of
/// them.
/// </summary>
public sealed record DeploymentTargetModeOption(DeploymentTargetMode Value, string DisplayName);

/// <summary>
/// View model of the deployment wizard: server access, host key pin, web package and target, then
/// the upload through the deployment service. The inputs live in the saved wizard settings, so
/// SaveSettings writes back exactly what the screen shows.
/// </summary>
public sealed class DeploymentWizardViewModel : ObservableObject
{
    /// <summary>
    /// The three services are injected and never replaced; all dialogs, including errors, go
    /// through _dialogService.
    /// </summary>
    private readonly IDeploymentService _deploymentService;
    private readonly IDialogService _dialogService;
    private readonly IDeploymentWizardSettingsService _settingsService;
    /// <summary>
    /// Invoked with the setup URL after a successful deployment, so the application can switch to
    /// the published web API.
    /// </summary>
    private readonly Func<string, Task> _deploymentSucceeded;
    /// <summary>
    /// Single backing store for the inputs: each property getter and setter goes straight to this
    /// instance, so SaveSettings needs no copy step.
    /// </summary>
    private readonly DeploymentWizardSettings _settings;
    /// <summary>
    /// Drives the CanExecute check of all five commands through the lambdas passed in the
    /// constructor.
    /// </summary>
    private bool _isBusy;
    private int _progressPercent;
    private string _statusText = "Bereit";

    public DeploymentWizardViewModel(
        IDeploymentService deploymentService,
        IDialogService dialogService,
        IDeploymentWizardSettingsService settingsService,
        Func<string, Task> deploymentSucceeded)
    {
        _deploymentService = deploymentService;
        _dialogService = dialogService;
        _settingsService = settingsService;
        _deploymentSucceeded = deploymentSucceeded;
        // Load is called only here; later edits change this instance alone until SaveSettings
        // writes it back.
        _settings = settingsService.Load();

        // Every command is gated on IsBusy, so no check runs while a deployment uploads.
        DiscoverHostKeyCommand = new AsyncRelayCommand(DiscoverHostKeyAsync, () => !IsBusy, ShowException);
        // ShowException is the error handler passed to each async command; the two browse commands
        // get none.
        TestConnectionCommand = new AsyncRelayCommand(TestConnectionAsync, () => !IsBusy, ShowException);
        BrowsePublishFolderCommand = new RelayCommand(BrowsePublishFolder, () => !IsBusy);
        BrowsePrivateKeyCommand = new RelayCommand(BrowsePrivateKey, () => !IsBusy);
        DeployCommand = new AsyncRelayCommand(DeployAsync, () => !IsBusy, ShowException);
    }

    /// <summary>
    /// Display text for the wizard steps; the numbering follows the intended order of pinning,
    /// testing and deploying.
    /// </summary>
    public IReadOnlyList<WizardStepInfo> Steps { get; } =
    [
        new("1", "Server", "Host, Port, Benutzer und Anmeldung per Passwort oder privater Schlüsseldatei eintragen."),
        new("2", "SSH-Hostschlüssel", "Hostschlüssel ermitteln, den SHA256-Fingerabdruck gegen eine vertrauenswürdige Quelle prüfen und erst dann übernehmen."),
        new("3", "Verbindung", "Die Verbindung mit dem übernommenen Hostschlüssel testen."),
        new("4", "Webpaket und Ziel", "Lokales Webverzeichnis, Zielverzeichnis auf dem Server und öffentliche URL kontrollieren."),
        new("5", "Veröffentlichen", "Webanwendung übertragen; danach wird die veröffentlichte Version geprüft, die Setup-Adresse angezeigt und als Web-API-Adresse übernommen.")
    ];

    public IReadOnlyList<DeploymentTargetModeOption> TargetModeOptions { get; } =
    [
        new(DeploymentTargetMode.SftpWebHosting, "PHP-Webhosting (SFTP)"),
        new(DeploymentTargetMode.ManagedLinuxServer, "Eigener Linux-Server (SSH)")
    ];

    /// <summary>
    /// Set raises PropertyChanged even when the new value equals the old one, unlike SetProperty
    /// used for IsBusy and the progress fields.
    /// </summary>
    public string ServerHost { get => _settings.ServerHost; set => Set(value, v => _settings.ServerHost = v); }
    public int ServerPort { get => _settings.ServerPort; set => Set(value, v => _settings.ServerPort = v); }
    public string ServerUserName { get => _settings.ServerUserName; set => Set(value, v => _settings.ServerUserName = v); }

    public DeploymentAuthenticationType AuthenticationType
    {
        get => _settings.AuthenticationType;
        set
        {
            // Notifying the two derived booleans keeps both radio buttons in sync, whichever
            // control changed the type.
            Set(value, v => _settings.AuthenticationType = v);
            OnPropertyChanged(nameof(IsPasswordAuthentication));
            OnPropertyChanged(nameof(IsPrivateKeyAuthentication));
        }
    }

    /// <summary>
    /// Radio button pair over AuthenticationType; the button being unchecked writes false, which
    /// is ignored, since the checked one already set the type.
    /// </summary>
    public bool IsPasswordAuthentication
    {
        get => AuthenticationType == DeploymentAuthenticationType.Password;
        // Assigning false does nothing, so AuthenticationType only changes when a button is
        // checked.
        set { if (value) AuthenticationType = DeploymentAuthenticationType.Password; }
    }

    public bool IsPrivateKeyAuthentication
    {
        get => AuthenticationType == DeploymentAuthenticationType.PrivateKey;
        set { if (value) AuthenticationType = DeploymentAuthenticationType.PrivateKey; }
    }

    /// <summary>
    /// Filled into the password boxes by SetupWizardView, which writes each change back here.
    /// </summary>
    public string ServerPassword { get => _settings.ServerPassword; set => Set(value, v => _settings.ServerPassword = v); }
    /// <summary>
    /// Passphrase and key path are kept even under password login; only BuildServerSettings drops
    /// the fields of the unused type.
    /// </summary>
    public string PrivateKeyPassphrase { get => _settings.PrivateKeyPassphrase; set => Set(value, v => _settings.PrivateKeyPassphrase = v); }
    public string? PrivateKeyPath { get => _settings.PrivateKeyPath; set => Set(value, v => _settings.PrivateKeyPath = v); }
    /// <summary>
    /// Filled by DiscoverHostKeyAsync after confirmation or typed by hand; BuildServerSettings
    /// trims it, and null means no pin is sent.
    /// </summary>
    public string? ExpectedHostKeySha256 { get => _settings.ExpectedHostKeySha256; set => Set(value, v => _settings.ExpectedHostKeySha256 = v); }
    public string? LocalPublishFolder { get => _settings.LocalPublishFolder; set => Set(value, v => _settings.LocalPublishFolder = v); }
    public DeploymentTargetMode TargetMode { get => _settings.TargetMode; set => Set(value, v => _settings.TargetMode = v); }
    public string RemoteTargetFolder { get => _settings.RemoteTargetFolder; set => Set(value, v => _settings.RemoteTargetFolder = v); }
    public string PublicUrl { get => _settings.PublicUrl; set => Set(value, v => _settings.PublicUrl = v); }
    public string AspNetCoreUrls { get => _settings.AspNetCoreUrls; set => Set(value, v => _settings.AspNetCoreUrls = v); }
    public bool ConfigureLetsEncrypt { get => _settings.ConfigureLetsEncrypt; set => Set(value, v => _settings.ConfigureLetsEncrypt = v); }
    public string? LetsEncryptEmail { get => _settings.LetsEncryptEmail; set => Set(value, v => _settings.LetsEncryptEmail = v); }

    /// <summary>
    /// Both lists are cleared when a deployment starts and refilled from its result, so they show
    /// only the latest run.
    /// </summary>
    public ObservableCollection<string> Messages { get; } = [];
    public ObservableCollection<string> FollowUpCommands { get; } = [];

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Only an actual change forces WPF to re-query CanExecute, so the buttons disable and
            // re-enable without waiting for the next input event.
            if (SetProperty(ref _isBusy, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public int ProgressPercent
    {
        get => _progressPercent;
        // Set to 0 at deployment start and then only by the progress callback; it is not reset
        // afterwards.
        private set => SetProperty(ref _progressPercent, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public ICommand DiscoverHostKeyCommand { get; }
    public ICommand TestConnectionCommand { get; }
    public ICommand BrowsePublishFolderCommand { get; }
    public ICommand BrowsePrivateKeyCommand { get; }
    public ICommand DeployCommand { get; }

    /// <summary>
    /// Writes the inputs back, the two secrets included; the settings service stores those only in
    /// protected form.
    /// </summary>
    public void SaveSettings()
    {
        // Saves as is, with no validation; DeployAsync calls this after every deployment result,
        // successful or not.
        _settingsService.Save(_settings);
    }

    private async Task DiscoverHostKeyAsync()
    {
        // Set before the first await, so the commands are disabled while the discovery runs.
        IsBusy = true;
        StatusText = "SSH-Hostschlüssel wird ermittelt …";
        try
        {
            // The connection settings carry the current pin, if any, along with the login data.
            var result = await _deploymentService.DiscoverServerHostKeyAsync(BuildServerSettings());
            // On failure the existing pin is left unchanged.
            if (!result.Succeeded)
            {
                StatusText = result.Message;
                _dialogService.ShowMessage("SSH-Hostschlüssel", result.Message, DialogIcon.Error);
                return;
            }

            // The fingerprint becomes the pin only after the user has checked it and answered Yes.
            var answer = _dialogService.ShowMessage(
                "SSH-Hostschlüssel",
                $"Der Server meldet diesen SHA256-Fingerabdruck:\n\n{result.Sha256Fingerprint}\n\n" +
                "Bitte gegen eine vertrauenswürdige Quelle prüfen, zum Beispiel die Angaben des Hosters. Als vertrauenswürdig übernehmen?",
                DialogIcon.Question,
                DialogButtons.YesNo);

            if (answer != DialogResultKind.Yes)
            {
                StatusText = "Hostschlüssel nicht übernommen.";
                return;
            }

            // Going through the property raises the change notification; the new pin is stored on
            // disk only when the settings are saved.
            ExpectedHostKeySha256 = result.Sha256Fingerprint;
            StatusText = "Hostschlüssel übernommen. Jetzt die Verbindung testen.";
        }
        finally
        {
            // Runs even when the service throws, so the commands are enabled again before the
            // exception reaches the command's handler.
            IsBusy = false;
        }
    }

    private async Task TestConnectionAsync()
    {
        IsBusy = true;
        StatusText = "Serververbindung wird geprüft …";
        try
        {
            // Uses the pinned key from BuildServerSettings and passes the current TargetMode
            // alongside.
            var result = await _deploymentService.TestServerAsync(BuildServerSettings(), TargetMode);
            // The service message becomes the status either way; only the dialog icon depends on
            // Succeeded.
            StatusText = result.Message;
            _dialogService.ShowMessage(
                "Serververbindung",
                result.Message,
                result.Succeeded ? DialogIcon.Success : DialogIcon.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void BrowsePublishFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Lokales Webverzeichnis auswählen"
        };

        // ShowDialog returns bool?; a cancel or null result keeps the previous folder.
        if (dialog.ShowDialog() == true)
            LocalPublishFolder = dialog.FolderName;
    }

    private void BrowsePrivateKey()
    {
        // CheckFileExists makes the dialog accept only an existing file as the key path.
        var dialog = new OpenFileDialog
        {
            Title = "Private SSH-Schlüsseldatei auswählen",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() == true)
            PrivateKeyPath = dialog.FileName;
    }

    private async Task DeployAsync()
    {
        IsBusy = true;
        ProgressPercent = 0;
        StatusText = "Deployment wird gestartet …";
        // Cleared before the await, so the previous run's output disappears as soon as the
        // deployment starts.
        Messages.Clear();
        FollowUpCommands.Clear();
        try
        {
            // Progress<T> posts each report to the synchronization context captured here, so the
            // bound properties are updated on the UI thread; a report with Percent 40 moves the
            // bar to 40.
            var progress = new Progress<DeploymentProgress>(report =>
            {
                ProgressPercent = report.Percent;
                StatusText = $"{report.Step}: {report.Message}";
            });
            // The profile is built once from the inputs at this moment; later edits do not affect
            // the running deployment.
            var result = await _deploymentService.DeployAsync(BuildProfile(), progress);

            foreach (var message in result.Messages)
                Messages.Add(message);
            foreach (var command in result.FollowUpCommands)
                FollowUpCommands.Add(command);

            // The service may publish to another folder than the one entered; that folder is kept
            // and saved for the next deployment.
            if (!string.IsNullOrWhiteSpace(result.EffectiveRemoteTargetFolder))
                RemoteTargetFolder = result.EffectiveRemoteTargetFolder;
            // Runs before the Succeeded check, so the inputs and any adjusted target folder are
            // saved even after a failed deployment.
            SaveSettings();

            // After a failure the callback is not invoked and the current web API address is left
            // unchanged.
            if (!result.Succeeded)
            {
                StatusText = "Deployment fehlgeschlagen.";
                _dialogService.ShowMessage(
                    "Deployment",
                    string.Join(Environment.NewLine, result.Messages),
                    DialogIcon.Error);
                return;
            }

            StatusText = "Deployment abgeschlossen.";
            _dialogService.ShowMessage(
                "Deployment",
                "Die Webanwendung wurde veröffentlicht. Die Ersteinrichtung erfolgt jetzt im Web-Setup.",
                DialogIcon.Success,
                DialogButtons.Ok,
                string.Join(Environment.NewLine, result.Messages.Concat(result.FollowUpCommands)));
            // Awaited inside the try block, so IsBusy stays true until the callback finishes, and
            // an exception from the callback reaches the command's handler.
            await _deploymentSucceeded(result.SetupUrl);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private DeploymentProfile BuildProfile()
    {
        // Null text inputs become empty strings; AspNetCoreUrls and LetsEncryptEmail are passed
        // unchanged.
        return new DeploymentProfile
        {
            Server = BuildServerSettings(),
            Application = new ApplicationDeploymentSettings
            {
                TargetMode = TargetMode,
                LocalPublishFolder = LocalPublishFolder ?? string.Empty,
                RemoteTargetFolder = RemoteTargetFolder ?? string.Empty,
                PublicUrl = PublicUrl ?? string.Empty,
                AspNetCoreUrls = AspNetCoreUrls,
                ConfigureLetsEncrypt = ConfigureLetsEncrypt,
                LetsEncryptEmail = LetsEncryptEmail
            }
        };
    }

    /// <summary>
    /// Only the fields of the chosen authentication type are handed on; the others stay null.
    /// </summary>
    private ServerConnectionSettings BuildServerSettings()
    {
        // Decides which secrets go to the service: the password for password login, or the key
        // path and passphrase for key login.
        var usesKey = AuthenticationType == DeploymentAuthenticationType.PrivateKey;
        return new ServerConnectionSettings
        {
            Host = ServerHost?.Trim() ?? string.Empty,
            Port = ServerPort,
            UserName = ServerUserName?.Trim() ?? string.Empty,
            AuthenticationType = AuthenticationType,
            Password = usesKey ? null : ServerPassword,
            PrivateKeyPath = usesKey ? PrivateKeyPath : null,
            PrivateKeyPassphrase = usesKey ? PrivateKeyPassphrase : null,
            ExpectedHostKeySha256 = ExpectedHostKeySha256?.Trim()
        };
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter writes one field and
    /// notifies under its own name.
    /// </summary>
    private void Set<T>(T value, Action<T> assign, [CallerMemberName] string? propertyName = null)
    {
        assign(value);
        OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// The dialog shows the short message, and the full exception text, including the stack trace,
    /// goes in as details.
    /// </summary>
    private void ShowException(Exception exception)
    {
        StatusText = "Vorgang fehlgeschlagen.";
        _dialogService.ShowMessage(
            "Deployment-Wizard",
            exception.Message,
            DialogIcon.Error,
            details: exception.ToString());
    }
}
