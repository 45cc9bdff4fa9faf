/*
 * Code-behind for the articles grid: a double-click runs the view model's edit-article command,
 * but only when that command reports it can execute.
 */
using TelraTor.Handkasse.Backoffice.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelraTor.Handkasse.Backoffice.Views;

public partial class ArticlesView : UserControl
{
    public ArticlesView()
    {
        InitializeComponent();
    }

    private void ArticlesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Nothing happens without the expected view model, for example while DataContext is still
        // unset.
        if (DataContext is not ArticlesViewModel viewModel || !viewModel.EditArticleCommand.CanExecute(null))
        {
            return;
        }

        viewModel.EditArticleCommand.Execute(null);
    }
}
