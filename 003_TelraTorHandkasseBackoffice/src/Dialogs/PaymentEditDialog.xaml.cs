/*
 * Checks the payment dialog's date, amount and payment method on the bound SalesPaymentsViewModel
 * in that order. The first failing check shows its own warning and keeps the dialog open.
 */
using System.Globalization;
using System.Windows;
using TelraTor.Handkasse.Backoffice.ViewModels;

namespace TelraTor.Handkasse.Backoffice.Dialogs;

public partial class PaymentEditDialog
{
    public PaymentEditDialog()
    {
        InitializeComponent();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SalesPaymentsViewModel vm)
        {
            return;
        }

        if (vm.PaymentDate is null)
        {
            MessageBox.Show(this, "Bitte ein Zahlungsdatum auswählen.", "Zahlung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Unlike the stock and opening-balance dialogs, zero is rejected here: the amount must be
        // strictly positive.
        if (!decimal.TryParse(vm.PaymentAmountText, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount) &&
            !decimal.TryParse(vm.PaymentAmountText, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) ||
            amount <= 0m)
        {
            MessageBox.Show(this, "Bitte einen Zahlungsbetrag größer 0 eingeben.", "Zahlung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only reached once date and amount are valid, so the user fixes one problem at a time.
        if (vm.SelectedPaymentMethod is null)
        {
            MessageBox.Show(this, "Bitte eine Zahlungsart auswählen.", "Zahlung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
