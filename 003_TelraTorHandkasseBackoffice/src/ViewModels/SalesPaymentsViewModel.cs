/*
 * Backs a WPF sales-and-payments view whose lists, member choices and article variants come from
 * the Handkasse API client. RefreshAsync fetches sales and payments together, restores the
 * selected rows by id and rebuilds both status lines, and every save or delete ends with it. The
 * editors are modal dialogs that take this instance as DataContext. Each New/Edit method first
 * sets the editing id, then loads the option lists, fills the form properties and opens the
 * dialog. Payments are saved here once the dialog returns true, while sales are saved through
 * TrySaveSaleAsync; an editing id of zero means create, and a positive one means update.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.Dialogs;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed class SalesPaymentsViewModel : ObservableObject, IAsyncActivatable
{
    private readonly IHandkasseApiClient _apiClient;
    private readonly IDialogService _dialogService;

    private int _selectedTabIndex;
    private bool _isLoaded;

    private SaleDto? _selectedSale;
    private PaymentDto? _selectedPayment;
    /// <summary>
    /// Id of the sale open in the editor, or 0 for a new one; it drives the editor title, the
    /// button text and the choice between update and create in SaveSaleAsync.
    /// </summary>
    private long _editingSaleId;
    private long _editingPaymentId;

    private MemberSelectionOption? _selectedSaleMember;
    private SaleVariantOption? _selectedSaleVariant;
    /// <summary>
    /// Every active variant that has at least one price, with its full price list, from the last
    /// LoadSaleVariantOptionsAsync; SaleVariantOptions is rebuilt from it whenever the reference
    /// date changes.
    /// </summary>
    private readonly List<SaleVariantSchedule> _saleVariantSchedules = [];
    private string _saleQuantityText = "1";
    private string _saleNotes = string.Empty;
    private DateTime? _saleDate = DateTime.Today;

    private SaleSelectionOption? _selectedPaymentSale;
    private MemberSelectionOption? _selectedPaymentMember;
    private PaymentMethodOption? _selectedPaymentMethod;
    private string _paymentAmountText = string.Empty;
    private string _paymentExternalId = string.Empty;
    private string _paymentReference = string.Empty;
    private string _paymentNotes = string.Empty;
    private DateTime? _paymentDate = DateTime.Today;
    private string _salesStatusText = "Noch nicht geladen";
    private string _paymentsStatusText = "Noch nicht geladen";

    public ObservableCollection<SaleDto> Sales { get; } = [];

    public ObservableCollection<PaymentDto> Payments { get; } = [];

    public ObservableCollection<MemberSelectionOption> MemberOptions { get; } = [];

    public ObservableCollection<SaleVariantOption> SaleVariantOptions { get; } = [];

    public ObservableCollection<SaleSelectionOption> PaymentSaleOptions { get; } = [];

    public SalesPaymentsViewModel(
        IHandkasseApiClient apiClient,
        IDialogService dialogService)
    {
        _apiClient = apiClient;
        _dialogService = dialogService;

        // Failures in any command go to ShowException, and the commands that act on a selected row
        // can only execute while that selection is set.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, exceptionHandler: ShowException);
        NewSaleCommand = new AsyncRelayCommand(
            NewSaleAsync,
            exceptionHandler: ShowException);

        EditSaleCommand = new AsyncRelayCommand(
            EditSaleAsync,
            () => SelectedSale is not null,
            ShowException);

        DeleteSaleCommand = new AsyncRelayCommand(
            DeleteSaleAsync,
            () => SelectedSale is not null,
            ShowException);

        SendPaymentReminderCommand = new AsyncRelayCommand(
            SendPaymentReminderAsync,
            CanSendPaymentReminder,
            ShowException);

        NewPaymentCommand = new AsyncRelayCommand(
            NewPaymentAsync,
            exceptionHandler: ShowException);

        EditPaymentCommand = new AsyncRelayCommand(
            EditPaymentAsync,
            () => SelectedPayment is not null,
            ShowException);

        DeletePaymentCommand = new AsyncRelayCommand(
            DeletePaymentAsync,
            () => SelectedPayment is not null,
            ShowException);

        // The first value of each option is what the API stores as the method and the second is
        // the German label; index 0 (Cash) is the default for new payments and the fallback when
        // an edited payment's method matches none of them.
        PaymentMethods =
        [
            new PaymentMethodOption("Cash", "Bar"),
            new PaymentMethodOption("BankTransfer", "Überweisung"),
            new PaymentMethodOption("PayPal", "PayPal"),
            new PaymentMethodOption("Card", "Karte"),
            new PaymentMethodOption("Other", "Sonstige")
        ];

        SelectedPaymentMethod = PaymentMethods[0];
    }

    public IReadOnlyList<PaymentMethodOption> PaymentMethods { get; }

    public string SalesStatusText
    {
        get => _salesStatusText;
        private set => SetProperty(ref _salesStatusText, value);
    }

    public string PaymentsStatusText
    {
        get => _paymentsStatusText;
        private set => SetProperty(ref _paymentsStatusText, value);
    }

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => SetProperty(ref _selectedTabIndex, value);
    }

    public SaleDto? SelectedSale
    {
        get => _selectedSale;
        set
        {
            // When SetProperty reports a change, WPF is asked to re-query command state, because
            // the edit, delete and reminder commands depend on SelectedSale.
            if (SetProperty(ref _selectedSale, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public PaymentDto? SelectedPayment
    {
        get => _selectedPayment;
        set
        {
            if (SetProperty(ref _selectedPayment, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Any id of zero or below counts as create mode here and in the three titles below.
    /// </summary>
    public string SaleEditorTitle => _editingSaleId <= 0
        ? "Verkauf erfassen"
        : "Verkauf bearbeiten";

    public string SaleSaveButtonText => _editingSaleId <= 0
        ? "Verkauf buchen"
        : "Änderungen speichern";

    public string PaymentEditorTitle => _editingPaymentId <= 0
        ? "Zahlung erfassen"
        : "Zahlung bearbeiten";

    public string PaymentSaveButtonText => _editingPaymentId <= 0
        ? "Zahlung buchen"
        : "Änderungen speichern";

    public MemberSelectionOption? SelectedSaleMember
    {
        get => _selectedSaleMember;
        set => SetProperty(ref _selectedSaleMember, value);
    }

    public SaleVariantOption? SelectedSaleVariant
    {
        get => _selectedSaleVariant;
        set => SetProperty(ref _selectedSaleVariant, value);
    }

    public string SaleQuantityText
    {
        get => _saleQuantityText;
        set => SetProperty(ref _saleQuantityText, value);
    }

    public string SaleNotes
    {
        get => _saleNotes;
        set => SetProperty(ref _saleNotes, value);
    }

    public DateTime? SaleDate
    {
        get => _saleDate;
        set
        {
            // Re-prices the variant list for the new date, so each variant shows the price valid
            // on that day and variants without one drop out; this is skipped when the date is
            // cleared or no schedules have been loaded yet.
            if (SetProperty(ref _saleDate, value)
                && value.HasValue
                && _saleVariantSchedules.Count > 0)
            {
                RebuildSaleVariantOptions(value.Value);
            }
        }
    }

    public SaleSelectionOption? SelectedPaymentSale
    {
        get => _selectedPaymentSale;
        set
        {
            // An unchanged selection returns early, so picking the same sale again does not
            // overwrite an amount the user has already edited.
            if (!SetProperty(ref _selectedPaymentSale, value))
            {
                return;
            }

            var sale = value?.Sale;

            // Choosing a sale prefills the amount with its open amount, so 12.5 becomes "12,50"
            // under a German culture. The free-payment entry has no Sale and leaves amount and
            // member as they are.
            if (sale is not null)
            {
                PaymentAmountText = sale.OpenAmount
                    .ToString("0.00", CultureInfo.CurrentCulture);

                // If the sale's member is not among the options (only active members are loaded),
                // the first option is used, which is the "no assignment" entry.
                SelectedPaymentMember = MemberOptions.FirstOrDefault(
                    x => x.Id == sale.MemberId)
                    ?? MemberOptions.FirstOrDefault();
            }
        }
    }

    public MemberSelectionOption? SelectedPaymentMember
    {
        get => _selectedPaymentMember;
        set => SetProperty(ref _selectedPaymentMember, value);
    }

    public PaymentMethodOption? SelectedPaymentMethod
    {
        get => _selectedPaymentMethod;
        set => SetProperty(ref _selectedPaymentMethod, value);
    }

    public string PaymentAmountText
    {
        get => _paymentAmountText;
        set => SetProperty(ref _paymentAmountText, value);
    }

    public string PaymentExternalId
    {
        get => _paymentExternalId;
        set => SetProperty(ref _paymentExternalId, value);
    }

    public string PaymentReference
    {
        get => _paymentReference;
        set => SetProperty(ref _paymentReference, value);
    }

    public string PaymentNotes
    {
        get => _paymentNotes;
        set => SetProperty(ref _paymentNotes, value);
    }

    public DateTime? PaymentDate
    {
        get => _paymentDate;
        set => SetProperty(ref _paymentDate, value);
    }

    public ICommand RefreshCommand { get; }

    public ICommand NewSaleCommand { get; }
    public ICommand EditSaleCommand { get; }
    public ICommand DeleteSaleCommand { get; }
    public ICommand SendPaymentReminderCommand { get; }

    public ICommand NewPaymentCommand { get; }
    public ICommand EditPaymentCommand { get; }
    public ICommand DeletePaymentCommand { get; }

    /// <summary>
    /// Loads only on first activation; later activations keep the current lists until a refresh.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (!_isLoaded)
        {
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Reloads when nothing is loaded yet or the id is missing from the current list, then selects
    /// the payment and opens its editor. If the id is still missing after the reload, a warning is
    /// shown instead.
    /// </summary>
    public async Task OpenPaymentAsync(long paymentId)
    {
        if (!_isLoaded || Payments.All(x => x.Id != paymentId))
        {
            await RefreshAsync();
        }

        SelectedPayment = Payments.FirstOrDefault(x => x.Id == paymentId);

        if (SelectedPayment is null)
        {
            _dialogService.ShowMessage(
                "Zahlung öffnen",
                "Die zur Barzahlung gehörende Zahlung wurde nicht gefunden.",
                DialogIcon.Warning);

            return;
        }

        await EditPaymentAsync();
    }

    public async Task RefreshAsync()
    {
        // The ids are captured before the collections are cleared, because the reloaded rows are
        // new objects and the selection has to be found again by id; a row that no longer exists
        // leaves the selection null.
        var selectedSaleId = SelectedSale?.Id;
        var selectedPaymentId = SelectedPayment?.Id;

        // Both requests are started before any await so they run concurrently. If either one
        // fails, WhenAll throws before the collections are touched, so the old lists and _isLoaded
        // stay as they were.
        var salesTask = _apiClient.GetSalesAsync();
        var paymentsTask = _apiClient.GetPaymentsAsync();

        await Task.WhenAll(salesTask, paymentsTask);

        Sales.Clear();

        foreach (var sale in await salesTask)
        {
            Sales.Add(sale);
        }

        SelectedSale = selectedSaleId is null
            ? null
            : Sales.FirstOrDefault(x => x.Id == selectedSaleId.Value);

        Payments.Clear();

        foreach (var payment in await paymentsTask)
        {
            Payments.Add(payment);
        }

        SelectedPayment = selectedPaymentId is null
            ? null
            : Payments.FirstOrDefault(x => x.Id == selectedPaymentId.Value);

        // Adds up the open amounts of all sales, so open amounts of 10 and 2.5 read "2
        // Verkauf/Verkäufe · offen 12,50 €" under a German culture.
        var openAmount = Sales.Sum(sale => sale.OpenAmount);

        SalesStatusText =
            Sales.Count + " Verkauf/Verkäufe · offen " +
            openAmount.ToString("N2", CultureInfo.CurrentCulture) +
            " €";

        PaymentsStatusText =
            Payments.Count + " Zahlung(en) · Summe " +
            Payments.Sum(payment => payment.Amount)
                .ToString("N2", CultureInfo.CurrentCulture) +
            " €";

        // Set only after both lists have loaded successfully; ActivateAsync and the payment
        // editors rely on it.
        _isLoaded = true;
    }

    /// <summary>
    /// Rebuilds the member list with a null-id "no assignment" entry first, so every FirstOrDefault
    /// fallback in the editors picks that entry.
    /// </summary>
    private async Task LoadMemberOptionsAsync()
    {
        var members = await _apiClient.GetMembersAsync();

        MemberOptions.Clear();
        MemberOptions.Add(new MemberSelectionOption(null, "– ohne Zuordnung –"));

        // Only active members are offered, sorted by last name and then first name.
        foreach (var member in members
            .Where(x => x.IsActive)
            .OrderBy(x => x.LastName)
            .ThenBy(x => x.FirstName))
        {
            MemberOptions.Add(new MemberSelectionOption(member.Id, member.DisplayName));
        }
    }

    /// <summary>
    /// Fetches the article list, then the detail of every active article in parallel, and stores
    /// each active, priced variant in _saleVariantSchedules. Articles are ordered by PriorityRank
    /// (High, then others, then Low), then by name, and variants by name within each article.
    /// </summary>
    private async Task LoadSaleVariantOptionsAsync(DateTime referenceDate)
    {
        var articles = await _apiClient.GetArticlesAsync();
        var activeArticles = articles.Where(x => x.IsActive).ToArray();

        // ToArray starts all detail requests at once; WhenAll waits for them and throws if any
        // fails, before the schedules are cleared.
        var detailTasks = activeArticles
            .Select(x => _apiClient.GetArticleAsync(x.Id))
            .ToArray();

        var details = await Task.WhenAll(detailTasks);

        _saleVariantSchedules.Clear();

        foreach (var detail in details
            .OrderBy(x => PriorityRank(x.Priority))
            .ThenBy(x => x.Name))
        {
            foreach (var variant in detail.Variants
                .Where(x => x.IsActive && x.Prices.Count > 0)
                .OrderBy(x => x.Name))
            {
                _saleVariantSchedules.Add(new SaleVariantSchedule(
                    variant.Id,
                    detail.Name,
                    variant.Name,
                    variant.Prices,
                    variant.TrackInventory,
                    variant.Stock));
            }
        }

        RebuildSaleVariantOptions(referenceDate);
    }

    /// <summary>
    /// Lists only the variants that FindPriceForDate prices for the reference date, with the price
    /// in the label, and tries to keep the current selection.
    /// </summary>
    private void RebuildSaleVariantOptions(DateTime referenceDate)
    {
        var selectedId = SelectedSaleVariant?.Id;
        SaleVariantOptions.Clear();

        foreach (var variant in _saleVariantSchedules)
        {
            var price = FindPriceForDate(variant.Prices, referenceDate);

            if (!price.HasValue)
            {
                continue;
            }

            SaleVariantOptions.Add(new SaleVariantOption(
                variant.Id,
                variant.ArticleName + " – " + variant.VariantName +
                " · " + price.Value.ToString("N2", CultureInfo.CurrentCulture) + " €",
                price.Value,
                variant.TrackInventory,
                variant.Stock));
        }

        // With no previous selection the first variant is chosen. A previous selection is kept by
        // id, or becomes null when that variant has no price on the new date.
        SelectedSaleVariant = selectedId is null
            ? SaleVariantOptions.FirstOrDefault()
            : SaleVariantOptions.FirstOrDefault(x => x.Id == selectedId.Value);
    }

    /// <summary>
    /// The editing id and titles are reset before the awaits so the dialog opens in create mode;
    /// the form is then filled from today's options.
    /// </summary>
    private async Task NewSaleAsync()
    {
        _editingSaleId = 0;
        OnPropertyChanged(nameof(SaleEditorTitle));
        OnPropertyChanged(nameof(SaleSaveButtonText));

        await LoadMemberOptionsAsync();
        await LoadSaleVariantOptionsAsync(DateTime.Today);

        SelectedSaleMember = MemberOptions.FirstOrDefault();
        SelectedSaleVariant = SaleVariantOptions.FirstOrDefault();
        SaleQuantityText = "1";
        SaleNotes = string.Empty;
        // If SaleDate already holds today, SetProperty sees no change and no second rebuild
        // happens; otherwise the rebuild keeps the first variant just selected.
        SaleDate = DateTime.Today;

        // Without any variant priced for today, the dialog would have nothing to book, so the user
        // gets a warning and the dialog is not opened.
        if (SaleVariantOptions.Count == 0)
        {
            _dialogService.ShowMessage(
                "Verkauf erfassen",
                "Es gibt keine aktive Variante mit einem hinterlegten Preis.",
                DialogIcon.Warning);

            return;
        }

        ShowSaleDialog();
    }

    /// <summary>
    /// Only single-line sales that are not cancelled fit the compact editor; it prices variants for
    /// the sale's own date and reselects the stored member and variant.
    /// </summary>
    private async Task EditSaleAsync()
    {
        var sale = SelectedSale;

        if (sale is null)
        {
            return;
        }

        // A sale with more than one line, or one without a single variant and quantity, cannot be
        // shown in the editor's fields.
        if (sale.LineCount != 1 || sale.VariantId is null || sale.Quantity is null)
        {
            _dialogService.ShowMessage(
                "Verkauf bearbeiten",
                "Dieser Verkauf enthält mehrere Positionen und kann im kompakten Bearbeiten-Dialog nicht geändert werden.",
                DialogIcon.Warning);

            return;
        }

        if (string.Equals(sale.Status, "Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            _dialogService.ShowMessage(
                "Verkauf bearbeiten",
                "Ein stornierter Verkauf kann nicht bearbeitet werden.",
                DialogIcon.Warning);

            return;
        }

        _editingSaleId = sale.Id;
        OnPropertyChanged(nameof(SaleEditorTitle));
        OnPropertyChanged(nameof(SaleSaveButtonText));
        // An unparseable or missing API date falls back to today, and that date also sets which
        // prices the variant list shows.
        var date = ParseApiDate(sale.SaleDate) ?? DateTime.Today;

        await LoadMemberOptionsAsync();
        await LoadSaleVariantOptionsAsync(date);

        SelectedSaleMember =
            MemberOptions.FirstOrDefault(x => x.Id == sale.MemberId) ??
            MemberOptions.FirstOrDefault();

        // There is no fallback here: a variant that is inactive, gone or unpriced on that date
        // leaves the selection null and triggers the warning below.
        SelectedSaleVariant =
            SaleVariantOptions.FirstOrDefault(x => x.Id == sale.VariantId.Value);

        // "0.###" drops trailing zeros, so 2.000 shows as "2" and 1.25 shows as "1,25" under a
        // German culture.
        SaleQuantityText = sale.Quantity.Value
            .ToString("0.###", CultureInfo.CurrentCulture);

        SaleNotes = sale.Notes ?? string.Empty;
        SaleDate = date;

        if (SelectedSaleVariant is null)
        {
            _dialogService.ShowMessage(
                "Verkauf bearbeiten",
                "Die im Verkauf gespeicherte Variante ist nicht mehr aktiv oder nicht mehr vorhanden.",
                DialogIcon.Warning);

            return;
        }

        ShowSaleDialog();
    }

    /// <summary>
    /// A null result from ShowDialog counts as cancelled; both callers here ignore the return
    /// value.
    /// </summary>
    private bool ShowSaleDialog()
    {
        var dialog = new SaleEditDialog
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            DataContext = this
        };

        return dialog.ShowDialog() ?? false;
    }

    /// <summary>
    /// Lets a caller outside the command pipeline save and get a success flag; errors are shown in
    /// the same error dialog the commands use.
    /// </summary>
    public async Task<bool> TrySaveSaleAsync()
    {
        try
        {
            await SaveSaleAsync();
            return true;
        }
        catch (Exception exception)
        {
            ShowException(exception);
            return false;
        }
    }

    private async Task SaveSaleAsync()
    {
        // The quantity must parse through TryParseDecimal and be greater than zero, so "0", "-1"
        // or an empty field are rejected with a message.
        if (SelectedSaleVariant is null ||
            !TryParseDecimal(SaleQuantityText, out var quantity) ||
            quantity <= 0)
        {
            throw new InvalidOperationException(
                "Bitte Artikel/Variante und Menge prüfen.");
        }

        var request = new SaleCreateRequest
        {
            MemberId = SelectedSaleMember?.Id,
            VariantId = SelectedSaleVariant.Id,
            Quantity = quantity,
            SaleDate = SaleDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Notes = NullIfWhiteSpace(SaleNotes)
        };

        // A positive editing id updates that sale; zero creates a new one.
        var sale = _editingSaleId > 0
            ? await _apiClient.UpdateSaleAsync(_editingSaleId, request)
            : await _apiClient.CreateSaleAsync(request);

        // The mail warning is shown only for new sales, because updates do not report a
        // confirmation mail here.
        if (_editingSaleId == 0)
        {
            ShowAutomaticMailWarning("Verkaufsbestätigung", sale.MailDelivery);
        }

        await RefreshAsync();
        // Refreshes the lists so the saved sale and the totals appear, then selects tab 0; payment
        // saves select tab 1.
        SelectedTabIndex = 0;
    }

    /// <summary>
    /// Rebuilds the sale choices for the payment editor, starting with a null-sale entry for free
    /// payments or donations.
    /// </summary>
    private void BuildPaymentSaleOptions(long? currentSaleId = null)
    {
        PaymentSaleOptions.Clear();
        PaymentSaleOptions.Add(new SaleSelectionOption(null, "– freie Zahlung / Spende –"));

        // Lists sales with more than 0.004 open, so any amount that rounds to at least one cent
        // counts, plus the sale the edited payment already belongs to, even when it is fully paid.
        foreach (var sale in Sales
            .Where(x => x.OpenAmount > 0.004m || x.Id == currentSaleId)
            .OrderBy(x => x.SaleDate)
            .ThenBy(x => x.SaleNumber))
        {
            // The already assigned sale shows its total, and every other sale shows its open
            // amount.
            var state = sale.Id == currentSaleId
                ? "zugeordnet · Gesamt " + sale.TotalAmountText
                : "offen " + sale.OpenAmountText;

            var label = string.IsNullOrWhiteSpace(sale.ItemSummary)
                ? sale.SaleNumber
                : sale.ItemSummary;

            PaymentSaleOptions.Add(new SaleSelectionOption(
                sale,
                label + " · " + sale.DisplayMemberName + " · " + state));
        }
    }

    /// <summary>
    /// Resets the editor to create mode with the free-payment entry, no member, Cash and today's
    /// date.
    /// </summary>
    private async Task NewPaymentAsync()
    {
        _editingPaymentId = 0;
        OnPropertyChanged(nameof(PaymentEditorTitle));
        OnPropertyChanged(nameof(PaymentSaveButtonText));

        // The sale choices are built from Sales, so the lists are loaded first if that has not
        // happened yet.
        if (!_isLoaded)
        {
            await RefreshAsync();
        }

        await LoadMemberOptionsAsync();
        BuildPaymentSaleOptions();

        SelectedPaymentSale = PaymentSaleOptions.FirstOrDefault();
        SelectedPaymentMember = MemberOptions.FirstOrDefault();
        SelectedPaymentMethod = PaymentMethods[0];
        PaymentAmountText = string.Empty;
        PaymentExternalId = string.Empty;
        PaymentReference = string.Empty;
        PaymentNotes = string.Empty;
        PaymentDate = DateTime.Today;

        // Saves only when the dialog returns true; validation or API errors from SavePaymentAsync
        // reach the command's ShowException.
        if (!ShowPaymentDialog())
        {
            return;
        }

        await SavePaymentAsync();
    }

    private async Task EditPaymentAsync()
    {
        var payment = SelectedPayment;

        if (payment is null)
        {
            return;
        }

        // Payments split across several sales, or with a cancelled, reversed or refunded status,
        // are refused before anything is loaded.
        if (payment.AllocationCount > 1)
        {
            _dialogService.ShowMessage(
                "Zahlung bearbeiten",
                "Diese Zahlung ist mehreren Verkäufen zugeordnet und kann im kompakten Bearbeiten-Dialog nicht geändert werden.",
                DialogIcon.Warning);

            return;
        }

        if (payment.Status is "Cancelled" or "Reversed" or "Refunded")
        {
            _dialogService.ShowMessage(
                "Zahlung bearbeiten",
                "Stornierte, rückgebuchte oder erstattete Zahlungen können nicht direkt bearbeitet werden.",
                DialogIcon.Warning);

            return;
        }

        _editingPaymentId = payment.Id;
        OnPropertyChanged(nameof(PaymentEditorTitle));
        OnPropertyChanged(nameof(PaymentSaveButtonText));

        if (!_isLoaded)
        {
            await RefreshAsync();
        }

        await LoadMemberOptionsAsync();
        BuildPaymentSaleOptions(payment.SaleId);

        // The sale is selected first because its setter prefills amount and member from the sale;
        // the lines below then overwrite both with the payment's own stored values.
        SelectedPaymentSale = payment.SaleId is null
            ? PaymentSaleOptions.FirstOrDefault()
            : PaymentSaleOptions.FirstOrDefault(x => x.Sale?.Id == payment.SaleId.Value);

        SelectedPaymentMember = MemberOptions.FirstOrDefault(x => x.Id == payment.MemberId) ??
                                MemberOptions.FirstOrDefault();

        // An unknown method string falls back to Cash.
        SelectedPaymentMethod = PaymentMethods.FirstOrDefault(x => x.Value == payment.Method)
                                ?? PaymentMethods[0];

        PaymentAmountText = payment.Amount.ToString("0.00", CultureInfo.CurrentCulture);
        PaymentExternalId = payment.ExternalTransactionId ?? string.Empty;
        PaymentReference = payment.ReferenceText ?? string.Empty;
        PaymentNotes = payment.Notes ?? string.Empty;
        PaymentDate = ParseApiDate(payment.PaymentDate) ?? DateTime.Today;

        if (!ShowPaymentDialog())
        {
            return;
        }

        await SavePaymentAsync();
    }

    private bool ShowPaymentDialog()
    {
        var dialog = new PaymentEditDialog
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            DataContext = this
        };

        return dialog.ShowDialog() ?? false;
    }

    private async Task SavePaymentAsync()
    {
        // Rejects unparseable, zero or negative amounts before any request is built.
        if (!TryParseDecimal(PaymentAmountText, out var amount) || amount <= 0)
        {
            throw new InvalidOperationException("Bitte einen gültigen Zahlungsbetrag eingeben.");
        }

        if (SelectedPaymentMethod is null)
        {
            throw new InvalidOperationException("Bitte eine Zahlungsart auswählen.");
        }

        // Choosing the free-payment entry sends a null SaleId, and blank text fields are sent as
        // null.
        var request = new PaymentCreateRequest
        {
            SaleId = SelectedPaymentSale?.Sale?.Id,
            MemberId = SelectedPaymentMember?.Id,
            Amount = amount,
            PaymentDate = PaymentDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Method = SelectedPaymentMethod.Value,
            ExternalTransactionId = NullIfWhiteSpace(PaymentExternalId),
            ReferenceText = NullIfWhiteSpace(PaymentReference),
            Notes = NullIfWhiteSpace(PaymentNotes)
        };

        PaymentDto payment;

        if (_editingPaymentId > 0)
        {
            payment = await _apiClient.UpdatePaymentAsync(_editingPaymentId, request);
        }
        else
        {
            payment = await _apiClient.CreatePaymentAsync(request);
        }

        // Only newly created payments report a confirmation mail to check.
        if (_editingPaymentId == 0)
        {
            ShowAutomaticMailWarning("Zahlungsbestätigung", payment.MailDelivery);
        }

        await RefreshAsync();
        SelectedTabIndex = 1;
    }

    private async Task DeleteSaleAsync()
    {
        var sale = SelectedSale;

        if (sale is null)
        {
            return;
        }

        // Asks for confirmation with the sale's items, member and total as details; anything other
        // than Yes cancels.
        var result = _dialogService.ShowMessage(
            "Verkauf löschen",
            "Soll der Verkauf " + sale.SaleNumber + " wirklich gelöscht werden?",
            DialogIcon.Warning,
            DialogButtons.YesNo,
            sale.ItemSummary + "\n" +
            sale.DisplayMemberName + " · " + sale.TotalAmountText + "\n" +
            "Zugeordnete Zahlungen müssen zuvor gelöscht oder neu zugeordnet werden.");

        if (result != DialogResultKind.Yes)
        {
            return;
        }

        await _apiClient.DeleteSaleAsync(sale.Id);
        // Clearing the selection first means RefreshAsync does not try to reselect the deleted
        // sale.
        SelectedSale = null;
        await RefreshAsync();
        // Set after the refresh so it replaces the count summary until the next refresh.
        SalesStatusText = "Verkauf gelöscht.";
    }

    /// <summary>
    /// A sale qualifies only when it is selected, not cancelled and has more than 0.004 open, so a
    /// residue of 0.004 counts as paid and 0.01 does not.
    /// </summary>
    private bool CanSendPaymentReminder()
    {
        var sale = SelectedSale;

        return sale is not null &&
               sale.OpenAmount > 0.004m &&
               !string.Equals(sale.Status, "Cancelled", StringComparison.OrdinalIgnoreCase);
    }

    private async Task SendPaymentReminderAsync()
    {
        var sale = SelectedSale;

        if (sale is null)
        {
            return;
        }

        var result = _dialogService.ShowMessage(
            "Zahlungserinnerung senden",
            "Soll die Zahlungserinnerung für " + sale.SaleNumber + " jetzt versendet werden?",
            DialogIcon.Warning,
            DialogButtons.YesNo,
            sale.DisplayMemberName + " · offen " + sale.OpenAmountText);

        if (result != DialogResultKind.Yes)
        {
            return;
        }

        // The API's delivery message is shown as returned, with a warning icon whenever it reports
        // the mail as not sent.
        var delivery = await _apiClient.SendPaymentReminderAsync(sale.Id);

        _dialogService.ShowMessage(
            "Zahlungserinnerung",
            delivery.Message,
            delivery.Sent ? DialogIcon.Information : DialogIcon.Warning);
    }

    /// <summary>
    /// Stays silent when there is no delivery info, the mail was sent, or its status is "disabled"
    /// (any casing); otherwise it warns that the booking was saved but the mail failed.
    /// </summary>
    private void ShowAutomaticMailWarning(string title, MailDeliveryDto? delivery)
    {
        if (delivery is null ||
            delivery.Sent ||
            string.Equals(delivery.Status, "disabled", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _dialogService.ShowMessage(
            title,
            "Die Buchung wurde gespeichert, aber die E-Mail nicht versendet.\n\n" + delivery.Message,
            DialogIcon.Warning);
    }

    private async Task DeletePaymentAsync()
    {
        var payment = SelectedPayment;

        if (payment is null)
        {
            return;
        }

        var result = _dialogService.ShowMessage(
            "Zahlung löschen",
            "Soll die Zahlung über " + payment.AmountText + " wirklich gelöscht werden?",
            DialogIcon.Warning,
            DialogButtons.YesNo,
            payment.PaymentDateText + " · " + payment.MethodText + " · " + payment.DisplayMemberName + "\n" +
            "Eine zugehörige Bar-Kassenbuchung wird ebenfalls entfernt.");

        if (result != DialogResultKind.Yes)
        {
            return;
        }

        await _apiClient.DeletePaymentAsync(payment.Id);
        SelectedPayment = null;
        await RefreshAsync();
        PaymentsStatusText = "Zahlung gelöscht.";
    }

    /// <summary>
    /// Shows the exception message as the main text and the full exception text, including the
    /// stack trace, as the details.
    /// </summary>
    private void ShowException(Exception exception)
    {
        _dialogService.ShowMessage(
            "Web-API",
            exception.Message,
            DialogIcon.Error,
            DialogButtons.Ok,
            exception.ToString());
    }

    /// <summary>
    /// Parses with the invariant culture and keeps only the date part; a null or unparseable value
    /// gives null.
    /// </summary>
    private static DateTime? ParseApiDate(string? value)
        => DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var date)
            ? date.Date
            : null;

    /// <summary>
    /// Picks the unit price valid on the given date. Prices whose start cannot be parsed are
    /// ignored, and a missing or unparseable end counts as open-ended.
    /// </summary>
    private static decimal? FindPriceForDate(
        IEnumerable<ArticlePriceDto> prices,
        DateTime date)
    {
        // The anonymous type holds the parsed range, so each string is parsed only once before the
        // filtering below.
        var parsedPrices = prices
            .Select(price => new
            {
                Price = price.UnitPrice,
                From = DateTime.TryParseExact(
                    price.ValidFrom,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var from)
                    ? from
                    : (DateTime?)null,
                To = DateTime.TryParseExact(
                    price.ValidTo,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var to)
                    ? to
                    : (DateTime?)null
            })
            .Where(x => x.From.HasValue)
            .ToList();

        // When ranges overlap, the one with the latest start wins. For example, with 2.00 valid
        // from the 1st to the 10th and 2.50 from the 5th with no end, the 7th gets 2.50.
        var exact = parsedPrices
            .Where(x => x.From!.Value.Date <= date.Date &&
                        (!x.To.HasValue || x.To.Value.Date >= date.Date))
            .OrderByDescending(x => x.From)
            .Select(x => (decimal?)x.Price)
            .FirstOrDefault();

        if (exact is not null)
        {
            return exact;
        }

        // A date before every start gets the earliest price, so the 1st of the month before gets
        // 2.00 in the example above. A date after a closed range with no later price returns null,
        // and that variant is left out of the options.
        var firstPrice = parsedPrices
            .OrderBy(x => x.From)
            .FirstOrDefault();

        return firstPrice is not null &&
               date.Date < firstPrice.From!.Value.Date
            ? firstPrice.Price
            : null;
    }

    /// <summary>
    /// Gives "High" rank 0 and "Low" rank 2; any other value, including null, ranks 1 between them.
    /// </summary>
    private static int PriorityRank(string? priority) => priority switch
    {
        "High" => 0,
        "Low" => 2,
        _ => 1
    };

    /// <summary>
    /// Trims non-blank text before it is sent, so "  abc " is sent as "abc" and a blank field is
    /// sent as null.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Tries the current culture first, so "1,5" under a German culture is 1.5; if that fails, the
    /// invariant culture accepts "1.5". Thousands separators are allowed by NumberStyles.Number,
    /// but the current culture's reading counts only when each is followed by three digits.
    /// </summary>
    private static bool TryParseDecimal(string? value, out decimal result)
    {
        // && binds tighter than ||, so the current-culture result counts only when the digit-group
        // check also passes; otherwise the invariant attempt runs and overwrites result. A null
        // value fails the first TryParse, so HasOnlyThreeDigitGroups is never called with null.
        return decimal.TryParse(
                value,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out result) &&
            DecimalInput.HasOnlyThreeDigitGroups(value!) ||
            decimal.TryParse(
                value,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out result);
    }
}
