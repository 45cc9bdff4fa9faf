namespace TelraTor.Handkasse.Backoffice.Dialogs;

/// <summary>
/// Artikelformular mit Stammdaten, Einstellungen und Varianten im gleichen Arbeitsbereich.
/// </summary>
public partial class ArticleEditDialog : Window
{
    public ArticleEditDialog()
    {
        InitializeComponent();
    }

    private void VariantsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Runs only when the variant command is currently allowed.
        if (DataContext is not ViewModels.ArticlesViewModel viewModel || !viewModel.EditVariantCommand.CanExecute(null))
        {
            return;
        }

        viewModel.EditVariantCommand.Execute(null);
    }
}
