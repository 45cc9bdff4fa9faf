/*
 * Code-behind for the members grid: a double-click runs the view model's edit command, as long as
 * that command can currently execute.
 */
using TelraTor.Handkasse.Backoffice.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelraTor.Handkasse.Backoffice.Views;

public partial class MembersView : UserControl
{
    public MembersView()
    {
        InitializeComponent();
    }

    private void MembersGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Returns early when DataContext is a different type or editing is disabled.
        if (DataContext is not MembersViewModel viewModel || !viewModel.EditCommand.CanExecute(null))
        {
            return;
        }

        viewModel.EditCommand.Execute(null);
    }
}
