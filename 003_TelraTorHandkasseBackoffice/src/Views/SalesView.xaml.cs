/*
 * Code-behind for the sales grid that hides the paid-amount and sale-number columns as the view
 * gets narrower, and turns a double-click on the grid into the view model's edit command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.ViewModels;

namespace TelraTor.Handkasse.Backoffice.Views;

public partial class SalesView
{
    public SalesView()
    {
        InitializeComponent();
    }

    private void View_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Skip while either named column is still null.
        if (PaidAmountColumn is null || SaleNumberColumn is null)
            return;
        PaidAmountColumn.Visibility = e.NewSize.Width < 930 ? Visibility.Collapsed : Visibility.Visible;
        // At a width of 850 only the paid-amount column is hidden, and below 820 both are hidden.
        SaleNumberColumn.Visibility = e.NewSize.Width < 820 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SalesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not SalesModuleViewModel viewModel)
            return;

        // Do nothing when the command cannot run, so a double-click follows the same rule as the
        // edit command itself.
        if (!viewModel.EditCommand.CanExecute(null))
            return;

        viewModel.EditCommand.Execute(null);
    }
}
