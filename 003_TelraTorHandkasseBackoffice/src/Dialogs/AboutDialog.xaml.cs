/*
 * Shows program information. The constructor reads version, runtime framework and operating system
 * once into read-only properties and binds the window to itself for the XAML. The window closes by
 * button or Escape and can be dragged by its header.
 */
namespace TelraTor.Handkasse.Backoffice.Dialogs;

/// <summary>
/// Programminfo mit Version, Framework und Website.
/// </summary>
public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();

        // Prefers the informational version, then the assembly version number, then a fixed
        // string, so Version is never null even without an entry assembly.
        Version = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
            ?? "0.6.22";

        Framework = RuntimeInformation.FrameworkDescription;
        OperatingSystem = RuntimeInformation.OSDescription;
        DataContext = this;
    }

    public string Version { get; }
    public string Framework { get; }
    public string OperatingSystem { get; }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void WebsiteLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marking the event handled stops the Hyperlink from also trying to navigate.
        e.Handled = true;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
