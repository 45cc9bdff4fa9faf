/*
 * Declares the message-dialog contract used by the back office, along with the enums for button
 * layouts, icons and the result returned to the caller.
 */
using System.Windows;

namespace TelraTor.Handkasse.Backoffice.Dialogs;

public interface IDialogService
{
    DialogResultKind ShowMessage(
        string title,
        string message,
        DialogIcon icon = DialogIcon.Information,
        DialogButtons buttons = DialogButtons.Ok,
        string? details = null);

    void ShowAbout();
}

public enum DialogResultKind
{
    /// <summary>
    /// Default result of MessageDialogWindow until one of its close handlers sets another value.
    /// </summary>
    None,
    Ok,
    Cancel,
    Yes,
    No
}

public enum DialogButtons
{
    Ok,
    OkCancel,
    YesNo,
    YesNoCancel
}

public enum DialogIcon
{
    Information,
    Success,
    Warning,
    Error,
    Question
}
