/*
 * Loads a cash book report from the Web API for a chosen year and either the whole year or one
 * quarter. It shows the report's journal lines and exports the loaded report to PDF or Excel
 * through the export service. Changing the year or period clears the loaded report. Once a load
 * has succeeded, such changes reload automatically; before that they only clear. LoadAsync fills
 * Entries and Report together, and setting Report is what enables both exports. Selecting a line
 * that has a payment id lets OpenEntryCommand pass that id to a callback supplied by the caller.
 */
using System.Collections.ObjectModel;
using System.IO;
using TelraTor.Handkasse.Backoffice.Dialogs;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;
using Microsoft.Win32;
using System.Windows.Input;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

/// <summary>
/// Kassenbuch-Auswertung je Jahr oder Quartal mit Export als PDF oder Excel-Datei.
/// </summary>
public sealed class CashBookReportViewModel : ObservableObject, IAsyncActivatable
{
    private readonly IHandkasseApiClient _apiClient;
    private readonly ICashBookExportService _exportService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Callback supplied by the owner that opens a payment by id; this class only passes the id on.
    /// </summary>
    private readonly Func<long, Task> _openPaymentAsync;
    private CashBookPeriodOption _selectedPeriod;
    private CashBookReportDto? _report;
    private CashBookJournalLine? _selectedEntry;
    /// <summary>
    /// Set after the first successful load; until then, selection changes do not start loads.
    /// </summary>
    private bool _hasLoaded;
    private int _selectedYear = DateTime.Today.Year;
    private string _statusText = "Bitte Zeitraum auswählen und Auswertung laden.";

    /// <summary>
    /// Gibt Entries zurück.
    /// </summary>
    public ObservableCollection<CashBookJournalLine> Entries { get; } = [];

    /// <summary>
    /// Initialisiert den Backoffice-Bereich.
    /// </summary>
    public CashBookReportViewModel(
        IHandkasseApiClient apiClient,
        ICashBookExportService exportService,
        IDialogService dialogService,
        Func<long, Task> openPaymentAsync)
    {
        _apiClient = apiClient;
        _exportService = exportService;
        _dialogService = dialogService;
        _openPaymentAsync = openPaymentAsync;
        // For a current year Y this yields Y+1 down to Y−10, twelve years, newest first.
        Years = Enumerable.Range(DateTime.Today.Year - 10, 12).Reverse().ToArray();
        // Value 0 asks for the whole year and 1 to 4 for a quarter; it is sent as the period
        // argument of the report request.
        Periods =
        [
            new CashBookPeriodOption(0, "Gesamtjahr"),
            new CashBookPeriodOption(1, "1. Quartal"),
            new CashBookPeriodOption(2, "2. Quartal"),
            new CashBookPeriodOption(3, "3. Quartal"),
            new CashBookPeriodOption(4, "4. Quartal")
        ];
        _selectedPeriod = Periods[0];

        // LoadCommand has no CanExecute condition of its own.
        LoadCommand = new AsyncRelayCommand(LoadAsync, null, ShowException);
        ExportPdfCommand = new AsyncRelayCommand(ExportPdfAsync, () => Report is not null, ShowException);
        ExportExcelCommand = new AsyncRelayCommand(ExportExcelAsync, () => Report is not null, ShowException);
        // Needs a selected line with a payment id; lines without one cannot be opened.
        OpenEntryCommand = new AsyncRelayCommand(OpenEntryAsync, () => SelectedEntry?.PaymentId.HasValue == true, ShowException);
    }

    /// <summary>
    /// Gibt Jahrgänge zurück.
    /// </summary>
    public IReadOnlyList<int> Years { get; }

    /// <summary>
    /// Gibt den Zeitraum zurück.
    /// </summary>
    public IReadOnlyList<CashBookPeriodOption> Periods { get; }

    /// <summary>
    /// Lädt die Daten.
    /// </summary>
    public ICommand LoadCommand { get; }

    /// <summary>
    /// Exportiert die PDF.
    /// </summary>
    public ICommand ExportPdfCommand { get; }

    /// <summary>
    /// Exportiert die Excel.
    /// </summary>
    public ICommand ExportExcelCommand { get; }

    /// <summary>
    /// Gibt OpenEntry zurück.
    /// </summary>
    public ICommand OpenEntryCommand { get; }

    /// <summary>
    /// Gibt SelectedEntry zurück oder setzt ihn.
    /// </summary>
    public CashBookJournalLine? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            if (SetProperty(ref _selectedEntry, value))
            {
                // The open command depends on the selection, so WPF must query it again.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Gibt SelectedYear zurück oder setzt ihn.
    /// </summary>
    public int SelectedYear
    {
        get => _selectedYear;
        set
        {
            if (SetProperty(ref _selectedYear, value))
            {
                ReloadSelectedPeriod();
            }
        }
    }

    /// <summary>
    /// Gibt SelectedPeriod zurück oder setzt ihn.
    /// </summary>
    public CashBookPeriodOption SelectedPeriod
    {
        get => _selectedPeriod;
        set
        {
            // A null pushed by the bound selector is ignored, which keeps the period non-null for
            // LoadAsync, which reads its Value.
            if (value is not null && SetProperty(ref _selectedPeriod, value))
            {
                ReloadSelectedPeriod();
            }
        }
    }

    /// <summary>
    /// Gibt Report zurück.
    /// </summary>
    public CashBookReportDto? Report
    {
        get => _report;
        private set
        {
            if (!SetProperty(ref _report, value))
            {
                return;
            }

            // HasReport is computed, so its change must be raised by hand, and the requery enables
            // or disables both exports.
            OnPropertyChanged(nameof(HasReport));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Ruft HasReport ab.
    /// </summary>
    public bool HasReport => Report is not null;

    /// <summary>
    /// Gibt StatusText zurück.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Aktiviert den aktuellen Zustand.
    /// </summary>
    public Task ActivateAsync() => LoadAsync();

    /// <summary>
    /// Errors reach ShowException; Entries and Report are only replaced after the fetch succeeds,
    /// so a failure leaves the cleared state. A result for a year or period that is no longer
    /// selected is dropped, and the selected one is loaded instead.
    /// </summary>
    private async Task LoadAsync()
    {
        StatusText = "Kassenbuch wird geladen …";
        // Year and period are captured before the await so the result can be checked against the
        // selection afterwards.
        var year = SelectedYear;
        var period = SelectedPeriod;
        var report = await _apiClient.GetCashBookReportAsync(year, period.Value);
        // Record equality compares the period options by Value and Name.
        if (year != SelectedYear || period != SelectedPeriod)
        {
            // Loads again with whatever is selected now; this repeats until a result arrives that
            // still matches the selection.
            await LoadAsync();
            return;
        }

        // Entries shows JournalItems, while the status counts come from Items and PayPalItems, so
        // the grid row count and the status numbers need not match.
        Entries.Clear();
        foreach (var line in report.JournalItems)
        {
            Entries.Add(line);
        }

        Report = report;
        _hasLoaded = true;
        StatusText = $"{report.Items.Count} Barbuchungen · {report.PayPalItems.Count} PayPal-Einträge · {report.PeriodLabel}";
    }

    private Task ExportPdfAsync()
    {
        // CanExecute also requires a report; this guard covers calls made without that check.
        if (Report is null)
        {
            return Task.CompletedTask;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Zahlungsjournal als PDF exportieren",
            Filter = "PDF-Dateien (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            FileName = BuildFileName("pdf")
        };

        if (dialog.ShowDialog() != true)
        {
            return Task.CompletedTask;
        }

        // The export call completes before the method returns, and the completed task only fits
        // the method to AsyncRelayCommand.
        _exportService.ExportPdf(dialog.FileName, Report);
        StatusText = $"PDF gespeichert: {Path.GetFileName(dialog.FileName)}";
        return Task.CompletedTask;
    }

    private Task OpenEntryAsync()
        => SelectedEntry?.PaymentId is { } paymentId
            ? _openPaymentAsync(paymentId)
            : Task.CompletedTask;

    private Task ExportExcelAsync()
    {
        if (Report is null)
        {
            return Task.CompletedTask;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Zahlungsjournal als Excel-Datei exportieren",
            Filter = "Excel-Arbeitsmappen (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            FileName = BuildFileName("xlsx")
        };

        if (dialog.ShowDialog() != true)
        {
            return Task.CompletedTask;
        }

        // Uses the loaded Report, which matches the current selection because any selection change
        // clears it.
        _exportService.ExportExcel(dialog.FileName, Report);
        StatusText = $"Excel-Datei gespeichert: {Path.GetFileName(dialog.FileName)}";
        return Task.CompletedTask;
    }

    private string BuildFileName(string extension)
    {
        // Quarter 0 gives "Jahr", otherwise "Q3" and similar, e.g.
        // TelraTor.Handkasse_Kassenbuch_2024_Q3.pdf.
        var quarter = Report?.Quarter == 0 ? "Jahr" : $"Q{Report?.Quarter}";
        // Year and quarter come from the loaded Report rather than from the selectors.
        return $"TelraTor.Handkasse_Kassenbuch_{Report?.Year}_{quarter}.{extension}";
    }

    private void ClearLoadedReport()
    {
        // Setting Report to null also disables both exports through its setter.
        Report = null;
        Entries.Clear();
        StatusText = "Zeitraum geändert. Bitte Auswertung neu laden.";
    }

    private void ReloadSelectedPeriod()
    {
        ClearLoadedReport();
        // Before the first successful load only clearing happens; afterwards the reload goes
        // through LoadCommand so errors reach ShowException.
        if (_hasLoaded && LoadCommand.CanExecute(null))
        {
            LoadCommand.Execute(null);
        }
    }

    private void ShowException(Exception exception)
    {
        // Report and Entries are left as they are, which after a selection change is the cleared
        // state.
        StatusText = "Auswertung konnte nicht erstellt werden.";
        _dialogService.ShowMessage("Kassenbuch-Auswertung", exception.Message, DialogIcon.Error, details: exception.ToString());
    }
}
