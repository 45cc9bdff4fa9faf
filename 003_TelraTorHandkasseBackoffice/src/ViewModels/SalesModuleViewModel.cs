/*
 * Presents the sale list held by a shared SalesPaymentsViewModel through a filtered view, narrowed
 * by year, status and free-text search. Every filter change, collection change, activation and
 * refresh re-runs the filter and announces StatusText again, because that text counts the visible
 * rows. The selection, the core's status text and the CRUD commands are passed straight through to
 * the core, and its change notifications are forwarded under this class's property names.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed class SalesModuleViewModel : ObservableObject, IAsyncActivatable
{
    private readonly SalesPaymentsViewModel _core;
    private string _searchText = string.Empty;
    private string _selectedStatus = "Alle";
    private int _selectedYear = DateTime.Today.Year;

    public IReadOnlyList<string> StatusOptions { get; } = ["Alle", "Offen", "Teilbezahlt", "Bezahlt", "Storniert"];

    /// <summary>
    /// One entry per year from 2000 up to the current year, newest first; for 2025 the count is
    /// 2025 - 1999 = 26 years.
    /// </summary>
    public IReadOnlyList<int> Years { get; } = Enumerable.Range(2000, DateTime.Today.Year - 1999).Reverse().ToArray();

    public SalesModuleViewModel(SalesPaymentsViewModel core)
    {
        _core = core;
        // GetDefaultView returns the one default view shared by every binding to this collection,
        // so this filter also affects other default-view bindings to the same list.
        SalesView = CollectionViewSource.GetDefaultView(_core.Sales);
        SalesView.Filter = FilterSale;
        _core.Sales.CollectionChanged += Sales_CollectionChanged;
        // Relays the core's notifications under this class's property names, so bindings here
        // update when the core changes its selection or status.
        _core.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SalesPaymentsViewModel.SelectedSale))
            {
                OnPropertyChanged(nameof(SelectedSale));
            }

            if (e.PropertyName == nameof(SalesPaymentsViewModel.SalesStatusText))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        };

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    public ICollectionView SalesView { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                SalesView.Refresh();
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public string SelectedStatus
    {
        get => _selectedStatus;
        set
        {
            if (SetProperty(ref _selectedStatus, value))
            {
                SalesView.Refresh();
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public int SelectedYear
    {
        get => _selectedYear;
        set
        {
            if (SetProperty(ref _selectedYear, value))
            {
                SalesView.Refresh();
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public SaleDto? SelectedSale
    {
        get => _core.SelectedSale;
        set
        {
            // The change notification is raised even when the value is unchanged, and the core's
            // own notification is forwarded as well.
            _core.SelectedSale = value;
            OnPropertyChanged(nameof(SelectedSale));
        }
    }

    /// <summary>
    /// The visible count comes from enumerating the filtered view, for example "3 von 12 Verkäufen"
    /// when the filters leave three of twelve sales.
    /// </summary>
    public string StatusText => $"{SalesView.Cast<object>().Count()} von {_core.Sales.Count} Verkäufen · {_core.SalesStatusText}";

    public ICommand RefreshCommand { get; }

    public ICommand NewCommand => _core.NewSaleCommand;

    public ICommand EditCommand => _core.EditSaleCommand;

    public ICommand DeleteCommand => _core.DeleteSaleCommand;

    public ICommand SendPaymentReminderCommand => _core.SendPaymentReminderCommand;

    public async Task ActivateAsync()
    {
        await _core.ActivateAsync();
        SalesView.Refresh();
        OnPropertyChanged(nameof(StatusText));
    }

    private async Task RefreshAsync()
    {
        await _core.RefreshAsync();
        SalesView.Refresh();
        OnPropertyChanged(nameof(StatusText));
    }

    private bool FilterSale(object item)
    {
        if (item is not SaleDto sale)
        {
            return false;
        }

        // The year is taken from SaleDateSort, so a sale outside the selected year is hidden
        // whatever the other filters say.
        if (sale.SaleDateSort.Year != SelectedYear)
        {
            return false;
        }

        // "Alle" turns off the status filter; any other choice must equal the sale's status text,
        // ignoring case.
        if (!string.Equals(SelectedStatus, "Alle", StringComparison.Ordinal))
        {
            if (!string.Equals(sale.StatusText, SelectedStatus, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // The search text is trimmed, so input of only spaces shows every sale that passed the
        // year and status checks.
        string query = SearchText.Trim();
        if (query.Length == 0)
        {
            return true;
        }

        // A match in any of the five text fields keeps the sale.
        return Contains(sale.SaleNumber, query)
            || Contains(sale.DisplayMemberName, query)
            || Contains(sale.ItemSummary, query)
            || Contains(sale.Notes, query)
            || Contains(sale.StatusText, query);
    }

    private static bool Contains(string? value, string query)
    {
        // Null or blank fields never match, and the comparison ignores case under the current
        // culture.
        return !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.CurrentCultureIgnoreCase);
    }

    private void Sales_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        SalesView.Refresh();
        OnPropertyChanged(nameof(StatusText));
    }
}
