/*
 * Imports and exports CSV data for articles, sales and payments through the API client. Each
 * command picks a file with a WPF file dialog, then either uploads it and shows the server's
 * counts, or downloads the export bytes and writes them to the chosen path. Exceptions from a
 * command go to ShowException, which is passed as each AsyncRelayCommand's error callback, and
 * StatusText reports the latest progress or outcome.
 */
using System.IO;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.Dialogs;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;
using Microsoft.Win32;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed class DataExchangeViewModel : ObservableObject
{
    private readonly IHandkasseApiClient _apiClient;
    private readonly IDialogService _dialogService;
    private string _statusText = "Bereit";

    public DataExchangeViewModel(IHandkasseApiClient apiClient, IDialogService dialogService)
    {
        _apiClient = apiClient;
        _dialogService = dialogService;
        // The first argument is the API target key; the second is the German label used in dialog
        // titles and status text.
        ImportArticlesCommand = new AsyncRelayCommand(() => ImportCsvAsync("articles", "Artikel & Preise"), null, ex => ShowException(ex));
        ExportArticlesCommand = new AsyncRelayCommand(() => ExportCsvAsync("articles", "TelraTor.Handkasse_Artikel-Preise"), null, ex => ShowException(ex));
        ImportSalesCommand = new AsyncRelayCommand(() => ImportCsvAsync("sales", "Verkäufe"), null, ex => ShowException(ex));
        ExportSalesCommand = new AsyncRelayCommand(() => ExportCsvAsync("sales", "TelraTor.Handkasse_Verkaeufe"), null, ex => ShowException(ex));
        ImportPaymentsCommand = new AsyncRelayCommand(() => ImportCsvAsync("payments", "Zahlungen"), null, ex => ShowException(ex));
        ExportPaymentsCommand = new AsyncRelayCommand(() => ExportCsvAsync("payments", "TelraTor.Handkasse_Zahlungen"), null, ex => ShowException(ex));
    }

    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public ICommand ImportArticlesCommand { get; }
    public ICommand ExportArticlesCommand { get; }
    public ICommand ImportSalesCommand { get; }
    public ICommand ExportSalesCommand { get; }
    public ICommand ImportPaymentsCommand { get; }
    public ICommand ExportPaymentsCommand { get; }

    private async Task ImportCsvAsync(string target, string displayName)
    {
        OpenFileDialog dialog = new()
        {
            Title = $"{displayName} aus CSV importieren",
            Filter = "CSV-Dateien (*.csv)|*.csv|Textdateien (*.txt)|*.txt|Alle Dateien (*.*)|*.*"
        };
        // Cancelling the dialog returns without touching the status text or calling the API.
        if (dialog.ShowDialog() != true) return;

        StatusText = $"{displayName}: Import läuft …";
        CsvImportResultDto result = await _apiClient.ImportCsvAsync(target, dialog.FileName);
        StatusText = result.Message;
        // Only the first 50 detail lines go to the dialog, which keeps long error lists readable;
        // with no details the dialog gets null.
        string? details = result.Details.Count == 0 ? null : string.Join(Environment.NewLine, result.Details.Take(50));
        _dialogService.ShowMessage(
            $"CSV-Import – {displayName}",
            $"Neu: {result.Created}\nAktualisiert: {result.Updated}\nÜbersprungen: {result.Skipped}\nFehler: {result.Errors}",
            result.Errors > 0 ? DialogIcon.Warning : DialogIcon.Information,
            DialogButtons.Ok,
            details);
    }

    private async Task ExportCsvAsync(string target, string baseName)
    {
        SaveFileDialog dialog = new()
        {
            Title = $"{baseName} exportieren",
            Filter = "CSV-Dateien (*.csv)|*.csv",
            FileName = $"{baseName}_{DateTime.Today:yyyyMMdd}.csv",
            DefaultExt = ".csv"
        };
        if (dialog.ShowDialog() != true) return;

        byte[] content = await _apiClient.ExportCsvAsync(target);
        // The server's bytes are written unchanged and replace any existing file at the chosen
        // path.
        await File.WriteAllBytesAsync(dialog.FileName, content);
        StatusText = $"CSV-Export gespeichert: {Path.GetFileName(dialog.FileName)}";
    }

    private void ShowException(Exception exception)
    {
        // The short message becomes the dialog text, and the full exception text including the
        // stack trace goes into the details.
        _dialogService.ShowMessage("Import & Export", exception.Message, DialogIcon.Error, details: exception.ToString());
    }
}
