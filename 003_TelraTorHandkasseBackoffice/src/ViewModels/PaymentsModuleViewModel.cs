/*
 * Presents the payments held by a shared SalesPaymentsViewModel as a list filtered by year, status
 * and search text. Loading, selection, the create, edit and delete commands and the status text
 * all come from that core object. This class adds the filter, a visible-count prefix and a refresh
 * step after loading. Collection changes and core property notifications re-run the filter or
 * re-raise this class's matching properties, so bindings here stay in step with the core.
 */
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed class PaymentsModuleViewModel : ObservableObject, IAsyncActivatable
{
    private readonly SalesPaymentsViewModel _core;
    private string _searchText = string.Empty;
    private string _selectedStatus = "Alle";
    /// <summary>
    /// Starts at the current year, so only this year's payments are visible at first.
    /// </summary>
    private int _selectedYear = DateTime.Today.Year;

    public PaymentsModuleViewModel(SalesPaymentsViewModel core)
    {
        _core = core;
        // This is the default view of the core's collection, so any other binding that uses
        // _core.Payments directly sees the same filter.
        PaymentsView = CollectionViewSource.GetDefaultView(_core.Payments);
        PaymentsView.Filter = FilterPayment;
        _core.Payments.CollectionChanged += Payments_CollectionChanged;
        // The core's change notifications are renamed into this class's property names, so
        // bindings to SelectedPayment and StatusText update here.
        _core.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SalesPaymentsViewModel.SelectedPayment))
            {
                OnPropertyChanged(nameof(SelectedPayment));
            }
            if (e.PropertyName == nameof(SalesPaymentsViewModel.PaymentsStatusText))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        };

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    public ICollectionView PaymentsView { get; }
    public IReadOnlyList<string> StatusOptions { get; } = ["Alle", "Gebucht", "Offen", "Storniert", "Rückgebucht", "Erstattet"];
    /// <summary>
    /// Lists years from the current year back down to 2000; in 2025, the count is 2025 − 1999 = 26,
    /// running from 2025 to 2000.
    /// </summary>
    public IReadOnlyList<int> Years { get; } = Enumerable.Range(2000, DateTime.Today.Year - 1999).Reverse().ToArray();

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                PaymentsView.Refresh();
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
                PaymentsView.Refresh();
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
                PaymentsView.Refresh();
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public PaymentDto? SelectedPayment
    {
        get => _core.SelectedPayment;
        set
        {
            _core.SelectedPayment = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Combines the filtered count, the unfiltered total and the core's own payment status text.
    /// </summary>
    public string StatusText => $"{PaymentsView.Cast<object>().Count()} von {_core.Payments.Count} Zahlungen · {_core.PaymentsStatusText}";

    public ICommand RefreshCommand { get; }
    public ICommand NewCommand => _core.NewPaymentCommand;
    public ICommand EditCommand => _core.EditPaymentCommand;
    public ICommand DeleteCommand => _core.DeletePaymentCommand;

    /// <summary>
    /// The view is refreshed after the core finishes loading, because the filter must run against
    /// the loaded items.
    /// </summary>
    public async Task ActivateAsync()
    {
        await _core.ActivateAsync();
        PaymentsView.Refresh();
        OnPropertyChanged(nameof(StatusText));
    }

    private async Task RefreshAsync()
    {
        await _core.RefreshAsync();
        PaymentsView.Refresh();
        OnPropertyChanged(nameof(StatusText));
    }

    private bool FilterPayment(object item)
    {
        if (item is not PaymentDto payment)
        {
            return false;
        }
        // Filtering by the year of PaymentDateSort happens first, so payments from other years are
        // hidden regardless of status or search text.
        if (payment.PaymentDateSort.Year != SelectedYear)
        {
            return false;
        }
        // "Alle" disables the status filter. Any other choice must equal the payment's StatusText,
        // ignoring case.
        if (!string.Equals(SelectedStatus, "Alle", StringComparison.Ordinal) &&
            !string.Equals(payment.StatusText, SelectedStatus, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A blank query accepts every payment that passed the year and status checks. Otherwise
        // any of eight text fields may contain the query.
        var query = SearchText.Trim();
        if (query.Length == 0)
        {
            return true;
        }

        return Contains(payment.DisplayMemberName, query) ||
               Contains(payment.DisplaySaleItems, query) ||
               Contains(payment.DisplaySaleNumbers, query) ||
               Contains(payment.MethodText, query) ||
               Contains(payment.StatusText, query) ||
               Contains(payment.Notes, query) ||
               Contains(payment.ExternalTransactionId, query) ||
               Contains(payment.ReferenceText, query);
    }

    private static bool Contains(string? value, string query)
        => !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Any change to the core's collection, such as a clear or an add during reload, re-runs the
    /// filter and updates the count text.
    /// </summary>
    private void Payments_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        PaymentsView.Refresh();
        OnPropertyChanged(nameof(StatusText));
    }
}
