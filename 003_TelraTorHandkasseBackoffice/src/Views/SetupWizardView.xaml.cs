/*
 * Keeps two password boxes in step with a DeploymentWizardViewModel's ServerPassword and
 * PrivateKeyPassphrase in both directions. On load and on every DataContext change, the view
 * model's values are pushed into the boxes. Each later edit in a box is copied back to the view
 * model. Unloading the control calls SaveSettings on the view model, if one is present.
 */
using TelraTor.Handkasse.Backoffice.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace TelraTor.Handkasse.Backoffice.Views;

public partial class SetupWizardView : UserControl
{
    /// <summary>
    /// True only while the boxes are being filled from the view model, so that the PasswordChanged
    /// handlers do not write those same values straight back.
    /// </summary>
    private bool _isSynchronizingPasswords;

    public SetupWizardView()
    {
        InitializeComponent();
        Loaded += SetupWizardView_Loaded;
        Unloaded += SetupWizardView_Unloaded;
        DataContextChanged += SetupWizardView_DataContextChanged;
    }

    /// <summary>
    /// Null when the DataContext is missing or of another type, and each handler then returns
    /// without doing anything.
    /// </summary>
    private DeploymentWizardViewModel? ViewModel => DataContext as DeploymentWizardViewModel;

    private void SetupWizardView_Loaded(object sender, RoutedEventArgs e)
    {
        SynchronizePasswordBoxes();
    }

    private void SetupWizardView_Unloaded(object sender, RoutedEventArgs e)
    {
        ViewModel?.SaveSettings();
    }

    private void SetupWizardView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        SynchronizePasswordBoxes();
    }

    private void SynchronizePasswordBoxes()
    {
        DeploymentWizardViewModel? viewModel = ViewModel;
        if (viewModel is null)
        {
            return;
        }

        _isSynchronizingPasswords = true;
        try
        {
            ServerPasswordBox.Password = viewModel.ServerPassword;
            PrivateKeyPassphraseBox.Password = viewModel.PrivateKeyPassphrase;
        }
        finally
        {
            _isSynchronizingPasswords = false;
        }
    }

    private void ServerPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_isSynchronizingPasswords || ViewModel is null || sender is not PasswordBox passwordBox)
        {
            return;
        }

        ViewModel.ServerPassword = passwordBox.Password;
    }

    private void PrivateKeyPassphraseBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_isSynchronizingPasswords || ViewModel is null || sender is not PasswordBox passwordBox)
        {
            return;
        }

        ViewModel.PrivateKeyPassphrase = passwordBox.Password;
    }
}
