/*
 * Double-clicking the users grid runs the UsersViewModel's EditCommand, but only when CanExecute
 * returns true for a null parameter.
 */
using TelraTor.Handkasse.Backoffice.ViewModels;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelraTor.Handkasse.Backoffice.Views;

public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();
    }

    private void UsersGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is UsersViewModel viewModel && viewModel.EditCommand.CanExecute(null))
        {
            viewModel.EditCommand.Execute(null);
        }
    }
}
