/*
 * Validates a cash movement entered through the bound CashManagementViewModel and closes the
 * dialog with a positive result. Save and delete both end with DialogResult true, so the caller
 * reads DeleteRequested afterwards to tell them apart.
 */
namespace TelraTor.Handkasse.Backoffice.Dialogs;

/// <summary>
/// Dialog zum Erfassen, Bearbeiten und Stornieren von Kassenbewegungen.
/// </summary>
public partial class CashEntryEditDialog : Window
{
    public CashEntryEditDialog()
    {
        InitializeComponent();
    }

    public bool DeleteRequested { get; private set; }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.CashManagementViewModel viewModel)
        {
            return;
        }

        // The amount must parse in the current culture or, failing that, in the invariant culture,
        // and must be greater than zero. Type, date and a non-blank description are required as
        // well.
        if (viewModel.SelectedType is null || !viewModel.TransactionDate.HasValue
            || !(decimal.TryParse(viewModel.AmountText, NumberStyles.Number,
                     CultureInfo.CurrentCulture, out var amount)
                 || decimal.TryParse(viewModel.AmountText, NumberStyles.Number,
                     CultureInfo.InvariantCulture, out amount))
            || amount <= 0 || string.IsNullOrWhiteSpace(viewModel.Description))
        {
            MessageBox.Show(this, "Bitte Art, Betrag, Buchungsdatum und Verwendungszweck vollständig eingeben.",
                "Kassenbewegung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Expenses also need a category and a counterparty.
        if (viewModel.IsExpense && (string.IsNullOrWhiteSpace(viewModel.SelectedExpenseCategory)
            || string.IsNullOrWhiteSpace(viewModel.Counterparty)))
        {
            MessageBox.Show(this,
                "Für eine Ausgabe sind Kategorie, Zahlungsart und Lieferant bzw. Empfänger erforderlich.",
                "Kassenbewegung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // Set before DialogResult, because setting DialogResult closes the window and returns
        // control to the caller of ShowDialog.
        DeleteRequested = true;
        DialogResult = true;
    }
}
