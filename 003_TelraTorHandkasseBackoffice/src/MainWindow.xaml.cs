/*
 * Builds the main window by creating the concrete services, handing them to one view model and
 * making that view model the DataContext. The window is sized to the screen work area once its
 * handle exists. When loading finishes, the web API status is refreshed first and a silent update
 * check runs after it. Local state is saved when the window closes.
 */
using TelraTor.Handkasse.Deployment;
using TelraTor.Handkasse.Backoffice.Services;
using TelraTor.Handkasse.Backoffice.ViewModels;
using System.Windows;

namespace TelraTor.Handkasse.Backoffice;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindow()
    {
        InitializeComponent();

        Dialogs.IDialogService dialogService = new Dialogs.MessageDialogService();
        IDeploymentService deploymentService = new SshDeploymentService();
        IWebApiConnectionService webApiConnectionService = new WebApiConnectionService();
        IUpdateService updateService = new UpdateService();
        IDeploymentWizardSettingsService deploymentWizardSettingsService = new DeploymentWizardSettingsService();
        // The API client gets the same connection service instance that the view model receives.
        IHandkasseApiClient handkasseApiClient = new HandkasseApiClient(webApiConnectionService);
        var isClientMode = BackofficeModeService.IsClientMode();
        _viewModel = new MainWindowViewModel(dialogService, webApiConnectionService, handkasseApiClient, updateService, deploymentService, deploymentWizardSettingsService, isClientMode);
        DataContext = _viewModel;
        SourceInitialized += (_, _) => FitToWorkingArea();
        Loaded += async (_, _) =>
        {
            await _viewModel.RefreshWebApiStatusAsync();
            await _viewModel.CheckForUpdatesAsync(silent: true);
        };
        Closing += (_, _) => _viewModel.SaveLocalState();
    }

    private void FitToWorkingArea()
    {
        var workingArea = SystemParameters.WorkArea;
        // Example: a 1920x1040 work area gives 1896x1016. The 640x480 floor keeps a usable size
        // even on smaller screens.
        var availableWidth = Math.Max(640, workingArea.Width - 24);
        var availableHeight = Math.Max(480, workingArea.Height - 24);

        // Minimums are lowered first so that they never exceed the new maximums set below.
        MinWidth = Math.Min(MinWidth, availableWidth);
        MinHeight = Math.Min(MinHeight, availableHeight);
        MaxWidth = availableWidth;
        MaxHeight = availableHeight;
        Width = Math.Min(Width, availableWidth);
        Height = Math.Min(Height, availableHeight);

        // Centering uses the already clamped Width and Height.
        Left = workingArea.Left + ((workingArea.Width - Width) / 2);
        Top = workingArea.Top + ((workingArea.Height - Height) / 2);
    }
}
