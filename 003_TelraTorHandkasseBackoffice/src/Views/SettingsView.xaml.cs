/*
 * Copies each change of the password box into the SettingsViewModel's PayPalClientSecret; nothing
 * here writes the view model's value back into the box.
 */
using TelraTor.Handkasse.Backoffice.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace TelraTor.Handkasse.Backoffice.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void PayPalSecretBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Does nothing when the DataContext is not a SettingsViewModel.
        if (DataContext is SettingsViewModel viewModel && sender is PasswordBox passwordBox)
        {
            viewModel.PayPalClientSecret = passwordBox.Password;
        }
    }
}
