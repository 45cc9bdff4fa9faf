/*
 * Code-behind for the cash book report: a double-click on the entries grid opens the selected
 * entry through the view model's command, if the command allows it.
 */
using TelraTor.Handkasse.Backoffice.ViewModels;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelraTor.Handkasse.Backoffice.Views;

public partial class CashBookReportView : UserControl
{
    public CashBookReportView()
    {
        InitializeComponent();
    }

    private void EntriesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CashBookReportViewModel viewModel && viewModel.OpenEntryCommand.CanExecute(null))
        {
            viewModel.OpenEntryCommand.Execute(null);
        }
    }
}
