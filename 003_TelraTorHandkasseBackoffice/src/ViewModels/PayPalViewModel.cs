/*
 * Lets the user load PayPal transactions for a date range and import one as a payment, optionally
 * linked to an open sale. LoadTransactionsAsync always reloads the open sales first, so the sale
 * picker is current before the transaction list is replaced and a transaction is auto-selected.
 * Selecting a transaction preselects the matching sale option, and ImportSelectedAsync sends the
 * transaction together with that sale. After an import the list is reloaded so each row's imported
 * state comes from the API. Errors raised inside the three commands reach ShowException as an
 * error dialog instead of propagating.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.Dialogs;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed class PayPalViewModel : ObservableObject, IAsyncActivatable
{
    private readonly IHandkasseApiClient _apiClient;
    private readonly IDialogService _dialogService;
    private PayPalTransactionDto? _selectedTransaction;
    private SaleSelectionOption? _selectedSale;
    private string _statusText = "Bereit";
    /// <summary>
    /// The default range is the last 30 days up to and including today.
    /// </summary>
    private DateTime? _fromDate = DateTime.Today.AddDays(-30);
    private DateTime? _toDate = DateTime.Today;

    public ObservableCollection<PayPalTransactionDto> Transactions { get; } = [];

    public ObservableCollection<SaleSelectionOption> SaleOptions { get; } = [];

    public PayPalViewModel(IHandkasseApiClient apiClient, IDialogService dialogService)
    {
        _apiClient = apiClient;
        _dialogService = dialogService;

        LoadTransactionsCommand = new AsyncRelayCommand(LoadTransactionsAsync, exceptionHandler: ShowException);
        // The import command is enabled only while the selected transaction is importable and not
        // yet imported; the SelectedTransaction setter forces WPF to re-evaluate this.
        ImportTransactionCommand = new AsyncRelayCommand(
            ImportSelectedAsync,
            () => SelectedTransaction is { CanImport: true, IsImported: false },
            ShowException);
        RefreshOpenSalesCommand = new AsyncRelayCommand(LoadOpenSalesAsync, exceptionHandler: ShowException);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public DateTime? FromDate
    {
        get => _fromDate;
        set => SetProperty(ref _fromDate, value);
    }

    public DateTime? ToDate
    {
        get => _toDate;
        set => SetProperty(ref _toDate, value);
    }

    public PayPalTransactionDto? SelectedTransaction
    {
        get => _selectedTransaction;
        set
        {
            // SetProperty returns false when the value is unchanged, so the sale preselection
            // below runs only on a real selection change.
            if (!SetProperty(ref _selectedTransaction, value))
            {
                return;
            }

            // Picks the sale the API suggests. If that sale is not among the open options, or
            // nothing is suggested, it falls back to the first option, which after
            // LoadOpenSalesAsync is the no-sale entry.
            if (value?.SuggestedSaleId is { } saleId)
            {
                SelectedSale = SaleOptions.FirstOrDefault(x => x.Sale?.Id == saleId) ?? SaleOptions.FirstOrDefault();
            }
            else
            {
                SelectedSale = SaleOptions.FirstOrDefault();
            }

            CommandManager.InvalidateRequerySuggested();
        }
    }

    public SaleSelectionOption? SelectedSale
    {
        get => _selectedSale;
        set => SetProperty(ref _selectedSale, value);
    }

    public ICommand LoadTransactionsCommand { get; }

    public ICommand ImportTransactionCommand { get; }

    public ICommand RefreshOpenSalesCommand { get; }

    /// <summary>
    /// Only the sale options are loaded on activation; transactions wait for an explicit load, so
    /// the hint text is set only while the list is still empty.
    /// </summary>
    public async Task ActivateAsync()
    {
        await LoadOpenSalesAsync();
        if (Transactions.Count == 0)
        {
            StatusText = "Zeitraum wählen und PayPal-Transaktionen laden.";
        }
    }

    private async Task LoadTransactionsAsync()
    {
        // A missing bound or a start after the end throws, and the command's handler shows this
        // message as an error dialog.
        if (FromDate is null || ToDate is null || FromDate > ToDate)
        {
            throw new InvalidOperationException("Bitte einen gültigen PayPal-Zeitraum auswählen.");
        }

        StatusText = "PayPal-Transaktionen werden geladen …";
        // Refreshing sales before assigning SelectedTransaction matters because that setter looks
        // up the suggested sale in SaleOptions.
        await LoadOpenSalesAsync();

        IReadOnlyList<PayPalTransactionDto> transactions = await _apiClient.GetPayPalTransactionsAsync(
            new PayPalTransactionQuery
            {
                FromDate = FromDate.Value.ToString("yyyy-MM-dd"),
                ToDate = ToDate.Value.ToString("yyyy-MM-dd")
            });

        Transactions.Clear();
        foreach (PayPalTransactionDto transaction in transactions)
        {
            Transactions.Add(transaction);
        }

        // Prefers the first transaction that can still be imported and falls back to the first
        // row. With an empty list the selection becomes null and the status reads 0 of 0.
        SelectedTransaction = Transactions.FirstOrDefault(x => !x.IsImported && x.CanImport)
            ?? Transactions.FirstOrDefault();
        StatusText = $"{Transactions.Count} Transaktionen geladen · {Transactions.Count(x => !x.IsImported && x.CanImport)} übernehmbar";
    }

    private async Task LoadOpenSalesAsync()
    {
        // The option list always starts with a null-sale entry, so a payment can be imported
        // without linking it to a sale.
        IReadOnlyList<SaleDto> sales = await _apiClient.GetSalesAsync();

        SaleOptions.Clear();
        SaleOptions.Add(new SaleSelectionOption(null, "– ohne Verkaufszuordnung –"));

        // Balances of 0.004 or less count as settled, so sub-cent rounding remainders do not list
        // a sale as open: 0.004 is dropped and 0.01 is kept. Cancelled sales are excluded in any
        // letter case, and the rest are ordered by date, then by number.
        foreach (SaleDto sale in sales
            .Where(x => x.OpenAmount > 0.004m && !string.Equals(x.Status, "Cancelled", StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.SaleDate)
            .ThenBy(x => x.SaleNumber))
        {
            // The item summary is preferred as the label, with the sale number used when the
            // summary is blank.
            string display = string.IsNullOrWhiteSpace(sale.ItemSummary)
                ? sale.SaleNumber
                : sale.ItemSummary;

            SaleOptions.Add(new SaleSelectionOption(sale, $"{display} · {sale.DisplayMemberName} · offen {sale.OpenAmountText}"));
        }
    }

    private async Task ImportSelectedAsync()
    {
        PayPalTransactionDto transaction = SelectedTransaction ?? throw new InvalidOperationException("Bitte eine PayPal-Transaktion auswählen.");

        // Repeats the command's enable condition and uses the API's import hint as the message
        // when there is one.
        if (!transaction.CanImport || transaction.IsImported)
        {
            throw new InvalidOperationException(transaction.ImportHint ?? "Diese PayPal-Transaktion kann nicht übernommen werden.");
        }

        PaymentDto result = await _apiClient.ImportPayPalTransactionAsync(new PayPalImportRequest
        {
            TransactionId = transaction.TransactionId,
            PaymentDate = DateOnlyFromTransaction(transaction.OccurredAt),
            Amount = transaction.Amount,
            Currency = transaction.Currency,
            PayerName = transaction.PayerName,
            PayerEmail = transaction.PayerEmail,
            ReferenceText = transaction.Reference,
            SaleId = SelectedSale?.Sale?.Id,
            MemberId = SelectedSale?.Sale?.MemberId ?? transaction.MemberId
        });

        StatusText = $"PayPal-Transaktion {transaction.TransactionId} als Zahlung {result.AmountText} übernommen.";
        MailDeliveryDto? mail = result.MailDelivery;
        // A warning appears only when the confirmation mail was not sent and its status is not
        // "disabled", so switched-off mailing stays silent.
        if (mail is { Sent: false } && !string.Equals(mail.Status, "disabled", StringComparison.OrdinalIgnoreCase))
        {
            _dialogService.ShowMessage(
                "Zahlungsbestätigung",
                "Die PayPal-Zahlung wurde übernommen, aber die E-Mail nicht versendet.\n\n" + mail.Message,
                DialogIcon.Warning,
                DialogButtons.Ok,
                null);
        }
        // Reloading marks the transaction as imported and moves the selection to the next
        // importable one.
        await LoadTransactionsAsync();
    }

    /// <summary>
    /// Reduces the transaction timestamp to a local calendar date. An offset-aware value is
    /// converted to local time first, so a late-evening UTC time can become the next day in a zone
    /// ahead of UTC. An unparseable value falls back to today.
    /// </summary>
    private static string DateOnlyFromTransaction(string value)
    {
        if (DateTimeOffset.TryParse(value, out DateTimeOffset parsed))
        {
            return parsed.LocalDateTime.ToString("yyyy-MM-dd");
        }

        if (DateTime.TryParse(value, out DateTime parsedLocal))
        {
            return parsedLocal.ToString("yyyy-MM-dd");
        }

        return DateTime.Today.ToString("yyyy-MM-dd");
    }

    private void ShowException(Exception exception)
    {
        // The short message is the dialog text, and the full exception string goes into the
        // details.
        _dialogService.ShowMessage("PayPal", exception.Message, DialogIcon.Error, DialogButtons.Ok, exception.ToString());
    }
}

public sealed class PlaceholderViewModel
{
    public PlaceholderViewModel(
        string title,
        string description,
        string glyph,
        string primaryActionText,
        string plannedScope,
        IDialogService dialogService)
    {
        Title = title;
        Description = description;
        Glyph = glyph;
        PrimaryActionText = primaryActionText;
        PlannedScope = plannedScope;
        // The action needs no API call; it shows a fixed information message with the scope text
        // as details.
        PrimaryActionCommand = new RelayCommand(() =>
            dialogService.ShowMessage(
                title,
                "Die Oberfläche ist im Grundgerüst vorgesehen und wird mit der Web-API verbunden, sobald deren Verwaltungsendpunkte feststehen.",
                DialogIcon.Information,
                DialogButtons.Ok,
                plannedScope));
    }

    public string Title { get; }

    public string Description { get; }

    public string Glyph { get; }

    public string PrimaryActionText { get; }

    public string PlannedScope { get; }

    public ICommand PrimaryActionCommand { get; }
}
