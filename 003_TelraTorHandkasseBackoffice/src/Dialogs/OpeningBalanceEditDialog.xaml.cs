/*
 * Validates the opening-balance dialog against the bound CashManagementViewModel before closing it
 * with a positive result.
 */
using System.Globalization;
using System.Windows;
using TelraTor.Handkasse.Backoffice.ViewModels;

namespace TelraTor.Handkasse.Backoffice.Dialogs;

public partial class OpeningBalanceEditDialog
{
    public OpeningBalanceEditDialog()
    {
        InitializeComponent();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CashManagementViewModel vm)
        {
            return;
        }

        // One combined check: a missing reference date, text that parses in neither the current
        // nor the invariant culture, or a negative amount all show the same warning. Zero is
        // allowed.
        if (vm.OpeningDate is null ||
            (!decimal.TryParse(vm.OpeningBalanceText, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount) &&
             !decimal.TryParse(vm.OpeningBalanceText, NumberStyles.Number, CultureInfo.InvariantCulture, out amount)) ||
            amount < 0m)
        {
            MessageBox.Show(this, "Bitte einen Startbestand ab 0 und einen Stichtag eingeben.", "Startbestand", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
