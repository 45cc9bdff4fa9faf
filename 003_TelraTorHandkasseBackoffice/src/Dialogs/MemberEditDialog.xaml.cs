/*
 * Guards the member editor's save button: closes with a positive result only when the bound
 * MembersViewModel has both names.
 */
using System.Windows;
using TelraTor.Handkasse.Backoffice.ViewModels;

namespace TelraTor.Handkasse.Backoffice.Dialogs;

public partial class MemberEditDialog
{
    public MemberEditDialog()
    {
        InitializeComponent();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MembersViewModel vm)
        {
            return;
        }

        // Whitespace-only names count as missing, so "  " is rejected like an empty field.
        if (string.IsNullOrWhiteSpace(vm.FirstName) || string.IsNullOrWhiteSpace(vm.LastName))
        {
            MessageBox.Show(this, "Vorname und Nachname sind erforderlich.", "Mitglied", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
