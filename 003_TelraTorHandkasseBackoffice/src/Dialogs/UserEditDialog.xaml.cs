/*
 * Validates the user editor before closing it. The password is copied from the PasswordBox into
 * UsersViewModel, then the dialog checks the required fields, password length, username format and
 * password byte size in turn. The first failure shows a warning and keeps the dialog open.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using TelraTor.Handkasse.Backoffice.ViewModels;

namespace TelraTor.Handkasse.Backoffice.Dialogs;

public partial class UserEditDialog
{
    public UserEditDialog()
    {
        InitializeComponent();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not UsersViewModel vm)
        {
            return;
        }

        // PasswordBox can not provide real binding due WPF security model.
        vm.Password = PasswordInput.Password;

        if (string.IsNullOrWhiteSpace(vm.DisplayName) || string.IsNullOrWhiteSpace(vm.Email))
        {
            MessageBox.Show(this, "Anzeigename und E-Mail-Adresse sind erforderlich.", "Benutzer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Create mode is detected from the editor title; creating a user requires at least 12
        // characters, so an empty password is rejected too.
        if (vm.EditorTitle.Contains("anlegen", StringComparison.OrdinalIgnoreCase) && vm.Password.Length < 12)
        {
            MessageBox.Show(this, "Das Startpasswort muss mindestens 12 Zeichen lang sein.", "Benutzer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Outside create mode an empty password passes, but any non-empty one still needs 12
        // characters.
        if (vm.Password.Length > 0 && vm.Password.Length < 12)
        {
            MessageBox.Show(this, "Ein neues Passwort muss mindestens 12 Zeichen lang sein.", "Benutzer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The username is optional. When given, it is trimmed and must be 3 to 64 ASCII letters,
        // digits, dots, underscores or hyphens, starting with a letter or digit.
        if (!string.IsNullOrWhiteSpace(vm.Username) && !Regex.IsMatch(vm.Username.Trim(), @"\A[a-zA-Z0-9][a-zA-Z0-9._-]{2,63}\z"))
        {
            MessageBox.Show(this, "Bitte einen gültigen Benutzernamen mit 3 bis 64 Zeichen eingeben (a–z, 0–9, Punkt, Unterstrich oder Bindestrich).", "Benutzer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Counts UTF-8 bytes, not characters; for example, 40 "ä" are 40 characters but 80 bytes
        // and are rejected.
        if (Encoding.UTF8.GetByteCount(vm.Password) > 72)
        {
            MessageBox.Show(this, "Das Passwort darf maximal 72 Bytes lang sein (Umlaute zählen mehrfach).", "Benutzer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
