/*
 * Drives the help page. It loads the help topics once and shows them through a collection view
 * that is filtered by the search text and grouped by category. The selection is kept on a visible
 * topic whenever the filter changes. A module title can be mapped to its matching help topic
 * through a fixed table. Opening a topic's module is handed to the navigation delegate given by
 * the owner.
 */
using TelraTor.Handkasse.Backoffice.Infrastructure;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed class HelpViewModel : ObservableObject
{
    /// <summary>
    /// Maps module titles to topic ids, ignoring case. A title that is missing here makes
    /// SelectTopicForContext fall back to the "quickstart" topic.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ContextTopics =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Übersicht"] = "dashboard",
            ["Mitglieder"] = "members",
            ["Artikel & Preise"] = "articles",
            ["Verkäufe"] = "sales",
            ["Zahlungen"] = "payments",
            ["Statistik"] = "statistics",
            ["PayPal"] = "paypal",
            ["Benutzer"] = "users",
            ["Import & Export"] = "csv",
            ["Kasse & Ausgaben"] = "cash-management",
            ["Kassenbuch"] = "cashbook",
            ["Datensicherung"] = "backup",
            ["Deployment-Wizard"] = "deployment",
            ["Einstellungen"] = "settings"
        };

    /// <summary>
    /// Receives the TargetModule title of the selected topic. Navigating is left to the owner of
    /// the view model.
    /// </summary>
    private readonly Action<string> _navigateTo;
    private TelraTor.Handkasse.Backoffice.Help.HelpTopic? _selectedTopic;
    private string _searchText = string.Empty;

    public HelpViewModel(Action<string> navigateTo)
    {
        _navigateTo = navigateTo;
        Topics = new ObservableCollection<TelraTor.Handkasse.Backoffice.Help.HelpTopic>(
            TelraTor.Handkasse.Backoffice.Help.HelpContent.CreateTopics());
        // GetDefaultView returns the collection's shared default view. Every binding to Topics
        // that uses the default view sees this same filter and grouping.
        FilteredTopics = System.Windows.Data.CollectionViewSource.GetDefaultView(Topics);
        FilteredTopics.Filter = MatchesFilter;
        FilteredTopics.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Category"));

        ClearSearchCommand = new RelayCommand(ClearSearch);
        // Can run only while the selected topic names a module. The SelectedTopic setter calls
        // InvalidateRequerySuggested so that WPF checks this again.
        OpenModuleCommand = new RelayCommand(OpenModule, () => SelectedTopic?.TargetModule is not null);
        // Stays null when CreateTopics yields no topics.
        SelectedTopic = Topics.FirstOrDefault();
    }

    public ObservableCollection<TelraTor.Handkasse.Backoffice.Help.HelpTopic> Topics { get; }
    public System.ComponentModel.ICollectionView FilteredTopics { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // SetProperty returns false for an unchanged value. In that case the view is not
            // refreshed and the selection is left alone.
            if (!SetProperty(ref _searchText, value))
                return;

            FilteredTopics.Refresh();
            // A selection that still matches is kept. Otherwise the first visible topic is chosen,
            // or null when nothing matches.
            if (SelectedTopic is null || !MatchesFilter(SelectedTopic))
                SelectedTopic = FilteredTopics.Cast<TelraTor.Handkasse.Backoffice.Help.HelpTopic>().FirstOrDefault();
            OnPropertyChanged(nameof(ResultText));
        }
    }

    public TelraTor.Handkasse.Backoffice.Help.HelpTopic? SelectedTopic
    {
        get => _selectedTopic;
        set
        {
            if (!SetProperty(ref _selectedTopic, value))
                return;

            OnPropertyChanged(nameof(HasSelectedTopic));
            OnPropertyChanged(nameof(CanOpenModule));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool HasSelectedTopic => SelectedTopic is not null;
    public bool CanOpenModule => SelectedTopic?.TargetModule is not null;
    /// <summary>
    /// A blank search shows the full count. Otherwise the view's items are counted, so with three
    /// matches it reads "3 Treffer".
    /// </summary>
    public string ResultText => string.IsNullOrWhiteSpace(SearchText)
        ? $"{Topics.Count} Hilfethemen"
        : $"{FilteredTopics.Cast<object>().Count()} Treffer";

    public ICommand ClearSearchCommand { get; }
    public ICommand OpenModuleCommand { get; }

    public void SelectTopicForContext(string? moduleTitle)
    {
        // A null or unknown title falls back to "quickstart".
        var topicId = moduleTitle is not null && ContextTopics.TryGetValue(moduleTitle, out var id)
            ? id
            : "quickstart";

        // The search is cleared first so the wanted topic is not hidden by the filter. The
        // selection this step may make is then replaced below.
        SearchText = string.Empty;
        SelectedTopic = Topics.FirstOrDefault(topic => string.Equals(topic.Id, topicId, StringComparison.OrdinalIgnoreCase))
            ?? Topics.FirstOrDefault();
    }

    private bool MatchesFilter(object candidate)
    {
        if (candidate is not TelraTor.Handkasse.Backoffice.Help.HelpTopic topic)
            return false;

        if (string.IsNullOrWhiteSpace(SearchText))
            return true;

        // Splitting with RemoveEmptyEntries and TrimEntries means double spaces produce no empty
        // terms.
        var terms = SearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Every term must occur somewhere in the corpus, ignoring case under the current culture.
        // For example, "kasse buch" matches a corpus that contains both "Kassen" and "buch".
        return terms.All(term => topic.SearchCorpus.Contains(term, StringComparison.CurrentCultureIgnoreCase));
    }

    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    private void OpenModule()
    {
        var moduleTitle = SelectedTopic?.TargetModule;
        // A topic without a module title does nothing here.
        if (!string.IsNullOrEmpty(moduleTitle))
            _navigateTo(moduleTitle);
    }
}
