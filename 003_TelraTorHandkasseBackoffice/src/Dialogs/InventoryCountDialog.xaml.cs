/*
 * Validates the stock-count dialog before it closes. The entered date and actual-stock text are
 * read from the bound ArticlesViewModel, and the dialog closes with a positive result only when
 * both pass.
 */
using System.Globalization;
using System.Windows;
using TelraTor.Handkasse.Backoffice.ViewModels;

namespace TelraTor.Handkasse.Backoffice.Dialogs;

public partial class InventoryCountDialog
{
    public InventoryCountDialog()
    {
        InitializeComponent();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ArticlesViewModel vm)
        {
            return;
        }

        if (vm.StockCountDate is null)
        {
            MessageBox.Show(this, "Bitte ein Datum für die Bestandsaufnahme auswählen.", "Bestand", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Parses with the current culture first and falls back to the invariant culture. Text that
        // parses in neither, or a negative amount, shows the warning; zero is accepted.
        if (!decimal.TryParse(vm.StockActualText, NumberStyles.Number, CultureInfo.CurrentCulture, out var stockActual) &&
            !decimal.TryParse(vm.StockActualText, NumberStyles.Number, CultureInfo.InvariantCulture, out stockActual) ||
            stockActual < 0m)
        {
            MessageBox.Show(this, "Bitte einen Ist-Bestand größer oder gleich 0 eingeben.", "Bestand", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Setting DialogResult closes the modal window and makes ShowDialog return true; the
        // validated values stay in the view model.
        DialogResult = true;
    }
}
