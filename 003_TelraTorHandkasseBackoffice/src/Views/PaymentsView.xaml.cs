/*
 * Code-behind for payments that collapses the status and method columns on narrow widths. A
 * double-click on the grid runs the view model's edit command when it is enabled.
 */
using TelraTor.Handkasse.Backoffice.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelraTor.Handkasse.Backoffice.Views;

public partial class PaymentsView : UserControl
{
    public PaymentsView()
    {
        InitializeComponent();
    }

    private void View_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Both columns must exist before their visibility can be set.
        if (PaymentStatusColumn is null || PaymentMethodColumn is null)
        {
            return;
        }

        // Status is hidden below 900 and method below 760. At a width of 800, only status is
        // hidden.
        PaymentStatusColumn.Visibility = e.NewSize.Width < 900 ? Visibility.Collapsed : Visibility.Visible;
        PaymentMethodColumn.Visibility = e.NewSize.Width < 760 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void PaymentsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The DataContext type check and the CanExecute check each return early on their own.
        if (DataContext is not PaymentsModuleViewModel viewModel)
        {
            return;
        }

        if (!viewModel.EditCommand.CanExecute(null))
        {
            return;
        }

        viewModel.EditCommand.Execute(null);
    }
}
