/*
 * Drives the backup and restore screen. It saves a database backup fetched from the Web API to a
 * local file, and sends a chosen local backup file back to replace the server database. Both
 * operations set IsBusy while they run, and every command's CanExecute checks IsBusy, so all three
 * commands are disabled meanwhile. ProgressPercent and StatusText step through fixed stages.
 * Restore needs a file picked through BrowseRestoreFile first and an explicit Yes in a
 * confirmation dialog. Both async operations clean up only in finally blocks and leave error
 * reporting to ShowUnhandledError, which is handed to each async command.
 */
using System.IO;
using Microsoft.Win32;
using TelraTor.Handkasse.Backoffice.Dialogs;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;
using System.Windows.Input;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

/// <summary>
/// ViewModel für Sichern, Zurückspielen und Fortschritt im Backoffice.
/// </summary>
public sealed class BackupRestoreViewModel : ObservableObject
{
    private readonly IHandkasseApiClient _apiClient;
    private readonly IDialogService _dialogService;
    private int _progressPercent;
    private bool _isBusy;
    /// <summary>
    /// Empty until a file is chosen, so File.Exists fails on it and RestoreCommand stays disabled.
    /// </summary>
    private string _restoreFile = string.Empty;
    private string _statusText = "Bereit";

    /// <summary>
    /// Initialisiert den Backoffice-Bereich.
    /// </summary>
    public BackupRestoreViewModel(
        IHandkasseApiClient apiClient,
        IDialogService dialogService)
    {
        _apiClient = apiClient;
        _dialogService = dialogService;

        // The third argument routes failures to ShowUnhandledError.
        CreateBackupCommand = new AsyncRelayCommand(
            CreateBackupAsync,
            () => !IsBusy,
            ShowUnhandledError);

        BrowseRestoreFileCommand = new RelayCommand(
            BrowseRestoreFile,
            () => !IsBusy);

        // Restore also needs the selected file to exist on disk at the time CanExecute is queried.
        RestoreCommand = new AsyncRelayCommand(
            RestoreAsync,
            () => !IsBusy && File.Exists(RestoreFile),
            ShowUnhandledError);
    }

    /// <summary>
    /// Gibt RestoreFile zurück.
    /// </summary>
    public string RestoreFile
    {
        get => _restoreFile;
        private set
        {
            // WPF re-evaluates CanExecute only when told to, so a new path must trigger a requery
            // or RestoreCommand keeps its old enabled state.
            if (SetProperty(ref _restoreFile, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Gibt StatusText zurück.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Gibt ProgressPercent zurück.
    /// </summary>
    public int ProgressPercent
    {
        get => _progressPercent;
        private set => SetProperty(ref _progressPercent, value);
    }

    /// <summary>
    /// Gibt IsBusy zurück.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Requerying on every change disables the buttons when an operation starts and enables
            // them again in the finally blocks.
            if (SetProperty(ref _isBusy, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Erstellt das Backup bauen.
    /// </summary>
    public ICommand CreateBackupCommand { get; }

    /// <summary>
    /// Wählt die Sicherungsdatei für die Wiederherstellung aus.
    /// </summary>
    public ICommand BrowseRestoreFileCommand { get; }

    /// <summary>
    /// Stellt die Restore her.
    /// </summary>
    public ICommand RestoreCommand { get; }

    private async Task CreateBackupAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = "TelraTor.Handkasse-Datensicherung speichern",
            Filter = "TelraTor.Handkasse-Sicherung (*.cmhbackup)|*.cmhbackup|Alle Dateien|*.*",
            DefaultExt = ".cmhbackup",
            AddExtension = true,
            FileName = $"TelraTor.Handkasse-{DateTime.Now:yyyy-MM-dd-HHmmss}.cmhbackup"
        };

        // A cancelled or closed dialog returns false or null, and nothing is changed then.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        IsBusy = true;
        // Progress moves in fixed steps of 20, 80 and 100, not by bytes transferred.
        ProgressPercent = 20;
        StatusText = "Datensicherung wird über die Web-API erzeugt …";

        try
        {
            var backupBytes = await _apiClient.DownloadBackupAsync();

            ProgressPercent = 80;
            StatusText = "Sicherungsdatei wird lokal gespeichert …";

            // The whole downloaded backup is written in one call, and File.WriteAllBytesAsync
            // overwrites an existing file at the chosen path.
            await File.WriteAllBytesAsync(dialog.FileName, backupBytes);

            ProgressPercent = 100;
            StatusText = $"Datensicherung gespeichert: {Path.GetFileName(dialog.FileName)}";

            _dialogService.ShowMessage(
                "Datensicherung",
                "Die Datensicherung wurde erfolgreich erstellt.\n\n" +
                dialog.FileName,
                DialogIcon.Success);
        }
        finally
        {
            // Runs on success and failure alike; on failure ShowUnhandledError then also resets
            // progress and status.
            IsBusy = false;
        }
    }

    private void BrowseRestoreFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "TelraTor.Handkasse-Sicherung auswählen",
            Filter = "TelraTor.Handkasse-Sicherung (*.cmhbackup)|*.cmhbackup|Alle Dateien|*.*",
            CheckFileExists = true
        };

        // Only an accepted dialog replaces the selection; cancelling keeps the previously chosen
        // file.
        if (dialog.ShowDialog() == true)
        {
            RestoreFile = dialog.FileName;
            StatusText = $"Ausgewählt: {Path.GetFileName(RestoreFile)}";
        }
    }

    private async Task RestoreAsync()
    {
        // Checked again because the file can vanish after CanExecute was last evaluated.
        if (!File.Exists(RestoreFile))
        {
            _dialogService.ShowMessage(
                "Wiederherstellung",
                "Bitte zuerst eine .cmhbackup-Datei auswählen.",
                DialogIcon.Warning);

            return;
        }

        var confirmation = _dialogService.ShowMessage(
            "Datenbank wiederherstellen",
            "Die aktuelle TelraTor.Handkasse-Datenbank auf dem Webserver wird durch den Inhalt der Sicherung ersetzt. Fortfahren?",
            DialogIcon.Warning,
            DialogButtons.YesNo,
            RestoreFile);

        // Any answer other than Yes cancels without touching the server.
        if (confirmation != DialogResultKind.Yes)
        {
            return;
        }

        IsBusy = true;
        ProgressPercent = 20;
        StatusText = "Sicherungsdatei wird an die Web-API übertragen …";

        try
        {
            // The result supplies the message plus the restored table and row counts shown in the
            // dialog below.
            var result = await _apiClient.RestoreBackupAsync(RestoreFile);

            ProgressPercent = 100;
            StatusText = result.Message;

            _dialogService.ShowMessage(
                "Wiederherstellung",
                $"{result.Message}\n\nTabellen: {result.RestoredTables}\nDatensätze: {result.RestoredRows}",
                DialogIcon.Success);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ShowUnhandledError(Exception exception)
    {
        // Resets the whole display, since a failure can come after progress already reached 20 or
        // 80; the details carry the full exception text including the stack trace.
        IsBusy = false;
        ProgressPercent = 0;
        StatusText = "Vorgang fehlgeschlagen.";

        _dialogService.ShowMessage(
            "Datensicherung",
            exception.Message,
            DialogIcon.Error,
            details: exception.ToString());
    }
}
