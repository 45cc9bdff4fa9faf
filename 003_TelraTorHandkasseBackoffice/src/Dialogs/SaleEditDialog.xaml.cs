/*
 * Validates the sale dialog and then asks SalesPaymentsViewModel to save the sale. The dialog
 * closes only when the view model reports success.
 */
using System.Globalization;
using System.Windows;
using TelraTor.Handkasse.Backoffice.ViewModels;

namespace TelraTor.Handkasse.Backoffice.Dialogs;

public partial class SaleEditDialog
{
    public SaleEditDialog()
    {
        InitializeComponent();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SalesPaymentsViewModel vm)
        {
            return;
        }

        if (vm.SaleDate is null)
        {
            MessageBox.Show(this, "Bitte ein Verkaufsdatum auswählen.", "Verkauf", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A missing variant, unparsable quantity or quantity of zero or less all lead to the same
        // warning.
        if (vm.SelectedSaleVariant is null ||
            (!decimal.TryParse(vm.SaleQuantityText, NumberStyles.Number, CultureInfo.CurrentCulture, out var quantity) &&
             !decimal.TryParse(vm.SaleQuantityText, NumberStyles.Number, CultureInfo.InvariantCulture, out quantity) ||
             quantity <= 0m))
        {
            MessageBox.Show(this, "Bitte Artikel/Variante und eine Menge größer 0 eingeben.", "Verkauf", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Disabled while the save is awaited, so a second click cannot start another save.
        SaveButton.IsEnabled = false;
        try
        {
            if (await vm.TrySaveSaleAsync())
            {
                DialogResult = true;
            }
        }
        finally
        {
            // After a successful save the window closes; the button is re-enabled only when the
            // dialog is still open, i.e. when the save returned false.
            if (IsVisible)
            {
                SaveButton.IsEnabled = true;
            }
        }
    }
}
