/*
 * Code-behind for cash management that hides less important grid columns as the view narrows. A
 * double-click on an entry runs the view model's open-entry command when that command allows it.
 */
using TelraTor.Handkasse.Backoffice.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelraTor.Handkasse.Backoffice.Views;

public partial class CashManagementView : UserControl
{
    public CashManagementView()
    {
        InitializeComponent();
    }

    private void View_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // If any named column is still null, the handler returns and changes no visibility.
        if (CashCategoryColumn is null || CashPaymentMethodColumn is null || CashCounterpartyColumn is null || CashReceiptColumn is null || CashCreatedByColumn is null)
        {
            return;
        }

        // Columns drop out as the width shrinks, in this order: created-by below 1100, receipt
        // below 990, payment method below 950, category below 900 and counterparty below 820. At
        // exactly 950, only created-by and receipt are hidden.
        CashCreatedByColumn.Visibility = e.NewSize.Width < 1100 ? Visibility.Collapsed : Visibility.Visible;
        CashReceiptColumn.Visibility = e.NewSize.Width < 990 ? Visibility.Collapsed : Visibility.Visible;
        CashCategoryColumn.Visibility = e.NewSize.Width < 900 ? Visibility.Collapsed : Visibility.Visible;
        CashPaymentMethodColumn.Visibility = e.NewSize.Width < 950 ? Visibility.Collapsed : Visibility.Visible;
        CashCounterpartyColumn.Visibility = e.NewSize.Width < 820 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void EntriesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Skipped when DataContext is not the cash management view model or the command is
        // disabled.
        if (DataContext is not CashManagementViewModel viewModel || !viewModel.OpenEntryCommand.CanExecute(null))
        {
            return;
        }

        viewModel.OpenEntryCommand.Execute(null);
    }
}
