/*
 * Loads sales statistics for one year and scales the revenue of months, top articles and top
 * members into bar percentages for display. Data is fetched once on the first activation and again
 * whenever LoadCommand runs, using whatever year is selected. Load failures go to ShowException,
 * which shows a fixed message with the exception message as details.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.Dialogs;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed class StatisticsViewModel : ObservableObject, IAsyncActivatable
{
    private readonly IHandkasseApiClient _apiClient;
    private readonly IDialogService _dialogService;
    private StatisticsDto? _report;
    private bool _isLoaded;
    private int _selectedYear = DateTime.Today.Year;
    private string _statusText = "Noch nicht geladen";

    public StatisticsViewModel(IHandkasseApiClient apiClient, IDialogService dialogService)
    {
        _apiClient = apiClient;
        _dialogService = dialogService;
        // Offers the current year and the seven before it, newest first: in year Y the list runs
        // Y, Y-1 … Y-7.
        Years = new ObservableCollection<int>(Enumerable.Range(DateTime.Today.Year - 7, 8).Reverse());
        LoadCommand = new AsyncRelayCommand(LoadAsync, exceptionHandler: ShowException);
    }

    public ObservableCollection<int> Years { get; }
    public int SelectedYear { get => _selectedYear; set => SetProperty(ref _selectedYear, value); }

    public StatisticsDto? Report
    {
        get => _report;
        private set => SetProperty(ref _report, value);
    }

    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    public ICommand LoadCommand { get; }

    public async Task ActivateAsync()
    {
        // _isLoaded is set only after a successful load, so a failed load is retried on the next
        // activation; changing SelectedYear alone does not trigger a reload.
        if (!_isLoaded) await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var report = await _apiClient.GetStatisticsAsync(SelectedYear);
        NormalizeBars(report.Months, item => item.Revenue, (item, value) => item.BarPercent = value);
        NormalizeBars(report.TopArticles, item => item.Revenue, (item, value) => item.BarPercent = value);
        NormalizeBars(report.TopMembers, item => item.Revenue, (item, value) => item.BarPercent = value);
        Report = report;
        StatusText = $"Statistik für {SelectedYear} · {Report.SaleCount} Verkäufe";
        _isLoaded = true;
    }

    /// <summary>
    /// Scales each list to its own maximum: revenues 50, 200 and 0 become 25, 100 and 0; an empty
    /// list or a maximum of zero or less sets every bar to 0.
    /// </summary>
    private static void NormalizeBars<T>(IReadOnlyList<T> items, Func<T, decimal> value, Action<T, double> set)
    {
        var maximum = items.Count == 0 ? 0m : items.Max(value);
        foreach (var item in items)
            set(item, maximum <= 0m ? 0d : (double)(value(item) / maximum * 100m));
    }

    private void ShowException(Exception exception)
    {
        _dialogService.ShowMessage("Statistik",
            "Die Verkaufsstatistik konnte nicht geladen werden.",
            icon: DialogIcon.Error,
            details: exception.Message);
    }
}
