namespace TelraTor.Handkasse.Backoffice.Dialogs;

/// <summary>
/// None stays the result until a button, the close button or Escape sets one.
/// </summary>
public enum DialogResultKind
{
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
