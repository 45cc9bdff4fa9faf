/*
 * Describes one navigation entry: title, glyph and the view model it opens. Entries marked as
 * needing the web API are enabled or disabled as its availability changes. The tooltip explains
 * why an entry is disabled.
 */
using TelraTor.Handkasse.Backoffice.Infrastructure;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed class NavigationItemViewModel(string title, string glyph, object viewModel, bool requiresWebApi = false, bool isEnabled = true) : ObservableObject
{
    private bool _isEnabled = isEnabled;

    public string Title { get; } = title;
    public string Glyph { get; } = glyph;
    public object ViewModel { get; } = viewModel;
    public bool RequiresWebApi { get; } = requiresWebApi;
    public bool IsEnabled
    {
        get => _isEnabled;
        private set
        {
            if (SetProperty(ref _isEnabled, value))
            {
                // ToolTip is computed from IsEnabled, so it must be re-announced whenever
                // IsEnabled changes.
                OnPropertyChanged(nameof(ToolTip));
            }
        }
    }

    public string? ToolTip => IsEnabled
        ? null
        : RequiresWebApi
            ? "Dieses Modul benötigt eine erreichbare TelraTor.Handkasse Web-API."
            : "Dieses Modul ist derzeit nicht verfügbar.";

    /// <summary>
    /// Entries that do not need the web API ignore this call and keep their constructor-given
    /// enabled state.
    /// </summary>
    public void SetWebApiAvailable(bool isAvailable)
    {
        if (RequiresWebApi)
        {
            IsEnabled = isAvailable;
        }
    }
}
