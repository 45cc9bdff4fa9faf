/*
 * Backs a cash book screen. It loads a cash overview from the API client, copies its balance,
 * expense total, opening balance and entry list into bindable properties, and shows modal editor
 * dialogs whose DataContext is this same instance. Each editor flow first fills the shared editor
 * properties, then shows the dialog, then validates the edited text and builds a request for the
 * API client. After any change it reloads everything through RefreshAsync. Any exception a command
 * throws ends up in one error dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.Dialogs;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed class CashManagementViewModel : ObservableObject, IAsyncActivatable
{
    /// <summary>
    /// All server reads and writes go through this client. Nothing is cached between refreshes
    /// except the fields below.
    /// </summary>
    private readonly IHandkasseApiClient _apiClient;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Callback given a payment id; OpenEntryAsync uses it for entries linked to a payment.
    /// </summary>
    private readonly Func<long, Task> _openPaymentAsync;
    /// <summary>
    /// Set only at the end of a RefreshAsync that did not throw, so a failed first load is retried
    /// on the next activation.
    /// </summary>
    private bool _isLoaded;
    private decimal _balance;
    private decimal _expenseTotal;
    private bool _hasOpeningBalance;
    private decimal? _openingBalance;
    /// <summary>
    /// Only its presence matters: it decides whether the opening-balance editor updates or creates.
    /// The id itself is never sent.
    /// </summary>
    private long? _openingBalanceId;
    private string _openingBalanceText = "0,00";
    private DateTime? _openingDate = DateTime.Today;
    private string _openingNotes = string.Empty;
    private CashTypeOption _selectedType;
    private string _amountText = string.Empty;
    private DateTime? _transactionDate = DateTime.Today;
    private string _description = string.Empty;
    private string _selectedExpenseCategory = "Sportmaterial";
    private PaymentMethodOption _selectedExpensePaymentMethod;
    private string _counterparty = string.Empty;
    private string _receiptNumber = string.Empty;
    private string _notes = string.Empty;
    private string _statusText = "Noch nicht geladen";
    private CashEntryDto? _selectedEntry;
    /// <summary>
    /// Zero means the cash-entry editor is creating a new entry; a positive value is the id of the
    /// entry being edited.
    /// </summary>
    private long _editingCashEntryId;

    public CashManagementViewModel(
        IHandkasseApiClient apiClient,
        IDialogService dialogService,
        Func<long, Task> openPaymentAsync)
    {
        _apiClient = apiClient;
        _dialogService = dialogService;
        _openPaymentAsync = openPaymentAsync;

        // Types[0] (expense) is the default for a new entry and the fallback for an entry whose
        // type matches no option.
        Types = new[]
        {
            new CashTypeOption("Expense", "Ausgabe"),
            new CashTypeOption("Deposit", "Einlage"),
            new CashTypeOption("Withdrawal", "Entnahme"),
            new CashTypeOption("BankDeposit", "Bankeinzahlung")
        };

        ExpenseCategories = new[]
        {
            "Sportmaterial",
            "Bewirtung",
            "Veranstaltung",
            "Verwaltung",
            "Fahrtkosten",
            "Sonstiges"
        };

        ExpensePaymentMethods = new[]
        {
            new PaymentMethodOption("Cash", "Bar"),
            new PaymentMethodOption("BankTransfer", "Überweisung"),
            new PaymentMethodOption("PayPal", "PayPal"),
            new PaymentMethodOption("Card", "Karte"),
            new PaymentMethodOption("Other", "Sonstige")
        };

        // Initial selections use the first option of each list, the same defaults that
        // NewEntryAsync restores.
        _selectedExpensePaymentMethod = ExpensePaymentMethods[0];
        _selectedType = Types[0];
        // Each command passes ShowException as its handler, so API or validation-path exceptions
        // become an error dialog rather than escaping the command.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, exceptionHandler: ShowException);
        NewEntryCommand = new AsyncRelayCommand(NewEntryAsync, exceptionHandler: ShowException);
        EditOpeningBalanceCommand = new AsyncRelayCommand(EditOpeningBalanceAsync, exceptionHandler: ShowException);
        // Delete is only enabled for entries the server marks deletable; the setter of
        // SelectedEntry triggers the re-check.
        DeleteEntryCommand = new AsyncRelayCommand(
            DeleteEntryAsync,
            () => SelectedEntry?.CanDelete == true,
            exceptionHandler: ShowException);
        OpenEntryCommand = new AsyncRelayCommand(
            OpenEntryAsync,
            () => SelectedEntry is not null,
            exceptionHandler: ShowException);
    }

    public ObservableCollection<CashEntryDto> Entries { get; } = new();
    public IReadOnlyList<CashTypeOption> Types { get; }
    public IReadOnlyList<string> ExpenseCategories { get; }
    public IReadOnlyList<PaymentMethodOption> ExpensePaymentMethods { get; }

    public decimal Balance
    {
        get => _balance;
        private set
        {
            // BalanceText is computed from Balance, so it must be notified whenever Balance
            // changes.
            if (SetProperty(ref _balance, value))
                OnPropertyChanged(nameof(BalanceText));
        }
    }

    public decimal ExpenseTotal
    {
        get => _expenseTotal;
        private set
        {
            if (SetProperty(ref _expenseTotal, value))
                OnPropertyChanged(nameof(ExpenseTotalText));
        }
    }

    public bool HasOpeningBalance
    {
        get => _hasOpeningBalance;
        private set
        {
            if (SetProperty(ref _hasOpeningBalance, value))
            {
                OnPropertyChanged(nameof(OpeningSummaryText));
                OnPropertyChanged(nameof(OpeningBalanceEditorTitle));
                // Asks WPF to re-evaluate CanExecute on the bound commands.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public decimal? OpeningBalance
    {
        get => _openingBalance;
        private set
        {
            if (SetProperty(ref _openingBalance, value))
                OnPropertyChanged(nameof(OpeningSummaryText));
        }
    }

    /// <summary>
    /// N2 uses the current culture, e.g. 1234.5 shows as "1.234,50 €" with German settings and
    /// "1,234.50 €" with English ones.
    /// </summary>
    public string BalanceText => $"{Balance:N2} €";
    public string ExpenseTotalText => $"{ExpenseTotal:N2} €";
    public string OpeningSummaryText => HasOpeningBalance ? $"{OpeningBalance:N2} €" : "Nicht erfasst";
    public string OpeningBalanceEditorTitle => HasOpeningBalance ? "Startbestand bearbeiten" : "Startbestand festlegen";
    public string CashEntryEditorTitle => IsEditingCashEntry ? "Kassenbewegung bearbeiten" : "Kassenbewegung erfassen";
    /// <summary>
    /// Computed from a field rather than a property, so the editor flows raise its change
    /// notification by hand.
    /// </summary>
    public bool IsEditingCashEntry => _editingCashEntryId > 0;

    public string OpeningBalanceText
    {
        get => _openingBalanceText;
        set => SetProperty(ref _openingBalanceText, value);
    }

    public DateTime? OpeningDate
    {
        get => _openingDate;
        set => SetProperty(ref _openingDate, value);
    }

    public string OpeningNotes
    {
        get => _openingNotes;
        set => SetProperty(ref _openingNotes, value);
    }

    public CashTypeOption SelectedType
    {
        get => _selectedType;
        set
        {
            if (SetProperty(ref _selectedType, value))
                OnPropertyChanged(nameof(IsExpense));
        }
    }

    /// <summary>
    /// Null-safe, so a cleared selection counts as a non-expense.
    /// </summary>
    public bool IsExpense => SelectedType?.Value == "Expense";

    public string AmountText
    {
        get => _amountText;
        set => SetProperty(ref _amountText, value);
    }

    public DateTime? TransactionDate
    {
        get => _transactionDate;
        set => SetProperty(ref _transactionDate, value);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string SelectedExpenseCategory
    {
        get => _selectedExpenseCategory;
        set => SetProperty(ref _selectedExpenseCategory, value);
    }

    public PaymentMethodOption SelectedExpensePaymentMethod
    {
        get => _selectedExpensePaymentMethod;
        set => SetProperty(ref _selectedExpensePaymentMethod, value);
    }

    public string Counterparty
    {
        get => _counterparty;
        set => SetProperty(ref _counterparty, value);
    }

    public string ReceiptNumber
    {
        get => _receiptNumber;
        set => SetProperty(ref _receiptNumber, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public CashEntryDto? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            // The Delete and Open commands depend on the selection, so their enabled state is
            // re-checked on each change.
            if (SetProperty(ref _selectedEntry, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public ICommand RefreshCommand { get; }
    public ICommand NewEntryCommand { get; }
    public ICommand EditOpeningBalanceCommand { get; }
    public ICommand DeleteEntryCommand { get; }
    public ICommand OpenEntryCommand { get; }

    public async Task ActivateAsync()
    {
        // Loads once; later activations keep the data until Refresh is invoked or an edit reloads
        // it.
        if (!_isLoaded)
            await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Reads balance, totals, opening balance and items in one call, so the screen shows a
        // single consistent snapshot.
        var overview = await _apiClient.GetCashOverviewAsync();
        Balance = overview.Balance;
        ExpenseTotal = overview.ExpenseTotal;
        HasOpeningBalance = overview.HasOpeningBalance;
        OpeningBalance = overview.OpeningBalance;
        _openingBalanceId = overview.OpeningBalanceId;

        // The opening editor fields are only overwritten when a balance exists. Otherwise they
        // keep whatever they held, and EditOpeningBalanceAsync resets them.
        if (overview.HasOpeningBalance)
        {
            // Formatted with the current culture so TryAmount can read it back, e.g. 150 becomes
            // "150,00" with German settings.
            OpeningBalanceText = (overview.OpeningBalance ?? 0m).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
            OpeningDate = ParseApiDate(overview.OpeningDate) ?? DateTime.Today;
            OpeningNotes = overview.OpeningNotes ?? string.Empty;
        }

        // The collection is refilled in place rather than replaced, so bindings to Entries stay
        // attached.
        Entries.Clear();
        foreach (var entry in overview.Items)
            Entries.Add(entry);

        StatusText = $"{Entries.Count} Kassenbewegung(en)";
        _isLoaded = true;
    }

    private async Task NewEntryAsync()
    {
        // Resetting the id first makes SaveCashEntryAsync create instead of update, even if the
        // previous dialog edited an entry.
        _editingCashEntryId = 0;
        OnPropertyChanged(nameof(IsEditingCashEntry));
        OnPropertyChanged(nameof(CashEntryEditorTitle));
        SelectedType = Types[0];
        AmountText = string.Empty;
        TransactionDate = DateTime.Today;
        Description = string.Empty;
        SelectedExpenseCategory = ExpenseCategories[0];
        SelectedExpensePaymentMethod = ExpensePaymentMethods[0];
        Counterparty = string.Empty;
        ReceiptNumber = string.Empty;
        Notes = string.Empty;

        // The dialog binds straight to this view model, so the fields set above are its initial
        // values and its edits are read back after it closes.
        var dialog = new CashEntryEditDialog
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            DataContext = this
        };

        // ShowDialog returns a nullable bool; anything but true, including closing the window,
        // discards the input.
        if (dialog.ShowDialog() != true)
            return;

        await SaveCashEntryAsync();
    }

    private async Task SaveCashEntryAsync()
    {
        // Non-expense entries need type, date, a positive amount and a description. A zero or
        // unparseable amount is rejected here.
        if (SelectedType is null
            || !TransactionDate.HasValue
            || !TryAmount(AmountText, out var amount)
            || amount <= 0m
            || string.IsNullOrWhiteSpace(Description))
        {
            Warn("Bitte Art, Betrag, Buchungsdatum und Verwendungszweck vollständig eingeben.");
            return;
        }

        // Receipt number stays optional even for expenses.
        if (IsExpense && (string.IsNullOrWhiteSpace(SelectedExpenseCategory) || string.IsNullOrWhiteSpace(Counterparty)))
        {
            Warn("Für eine Ausgabe sind Kategorie und Lieferant bzw. Empfänger erforderlich.");
            return;
        }

        // Expense-only fields are sent as null for other types, even if the editor still holds
        // values from an earlier expense. Notes are sent for every type.
        var request = new CashEntryRequest
        {
            Type = SelectedType.Value,
            Amount = amount,
            TransactionDate = TransactionDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Description = Description.Trim(),
            ExpenseCategory = IsExpense ? SelectedExpenseCategory : null,
            PaymentMethod = IsExpense ? SelectedExpensePaymentMethod.Value : null,
            Counterparty = IsExpense ? NullIfWhiteSpace(Counterparty) : null,
            ReceiptNumber = IsExpense ? NullIfWhiteSpace(ReceiptNumber) : null,
            Notes = NullIfWhiteSpace(Notes)
        };

        // A positive id updates that entry; zero creates a new one.
        if (_editingCashEntryId > 0)
            await _apiClient.UpdateCashEntryAsync(_editingCashEntryId, request);
        else
            await _apiClient.CreateCashEntryAsync(request);

        // Reloading picks up the new balance and totals computed by the server, not just the
        // changed row.
        await RefreshAsync();
    }

    private async Task EditOpeningBalanceAsync()
    {
        // With no stored balance the editor starts blank. Otherwise it shows the values that
        // RefreshAsync loaded.
        if (!HasOpeningBalance)
        {
            OpeningBalanceText = "0,00";
            OpeningDate = DateTime.Today;
            OpeningNotes = string.Empty;
        }

        // Raised in every case, since the title depends on HasOpeningBalance, which may have
        // changed since the last notification.
        OnPropertyChanged(nameof(OpeningBalanceEditorTitle));

        var dialog = new OpeningBalanceEditDialog
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            DataContext = this
        };

        if (dialog.ShowDialog() != true)
            return;

        // Unlike cash entries, an opening balance of zero is accepted; only negative amounts fail.
        if (!OpeningDate.HasValue || !TryAmount(OpeningBalanceText, out var amount) || amount < 0m)
        {
            Warn("Bitte einen Startbestand ab 0 und einen Stichtag eingeben.");
            return;
        }

        var request = new OpeningBalanceRequest
        {
            Amount = amount,
            TransactionDate = OpeningDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Notes = NullIfWhiteSpace(OpeningNotes)
        };

        // No id is passed to the update call, so the server side holds only one opening balance to
        // update.
        if (_openingBalanceId.HasValue)
            await _apiClient.UpdateOpeningBalanceAsync(request);
        else
            await _apiClient.CreateOpeningBalanceAsync(request);

        await RefreshAsync();
    }

    private async Task DeleteEntryAsync()
    {
        // Re-checks deletability here because this method is also reached from the edit dialog,
        // not only through the guarded command.
        if (SelectedEntry is not { CanDelete: true } entry)
            return;

        var result = _dialogService.ShowMessage(
            "Kassenbewegung löschen",
            "Soll die Kassenbewegung über " + entry.AmountText + " wirklich gelöscht werden?",
            DialogIcon.Warning,
            DialogButtons.YesNo,
            $"{entry.TransactionDateText} · {entry.TypeLabel}\n{entry.DescriptionDisplay}");
        // Any answer other than Yes leaves the entry untouched.
        if (result != DialogResultKind.Yes)
            return;

        await _apiClient.DeleteCashEntryAsync(entry.Id);
        // Cleared before the reload so the selection does not point at an entry that RefreshAsync
        // is about to remove from Entries.
        SelectedEntry = null;
        await RefreshAsync();
        // Set after the refresh, because RefreshAsync overwrites StatusText with the entry count.
        StatusText = "Kassenbewegung gelöscht.";
    }

    private async Task OpenEntryAsync()
    {
        if (SelectedEntry is not { } entry)
            return;

        // Entries tied to a payment are edited through the payment screen; the reload afterwards
        // reflects any change made there.
        if (entry.PaymentId is { } paymentId)
        {
            await _openPaymentAsync(paymentId);
            await RefreshAsync();
            return;
        }

        // The opening balance appears as an entry but has its own editor.
        if (entry.Type == "OpeningBalance")
        {
            await EditOpeningBalanceAsync();
            return;
        }

        // Entries the server does not allow deleting are not editable here either, so opening them
        // does nothing.
        if (!entry.CanDelete)
            return;

        _editingCashEntryId = entry.Id;
        OnPropertyChanged(nameof(IsEditingCashEntry));
        OnPropertyChanged(nameof(CashEntryEditorTitle));
        // Type strings unknown to Types fall back to the first option instead of leaving the
        // selection null.
        SelectedType = Types.FirstOrDefault(x => x.Value == entry.Type) ?? Types[0];
        // The editor works with magnitudes, since saving rejects amounts of zero or below, e.g. a
        // stored -12.5 shows as "12,50" with German settings.
        AmountText = Math.Abs(entry.Amount).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
        TransactionDate = ParseApiDate(entry.TransactionDate) ?? DateTime.Today;
        Description = entry.Description;
        // Null category or payment method fall back to the first list item, so the dialog always
        // has a selection.
        SelectedExpenseCategory = entry.ExpenseCategory ?? ExpenseCategories[0];
        SelectedExpensePaymentMethod = ExpensePaymentMethods.FirstOrDefault(x => x.Value == entry.PaymentMethod)
            ?? ExpensePaymentMethods[0];
        Counterparty = entry.Counterparty ?? string.Empty;
        ReceiptNumber = entry.ReceiptNumber ?? string.Empty;
        Notes = entry.Notes ?? string.Empty;

        var dialog = new CashEntryEditDialog
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            DataContext = this
        };
        if (dialog.ShowDialog() != true)
            return;

        // The dialog can close with true and a delete flag. DeleteEntryAsync then still asks for
        // confirmation and acts on SelectedEntry, which is this entry.
        if (dialog.DeleteRequested)
        {
            await DeleteEntryAsync();
            return;
        }

        await SaveCashEntryAsync();
    }

    /// <summary>
    /// Used for validation messages, after which the input is dropped and the dialog has to be
    /// reopened.
    /// </summary>
    private void Warn(string message) =>
        _dialogService.ShowMessage("Kasse & Ausgaben", message, DialogIcon.Warning);

    /// <summary>
    /// The exception text goes into the dialog's detail area, below a fixed summary.
    /// </summary>
    private void ShowException(Exception exception) =>
        _dialogService.ShowMessage(
            "Kasse & Ausgaben",
            "Die Kassenbuchung konnte nicht abgeschlossen werden.",
            DialogIcon.Error,
            DialogButtons.Ok,
            exception.Message);

    /// <summary>
    /// Current culture is tried first, so under a comma-decimal culture "12,50" gives 12.50. Its
    /// reading counts only when each group separator is followed by three digits, so with German
    /// settings "1.250" is read as 1250, not 1.25, while "12.50" fails there and parses
    /// invariantly as 12.50.
    /// </summary>
    private static bool TryAmount(string value, out decimal amount) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out amount)
            && DecimalInput.HasOnlyThreeDigitGroups(value)
        || decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);

    /// <summary>
    /// Trims kept values, e.g. "  R-17 " becomes "R-17", while whitespace-only input becomes null.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns null for null or unparseable text; each caller then falls back to today's date.
    /// </summary>
    private static DateTime? ParseApiDate(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed
            : null;
}

/// <summary>
/// Value is what the code compares against and sends to the API; DisplayName is the label text.
/// </summary>
public sealed record CashTypeOption(string Value, string DisplayName);
