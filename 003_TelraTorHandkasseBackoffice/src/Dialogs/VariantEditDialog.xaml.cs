/*
 * Saves a variant through ArticlesViewModel and closes the dialog only if the save completes
 * without an exception.
 */
using System;
using System.Windows;
using TelraTor.Handkasse.Backoffice.ViewModels;

namespace TelraTor.Handkasse.Backoffice.Dialogs;

public partial class VariantEditDialog
{
    public VariantEditDialog()
    {
        InitializeComponent();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ArticlesViewModel vm)
        {
            return;
        }

        SaveButton.IsEnabled = false;
        try
        {
            // Any exception from the save is shown as an error and keeps the dialog open; the
            // finally block re-enables the button in either case.
            await vm.SaveVariantFromDialogAsync();
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Variante", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }
}
