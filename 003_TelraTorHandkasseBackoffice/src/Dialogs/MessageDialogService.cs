/*
 * Implements IDialogService by opening the custom message window or the about dialog modally,
 * owned by the application's main window when one exists.
 */
using System.Windows;

namespace TelraTor.Handkasse.Backoffice.Dialogs;

public sealed class MessageDialogService : IDialogService
{
    public DialogResultKind ShowMessage(string title, string message, DialogIcon icon = DialogIcon.Information, DialogButtons buttons = DialogButtons.Ok, string? details = null)
    {
        var dialog = new MessageDialogWindow(title, message, icon, buttons, details)
        {
            Owner = Application.Current?.MainWindow
        };

        dialog.ShowDialog();
        // ShowDialog blocks until the window closes, so Result already holds whichever value its
        // close handler set.
        return dialog.Result;
    }

    public void ShowAbout()
    {
        var dialog = new AboutDialog
        {
            Owner = Application.Current?.MainWindow
        };

        dialog.ShowDialog();
    }
}
