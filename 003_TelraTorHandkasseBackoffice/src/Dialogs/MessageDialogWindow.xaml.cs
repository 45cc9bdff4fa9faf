/*
 * Custom modal message window. The constructor fills get-only display properties for title,
 * message, optional details and icon, then adapts the up to three buttons to the requested layout
 * and binds the window to itself. Each close path writes Result before closing: the button
 * handlers, the header close button and the Escape key. MessageDialogService reads Result after
 * ShowDialog returns.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TelraTor.Handkasse.Backoffice.Dialogs;

public partial class MessageDialogWindow
{
    /// <summary>
    /// Kept so the click handlers can tell whether the primary and secondary buttons mean Ok/Cancel
    /// or Yes/No.
    /// </summary>
    private readonly DialogButtons _buttons;

    public MessageDialogWindow(string title, string message, DialogIcon icon, DialogButtons buttons, string? details)
    {
        InitializeComponent();

        _buttons = buttons;
        DialogTitle = title;
        Message = message;
        Details = details;
        DetailsVisibility = string.IsNullOrWhiteSpace(details) ? Visibility.Collapsed : Visibility.Visible;

        var iconInfo = GetIcon(icon);
        IconGlyph = iconInfo.Glyph;
        IconBackground = iconInfo.Background;

        ConfigureButtons(buttons);
        // Binding to itself lets the XAML read the properties above; it runs last, after every
        // property has been assigned.
        DataContext = this;
    }

    public string DialogTitle { get; }

    public string Message { get; }

    public string? Details { get; }

    public Visibility DetailsVisibility { get; }

    public string IconGlyph { get; }

    public Brush IconBackground { get; }

    public DialogResultKind Result { get; private set; } = DialogResultKind.None;

    private void ConfigureButtons(DialogButtons buttons)
    {
        // Both optional buttons start collapsed, so only the buttons the chosen layout turns on
        // are shown.
        TertiaryButton.Visibility = Visibility.Collapsed;
        SecondaryButton.Visibility = Visibility.Collapsed;

        switch (buttons)
        {
            case DialogButtons.Ok:
                PrimaryButton.Content = "OK";
                PrimaryButton.IsDefault = true;
                break;
            case DialogButtons.OkCancel:
                PrimaryButton.Content = "OK";
                PrimaryButton.IsDefault = true;
                SecondaryButton.Content = "Abbrechen";
                SecondaryButton.IsCancel = true;
                SecondaryButton.Visibility = Visibility.Visible;
                break;
            case DialogButtons.YesNo:
                PrimaryButton.Content = "Ja";
                PrimaryButton.IsDefault = true;
                SecondaryButton.Content = "Nein";
                SecondaryButton.IsCancel = true;
                SecondaryButton.Visibility = Visibility.Visible;
                break;
            // Here the "Nein" button is not the cancel button; IsCancel moves to the tertiary
            // "Abbrechen", so cancelling yields Cancel rather than No.
            case DialogButtons.YesNoCancel:
                PrimaryButton.Content = "Ja";
                PrimaryButton.IsDefault = true;
                SecondaryButton.Content = "Nein";
                SecondaryButton.Visibility = Visibility.Visible;
                TertiaryButton.Content = "Abbrechen";
                TertiaryButton.IsCancel = true;
                TertiaryButton.Visibility = Visibility.Visible;
                break;
        }
    }

    /// <summary>
    /// Maps each icon kind to a glyph and a solid background brush; Information and any unlisted
    /// value use the default arm.
    /// </summary>
    private static (string Glyph, Brush Background) GetIcon(DialogIcon icon)
    {
        return icon switch
        {
            DialogIcon.Success => ("\uE73E", new SolidColorBrush(Color.FromRgb(25, 118, 74))),
            DialogIcon.Warning => ("\uE7BA", new SolidColorBrush(Color.FromRgb(164, 104, 8))),
            DialogIcon.Error => ("\uEA39", new SolidColorBrush(Color.FromRgb(167, 53, 53))),
            DialogIcon.Question => ("\uE897", new SolidColorBrush(Color.FromRgb(22, 139, 137))),
            _ => ("\uE946", new SolidColorBrush(Color.FromRgb(27, 76, 112)))
        };
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        // Example: with YesNo or YesNoCancel the primary button returns Yes; with Ok or OkCancel
        // it returns Ok.
        Result = _buttons is DialogButtons.YesNo or DialogButtons.YesNoCancel
            ? DialogResultKind.Yes
            : DialogResultKind.Ok;

        Close();
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        Result = _buttons is DialogButtons.YesNo or DialogButtons.YesNoCancel
            ? DialogResultKind.No
            : DialogResultKind.Cancel;

        Close();
    }

    /// <summary>
    /// Only visible in the YesNoCancel layout, so it always means Cancel.
    /// </summary>
    private void TertiaryButton_Click(object sender, RoutedEventArgs e)
    {
        Result = DialogResultKind.Cancel;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Result = DialogResultKind.Cancel;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is actually down, so the window is only dragged
        // while it is pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the preview phase, so Escape closes with Cancel whichever control has focus,
        // even in the Ok-only layout.
        if (e.Key == Key.Escape)
        {
            Result = DialogResultKind.Cancel;
            Close();
        }
    }
}
