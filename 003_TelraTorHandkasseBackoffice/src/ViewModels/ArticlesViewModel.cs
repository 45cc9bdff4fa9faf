/*
 * Drives the article, variant, price and stock screens of the back office, talking to the server
 * through the API client and showing results through the dialog service. One instance serves as
 * DataContext for the list view and for every modal editor it opens, so its editor fields (the
 * _editing* ids and the text properties) are shared state across all of them. Commands open a
 * dialog, let it bind to these fields, then save through the API and reload, usually by calling
 * LoadArticleAsync or RefreshAsync. A new article's first variant and price travel inside the
 * article save, while later variants and prices are saved separately.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Windows.Data;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.Dialogs;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

/// <summary>
/// ActivateAsync loads the list on first activation, and the commands then run the edit flows.
/// Failures from async commands reach ShowException, and that includes the
/// InvalidOperationException thrown by the validation methods.
/// </summary>
public sealed class ArticlesViewModel : ObservableObject, IAsyncActivatable
{
    private readonly IHandkasseApiClient _apiClient;
    private readonly IDialogService _dialogService;
    private ArticleSummaryDto? _selectedArticle;
    private ArticleVariantDto? _selectedVariant;
    /// <summary>
    /// Zero means the editor holds an article that has not been saved yet. A positive value is the
    /// server id that saves and reloads are sent to.
    /// </summary>
    private long _editingArticleId;
    /// <summary>
    /// Zero means the variant editor is creating a new variant, so SaveVariantAsync sends
    /// BuildInitialVariantRequest. A positive value means an existing variant is being updated.
    /// </summary>
    private long _editingVariantId;
    /// <summary>
    /// Id of the price period the next variant save updates. Zero makes SaveVariantAsync add a new
    /// price period instead.
    /// </summary>
    private long _editingPriceId;
    private string? _articleNumber;
    private ArticlePriorityOption _selectedArticlePriority;
    private string? _sku;
    private bool _trackInventory;
    /// <summary>
    /// Stock quantity shown by CurrentStockText. It is set from the server's answer and is separate
    /// from the editable fields.
    /// </summary>
    private decimal _editingStock;
    /// <summary>
    /// Set only after a successful RefreshAsync, so ActivateAsync retries the load if an earlier
    /// one failed.
    /// </summary>
    private bool _isLoaded;

    public ObservableCollection<ArticleSummaryDto> Articles { get; } = new();

    public ObservableCollection<ArticleVariantDto> Variants { get; } = new();

    public ObservableCollection<ArticlePriceDto> PriceHistory { get; } = new();

    public ArticlesViewModel(IHandkasseApiClient apiClient, IDialogService dialogService)
    {
        _apiClient = apiClient;
        _dialogService = dialogService;

        // The default view wraps Articles, so filtering happens in the view and the underlying
        // collection always keeps every loaded article.
        ArticlesView = CollectionViewSource.GetDefaultView(Articles);
        ArticlesView.Filter = FilterArticle;

        // Each command's CanExecute lambda reads current state. The setters below call
        // CommandManager.InvalidateRequerySuggested so that buttons re-check it when the state
        // changes.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, exceptionHandler: ShowException);
        NewArticleCommand = new AsyncRelayCommand(NewArticleAsync, exceptionHandler: ShowException);
        EditArticleCommand = new AsyncRelayCommand(EditArticleAsync, () => SelectedArticle is not null, ShowException);
        DeleteArticleCommand = new AsyncRelayCommand(DeleteArticleAsync, () => SelectedArticle is not null, ShowException);
        SaveArticleCommand = new AsyncRelayCommand(SaveArticleAsync, CanSaveArticle, ShowException);
        NewVariantCommand = new RelayCommand(ShowNewVariantDialog, () => IsArticlePersisted);
        EditVariantCommand = new RelayCommand(ShowSelectedVariantDialog, () => SelectedVariant is not null);
        DeleteVariantCommand = new AsyncRelayCommand(DeleteVariantAsync, () => SelectedVariant is not null, ShowException);
        SaveVariantCommand = new AsyncRelayCommand(SaveVariantAsync, CanSaveVariant, ShowException);
        // Starting a new price period or recording stock needs a variant that already exists on
        // the server.
        NewPricePeriodCommand = new RelayCommand(BeginNewPricePeriod, () => _editingVariantId > 0);
        RecordStockCommand = new AsyncRelayCommand(RecordStockAsync, () => _editingVariantId > 0, ShowException);
        ArticlePriorities =
        [
            new ArticlePriorityOption("High", "Hoch"),
            new ArticlePriorityOption("Medium", "Mittel"),
            new ArticlePriorityOption("Low", "Niedrig")
        ];
        // "Medium" is the default priority, and it is also the fallback when the server sends a
        // priority value that is not in this list.
        _selectedArticlePriority = ArticlePriorities[1];
    }

    public ICollectionView ArticlesView { get; }

    public IReadOnlyList<ArticlePriorityOption> ArticlePriorities { get; }

    public ArticleSummaryDto? SelectedArticle
    {
        get => _selectedArticle;
        set
        {
            if (SetProperty(ref _selectedArticle, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public ArticleVariantDto? SelectedVariant
    {
        get => _selectedVariant;
        set
        {
            if (SetProperty(ref _selectedVariant, value))
            {
                // Both texts depend on the selected variant, so bindings must re-read them
                // whenever it changes.
                OnPropertyChanged(nameof(CurrentStockText));
                OnPropertyChanged(nameof(CurrentPriceText));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string? ArticleNumber
    {
        get => _articleNumber;
        set => SetProperty(ref _articleNumber, value);
    }

    private string _searchText = string.Empty;

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetProperty(ref _searchText, value))
            {
                return;
            }
            // The view is refreshed before the status is updated, because UpdateListStatus counts
            // the items that the refreshed filter lets through.
            ArticlesView.Refresh();
            UpdateListStatus();
        }
    }

    private string _articleName = string.Empty;

    public string ArticleName
    {
        get => _articleName;
        set
        {
            if (SetProperty(ref _articleName, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public ArticlePriorityOption SelectedArticlePriority
    {
        get => _selectedArticlePriority;
        set => SetProperty(ref _selectedArticlePriority, value);
    }

    private bool _articleIsActive = true;

    public bool ArticleIsActive
    {
        get => _articleIsActive;
        set => SetProperty(ref _articleIsActive, value);
    }

    public string ArticleEditorTitle => _editingArticleId <= 0 ? "Artikel anlegen" : "Artikel bearbeiten";
    public System.Windows.Visibility InitialArticleVisibility => IsArticlePersisted ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    public System.Windows.Visibility PersistedArticleVisibility => IsArticlePersisted ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility InitialVariantVisibility => _editingVariantId == 0
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    private string _openingStockText = "0";

    public string OpeningStockText
    {
        get => _openingStockText;
        set => SetProperty(ref _openingStockText, value);
    }

    public bool IsArticlePersisted => _editingArticleId > 0;

    private string _variantName = string.Empty;

    public string VariantName
    {
        get => _variantName;
        set
        {
            if (SetProperty(ref _variantName, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string? Sku
    {
        get => _sku;
        set => SetProperty(ref _sku, value);
    }

    private bool _variantIsActive = true;

    public bool VariantIsActive
    {
        get => _variantIsActive;
        set => SetProperty(ref _variantIsActive, value);
    }

    public bool TrackInventory
    {
        get => _trackInventory;
        set
        {
            if (!SetProperty(ref _trackInventory, value))
            {
                return;
            }
            OnPropertyChanged(nameof(CurrentStockText));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private string _minimumStockText = "0";

    public string MinimumStockText
    {
        get => _minimumStockText;
        set
        {
            if (SetProperty(ref _minimumStockText, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string VariantEditorTitle => _editingVariantId <= 0 ? "Variante anlegen" : "Variante bearbeiten";

    /// <summary>
    /// Shows the whole-number stock only for a saved variant that tracks inventory. Otherwise it
    /// shows a dash.
    /// </summary>
    public string CurrentStockText => TrackInventory && _editingVariantId > 0
        ? _editingStock.ToString("0", CultureInfo.CurrentCulture)
        : "–";

    public string CurrentPriceText => SelectedVariant?.CurrentPriceText ?? "–";

    private string _newPriceText = string.Empty;

    public string NewPriceText
    {
        get => _newPriceText;
        set
        {
            if (SetProperty(ref _newPriceText, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    private DateTime? _newPriceValidFrom = DateTime.Today;

    public DateTime? NewPriceValidFrom
    {
        get => _newPriceValidFrom;
        set
        {
            if (SetProperty(ref _newPriceValidFrom, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    private string _priceModeText = "Preisstand";

    public string PriceModeText
    {
        get => _priceModeText;
        private set => SetProperty(ref _priceModeText, value);
    }

    private string _stockActualText = "0";

    public string StockActualText
    {
        get => _stockActualText;
        set => SetProperty(ref _stockActualText, value);
    }

    private DateTime? _stockCountDate = DateTime.Today;

    public DateTime? StockCountDate
    {
        get => _stockCountDate;
        set => SetProperty(ref _stockCountDate, value);
    }

    private string _stockNote = string.Empty;

    public string StockNote
    {
        get => _stockNote;
        set => SetProperty(ref _stockNote, value);
    }

    private string _statusText = "Noch nicht geladen";

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand NewArticleCommand { get; }
    public ICommand EditArticleCommand { get; }
    public ICommand DeleteArticleCommand { get; }
    public ICommand SaveArticleCommand { get; }
    public ICommand NewVariantCommand { get; }
    public ICommand EditVariantCommand { get; }
    public ICommand DeleteVariantCommand { get; }
    public ICommand SaveVariantCommand { get; }
    public ICommand NewPricePeriodCommand { get; }
    public ICommand RecordStockCommand { get; }

    /// <summary>
    /// Loads the list only the first time. Later activations keep the current list until Refresh is
    /// used.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (!_isLoaded)
        {
            await RefreshAsync();
        }
    }

    private async Task RefreshAsync()
    {
        // Remembers which article to re-select after the reload. With nothing selected it falls
        // back to the article open in the editor, so a freshly created article ends up selected.
        var selectedId = SelectedArticle?.Id ?? _editingArticleId;
        var articles = await _apiClient.GetArticlesAsync();

        // The list is cleared and refilled in place because the view and any bindings hold this
        // same collection instance.
        Articles.Clear();
        foreach (var article in articles)
        {
            Articles.Add(article);
        }

        // Looks the selection up by id, because the reloaded items are new objects. If the article
        // is no longer present, the selection becomes null.
        SelectedArticle = selectedId > 0 ? Articles.FirstOrDefault(x => x.Id == selectedId) : null;
        ArticlesView.Refresh();
        UpdateListStatus();
        _isLoaded = true;
    }

    private bool FilterArticle(object item)
    {
        // Any item that is not an article summary is hidden.
        if (item is not ArticleSummaryDto article)
        {
            return false;
        }

        // A query that is blank after trimming shows every article. Otherwise an article stays
        // visible when its number, name, priority text or status text contains the query, ignoring
        // case.
        var query = SearchText.Trim();
        if (query.Length == 0)
        {
            return true;
        }

        return Contains(article.ArticleNumber, query)
            || Contains(article.Name, query)
            || Contains(article.PriorityText, query)
            || Contains(article.StatusText, query);
    }

    private void UpdateListStatus()
    {
        var visible = ArticlesView.Cast<object>().Count();
        // With no search active the status gives the total. With a search it gives, for example,
        // "3 von 20 Artikeln" when 3 of 20 articles pass the filter.
        StatusText = string.IsNullOrWhiteSpace(SearchText)
            ? $"{Articles.Count} Artikel geladen"
            : $"{visible} von {Articles.Count} Artikeln";
    }

    /// <summary>
    /// Null or blank fields never match, so an article without a number is not found through that
    /// field.
    /// </summary>
    private static bool Contains(string? value, string query)
        => !string.IsNullOrWhiteSpace(value)
            && value.Contains(query, StringComparison.CurrentCultureIgnoreCase);

    private async Task NewArticleAsync()
    {
        // ShowDialog blocks until the editor closes. Saves made inside the dialog go through
        // SaveArticleCommand on this same instance, and the refresh afterwards brings the list up
        // to date.
        ResetArticleEditor();
        ShowArticleEditorDialog();
        await RefreshAsync();
    }

    private async Task EditArticleAsync()
    {
        if (SelectedArticle is null)
        {
            return;
        }

        // The editor fields are filled from the server's detail record rather than the list
        // summary, because variants are needed as well.
        await LoadArticleAsync(SelectedArticle.Id);
        ShowArticleEditorDialog();
        await RefreshAsync();
    }

    private void ShowArticleEditorDialog()
    {
        // MainWindow is read through a null-conditional because Application.Current can be null.
        // In that case the dialog opens without an owner.
        var owner = System.Windows.Application.Current?.MainWindow;
        var dialog = new Dialogs.ArticleEditDialog
        {
            Owner = owner,
            DataContext = this
        };
        dialog.ShowDialog();
    }

    private async Task DeleteArticleAsync()
    {
        if (SelectedArticle is null)
        {
            return;
        }

        // The selection is captured once, so the confirmation text and the delete call refer to
        // the same article.
        var selectedArticle = SelectedArticle;
        var answer = _dialogService.ShowMessage(
            "Artikel löschen",
            $"Soll der Artikel '{selectedArticle.Name}' wirklich gelöscht werden?",
            DialogIcon.Warning,
            DialogButtons.YesNo,
            selectedArticle.ArticleNumber is null
                ? null
                : $"Artikelnummer: {selectedArticle.ArticleNumber}");

        if (answer != DialogResultKind.Yes)
        {
            return;
        }

        // The selection and the editor id are cleared after the delete so that RefreshAsync does
        // not try to re-select the deleted article.
        await _apiClient.DeleteArticleAsync(selectedArticle.Id);
        SelectedArticle = null;
        _editingArticleId = 0;
        await RefreshAsync();
        // Set after RefreshAsync, because the refresh overwrites StatusText with the list count.
        StatusText = "Artikel gelöscht.";
    }

    private void ResetArticleEditor()
    {
        SelectedArticle = null;
        _editingArticleId = 0;
        ArticleNumber = null;
        ArticleName = string.Empty;
        SelectedArticlePriority = ArticlePriorities[1];
        ArticleIsActive = true;
        // The variant reset has to run first. It blanks VariantName and NewPriceText, which are
        // then given the defaults for a new article's first variant.
        ResetVariantEditor();
        VariantName = "Standard";
        NewPriceText = "0,00";
        Variants.Clear();
        SelectedVariant = null;
        // These properties are computed from _editingArticleId, which was changed directly, so
        // their bindings must be told.
        OnPropertyChanged(nameof(ArticleEditorTitle));
        OnPropertyChanged(nameof(IsArticlePersisted));
        OnPropertyChanged(nameof(InitialArticleVisibility));
        OnPropertyChanged(nameof(PersistedArticleVisibility));
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task LoadArticleAsync(long id)
    {
        var detail = await _apiClient.GetArticleAsync(id);
        _editingArticleId = detail.Id;
        ArticleNumber = detail.ArticleNumber;
        ArticleName = detail.Name;
        // An unknown priority value from the server falls back to "Medium" instead of leaving the
        // selection empty.
        SelectedArticlePriority = ArticlePriorities.FirstOrDefault(x => x.Value == detail.Priority) ?? ArticlePriorities[1];
        ArticleIsActive = detail.IsActive;

        Variants.Clear();
        foreach (var variant in detail.Variants)
        {
            Variants.Add(variant);
        }

        // After every load the first variant is selected, or nothing when the article has none.
        // Callers that need a particular variant re-select it afterwards.
        SelectedVariant = Variants.FirstOrDefault();
        OnPropertyChanged(nameof(ArticleEditorTitle));
        OnPropertyChanged(nameof(IsArticlePersisted));
        OnPropertyChanged(nameof(InitialArticleVisibility));
        OnPropertyChanged(nameof(PersistedArticleVisibility));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Only a non-blank name is checked here. The first-variant fields are checked when the save
    /// runs, inside BuildInitialVariantRequest.
    /// </summary>
    private bool CanSaveArticle()
    {
        return !string.IsNullOrWhiteSpace(ArticleName);
    }

    private async Task SaveArticleAsync()
    {
        // An Id of 0 asks the server to create the article. Only in that case is an initial
        // variant attached, and building it throws before any request is sent if its fields are
        // invalid.
        var saved = await _apiClient.SaveArticleAsync(new ArticleEditRequest
        {
            Id = _editingArticleId,
            ArticleNumber = NullIfWhiteSpace(ArticleNumber),
            Name = ArticleName.Trim(),
            Priority = SelectedArticlePriority.Value,
            IsActive = ArticleIsActive,
            InitialVariant = IsArticlePersisted ? null : BuildInitialVariantRequest()
        });
        // The editor takes on the server's stored values, such as a trimmed name or an assigned
        // article number. From here on IsArticlePersisted is true and later saves become updates.
        _editingArticleId = saved.Id;
        ArticleNumber = saved.ArticleNumber;
        ArticleName = saved.Name;
        SelectedArticlePriority = ArticlePriorities.FirstOrDefault(x => x.Value == saved.Priority) ?? ArticlePriorities[1];
        ArticleIsActive = saved.IsActive;
        // The variant list is replaced only when the response includes variants. An empty list
        // leaves the current variants in place.
        if (saved.Variants.Count > 0)
        {
            Variants.Clear();
            foreach (var variant in saved.Variants)
            {
                Variants.Add(variant);
            }
            SelectedVariant = Variants.FirstOrDefault();
        }

        OnPropertyChanged(nameof(ArticleEditorTitle));
        OnPropertyChanged(nameof(IsArticlePersisted));
        OnPropertyChanged(nameof(InitialArticleVisibility));
        OnPropertyChanged(nameof(PersistedArticleVisibility));
        CommandManager.InvalidateRequerySuggested();
        StatusText = "Artikel gespeichert.";
    }

    private void ShowNewVariantDialog()
    {
        // The variant editor is cleared, so the save that follows creates a new variant of the
        // current article.
        ResetVariantEditor();
        ShowVariantEditorDialog();
    }

    private void ShowSelectedVariantDialog()
    {
        if (SelectedVariant is null)
        {
            return;
        }

        LoadVariant(SelectedVariant);
        ShowVariantEditorDialog();
    }

    private async Task DeleteVariantAsync()
    {
        // Deletion needs both a selected variant and a saved article. The article id is used to
        // reload afterwards.
        var variant = SelectedVariant;
        if (variant is null || _editingArticleId <= 0)
        {
            return;
        }

        var answer = _dialogService.ShowMessage(
            "Variante löschen",
            $"Soll die Variante '{variant.Name}' wirklich gelöscht werden?",
            DialogIcon.Warning,
            DialogButtons.YesNo,
            "Preisstände werden ebenfalls gelöscht. Bereits verwendete Varianten können aus Gründen der Nachvollziehbarkeit nur deaktiviert werden.");

        if (answer != DialogResultKind.Yes)
        {
            return;
        }

        try
        {
            await _apiClient.DeleteVariantAsync(variant.Id);
            await LoadArticleAsync(_editingArticleId);
            StatusText = "Variante gelöscht.";
        }
        catch (HandkasseApiException exception) when (exception.StatusCode == HttpStatusCode.Conflict)
        {
            var deactivate = _dialogService.ShowMessage(
                "Variante wird verwendet",
                exception.Message + "\n\nSoll die Variante stattdessen deaktiviert werden?",
                DialogIcon.Warning,
                DialogButtons.YesNo,
                "Die Variante bleibt damit in vorhandenen Verkäufen und Bestandsbewegungen erhalten, steht aber für neue Verkäufe nicht mehr zur Verfügung.");
            if (deactivate != DialogResultKind.Yes)
            {
                return;
            }

            // The variant's stored values are sent back with only IsActive changed, so unsaved
            // edits in the variant editor are not included.
            await _apiClient.SaveVariantAsync(_editingArticleId, new VariantEditRequest
            {
                Id = variant.Id,
                Name = variant.Name,
                Sku = variant.Sku,
                IsActive = false,
                TrackInventory = variant.TrackInventory,
                MinimumStock = variant.MinimumStock
            });
            await LoadArticleAsync(_editingArticleId);
            // LoadArticleAsync selects the first variant, so the deactivated variant is selected
            // again by id.
            SelectedVariant = Variants.FirstOrDefault(x => x.Id == variant.Id);
            StatusText = "Variante deaktiviert, da historische Daten vorhanden sind.";
        }
    }

    private void ShowVariantEditorDialog()
    {
        var owner = System.Windows.Application.Current?.MainWindow;
        var dialog = new Dialogs.VariantEditDialog
        {
            Owner = owner,
            DataContext = this
        };
        dialog.ShowDialog();
    }

    private void ResetVariantEditor()
    {
        // Ids go back to zero, so the next save creates a variant and its first price period.
        _editingVariantId = 0;
        _editingPriceId = 0;
        OpeningStockText = "0";
        VariantName = string.Empty;
        Sku = null;
        VariantIsActive = true;
        TrackInventory = false;
        MinimumStockText = "0";
        _editingStock = 0;
        OnPropertyChanged(nameof(CurrentStockText));
        NewPriceText = string.Empty;
        NewPriceValidFrom = DateTime.Today;
        PriceModeText = "Erster Preisstand";
        PriceHistory.Clear();
        OnPropertyChanged(nameof(VariantEditorTitle));
        OnPropertyChanged(nameof(InitialVariantVisibility));
        CommandManager.InvalidateRequerySuggested();
    }

    private void LoadVariant(ArticleVariantDto variant)
    {
        _editingVariantId = variant.Id;
        VariantName = variant.Name;
        Sku = variant.Sku;
        VariantIsActive = variant.IsActive;
        TrackInventory = variant.TrackInventory;
        // "0.###" keeps up to three decimals and drops trailing zeros. For example, 2.5 becomes
        // "2,5" under a culture with a decimal comma, and 3 becomes "3".
        MinimumStockText = variant.MinimumStock.ToString("0.###", CultureInfo.CurrentCulture);
        _editingStock = variant.Stock;
        OnPropertyChanged(nameof(CurrentStockText));

        PriceHistory.Clear();
        foreach (var price in variant.Prices)
        {
            PriceHistory.Add(price);
        }

        // The price the editor will change is chosen by FindEditablePrice. Every period still
        // appears in PriceHistory.
        var current = FindEditablePrice(variant.Prices);
        if (current is not null)
        {
            _editingPriceId = current.Id;
            NewPriceText = current.UnitPrice.ToString("0.00", CultureInfo.CurrentCulture);
            // A ValidFrom that does not parse as an ISO date falls back to today.
            NewPriceValidFrom = TryParseIsoDate(current.ValidFrom) ?? DateTime.Today;
            PriceModeText = "Aktuellen Preisstand bearbeiten";
        }
        else
        {
            // With no usable price, the next save adds the first price period.
            _editingPriceId = 0;
            NewPriceText = string.Empty;
            NewPriceValidFrom = DateTime.Today;
            PriceModeText = "Erster Preisstand";
        }

        OnPropertyChanged(nameof(VariantEditorTitle));
        OnPropertyChanged(nameof(InitialVariantVisibility));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Clearing the price id turns the next variant save into an additional price period. The price
    /// text stays as it is, and the valid-from date resets to today.
    /// </summary>
    private void BeginNewPricePeriod()
    {
        _editingPriceId = 0;
        NewPriceValidFrom = DateTime.Today;
        PriceModeText = "Neuer Preisstand";
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task RecordStockAsync()
    {
        if (_editingVariantId <= 0)
        {
            return;
        }

        // This reads the editor checkbox, which may be ticked before it has been saved.
        if (!TrackInventory)
        {
            _dialogService.ShowMessage(
                "Bestand",
                "Bitte zuerst „Bestand führen“ aktivieren.",
                DialogIcon.Information,
                DialogButtons.Ok);
            return;
        }

        // If the stored variant does not track stock yet, tracking is switched on at the server
        // before the count. The other fields sent are the stored values, not the editor's.
        if (SelectedVariant is { TrackInventory: false } trackingVariant)
        {
            var updatedTrackingVariant = await _apiClient.SaveVariantAsync(
                _editingArticleId,
                new VariantEditRequest
                {
                    Id = _editingVariantId,
                    Name = trackingVariant.Name,
                    Sku = trackingVariant.Sku,
                    IsActive = trackingVariant.IsActive,
                    TrackInventory = true,
                    MinimumStock = trackingVariant.MinimumStock
                });
            // ToList makes a copy only to use FindIndex. The replacement goes into the observable
            // collection itself, so the list shows the updated item.
            var trackingIndex = Variants.ToList().FindIndex(x => x.Id == updatedTrackingVariant.Id);
            if (trackingIndex >= 0)
            {
                Variants[trackingIndex] = updatedTrackingVariant;
            }

            SelectedVariant = updatedTrackingVariant;
        }

        // The count dialog starts with the current stock, today's date and an empty note.
        StockActualText = _editingStock.ToString("0", CultureInfo.CurrentCulture);
        StockCountDate = DateTime.Today;
        StockNote = string.Empty;
        // The owner is the window that is active at the moment, which may be the variant editor,
        // and falls back to the main window.
        var window = System.Windows.Application.Current?.Windows
            .OfType<System.Windows.Window>()
            .FirstOrDefault(window => window.IsActive)
            ?? System.Windows.Application.Current?.MainWindow;
        var dialog = new Dialogs.InventoryCountDialog
        {
            Owner = window,
            DataContext = this
        };
        var accepted = dialog.ShowDialog();
        // Both false and null, the dialog being closed without confirming, end the method without
        // sending anything.
        if (accepted != true)
        {
            return;
        }

        // Input is checked only after the dialog closes. These exceptions reach ShowException
        // through the command's handler, and the entered text stays in the fields.
        if (!TryParseDecimal(StockActualText, out var actualQuantity) || actualQuantity < 0)
        {
            throw new InvalidOperationException("Bitte einen gültigen Ist-Bestand eingeben.");
        }
        if (StockCountDate is null)
        {
            throw new InvalidOperationException("Bitte ein Datum für die Bestandsaufnahme auswählen.");
        }

        var result = await _apiClient.RecordInventoryCountAsync(
            _editingVariantId,
            new InventoryCountRequest
            {
                ActualQuantity = actualQuantity,
                CountDate = StockCountDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Note = NullIfWhiteSpace(StockNote)
            });
        // If the response carries no variant, the entered count is shown as the stock.
        _editingStock = result.Variant?.Stock ?? actualQuantity;
        OnPropertyChanged(nameof(CurrentStockText));

        var updatedVariant = result.Variant;
        if (updatedVariant is not null)
        {
            var index = Variants.ToList().FindIndex(x => x.Id == updatedVariant.Id);
            if (index >= 0)
            {
                Variants[index] = updatedVariant;
            }
            SelectedVariant = updatedVariant;
        }

        // Only positive corrections get an explicit "+", because negative numbers already format
        // with a minus. A difference of 2 shows "+2", -3 shows "-3" and 0 shows "0". The "0"
        // format also rounds to whole numbers.
        var correctionPrefix = result.DifferenceQuantity > 0 ? "+" : string.Empty;
        StatusText = $"Bestand dokumentiert: {result.ActualQuantity:0} (Korrektur {correctionPrefix}{result.DifferenceQuantity:0}).";
        _dialogService.ShowMessage(
            "Bestand dokumentiert",
            $"Ist-Bestand: {result.ActualQuantity:0}\nBuchbestand zuvor: {result.ExpectedQuantity:0}\nKorrektur: {correctionPrefix}{result.DifferenceQuantity:0}",
            DialogIcon.Information,
            DialogButtons.Ok);
    }

    private static ArticlePriceDto? FindEditablePrice(IEnumerable<ArticlePriceDto> prices)
    {
        var today = DateTime.Today;
        // Periods whose ValidFrom is not an ISO date are dropped. A ValidTo that is missing or
        // does not parse counts as open-ended.
        var parsed = prices.Select(price => new
        {
            Price = price,
            From = TryParseIsoDate(price.ValidFrom),
            To = TryParseIsoDate(price.ValidTo)
        }).Where(x => x.From.HasValue).ToList();
        // Three choices are tried in turn. First, the latest-starting period that covers today.
        // Next, the latest period that started by today, even if it has ended. Last, the earliest
        // future period. For example, with an open-ended period from last month and another from
        // next month, the first is chosen. If only next month's exists, that one is returned. The
        // result is null only when no ValidFrom parses.
        return parsed.Where(x => x.From!.Value.Date <= today && (!x.To.HasValue || x.To.Value.Date >= today))
                .OrderByDescending(x => x.From).Select(x => x.Price).FirstOrDefault()
            ?? parsed.Where(x => x.From!.Value.Date <= today).OrderByDescending(x => x.From).Select(x => x.Price).FirstOrDefault()
            ?? parsed.OrderBy(x => x.From).Select(x => x.Price).FirstOrDefault();
    }

    /// <summary>
    /// Only the exact yyyy-MM-dd form parses, with the invariant culture. Null or any other form
    /// gives null.
    /// </summary>
    private static DateTime? TryParseIsoDate(string? value)
        => DateTime.TryParseExact(
            value,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed)
        ? parsed
        : null;

    /// <summary>
    /// This gates SaveVariantCommand. The variant and price must both be valid, and the article
    /// must already exist because variants are saved under its id.
    /// </summary>
    private bool CanSaveVariant()
    {
        return IsArticlePersisted
               && !string.IsNullOrWhiteSpace(VariantName)
               && TryParseDecimal(MinimumStockText, out var minimumStock)
               && minimumStock >= 0
               && NewPriceValidFrom.HasValue
               && TryParseDecimal(NewPriceText, out var price)
               && price >= 0;
    }

    /// <summary>
    /// Calling SaveVariantAsync directly bypasses CanSaveVariant, so SaveVariantAsync repeats its
    /// own validation.
    /// </summary>
    public Task SaveVariantFromDialogAsync() => SaveVariantAsync();

    private VariantEditRequest BuildInitialVariantRequest()
    {
        if (string.IsNullOrWhiteSpace(VariantName))
        {
            throw new InvalidOperationException("Bitte eine Variantenbezeichnung eingeben.");
        }
        if (!TryParseDecimal(MinimumStockText, out var minimumStock) || minimumStock < 0
            || !TryParseDecimal(OpeningStockText, out var openingStock) || openingStock < 0)
        {
            throw new InvalidOperationException("Bitte gültige, nicht negative Bestände eingeben.");
        }
        // A positive opening stock is rejected unless inventory tracking is on. An opening stock
        // of 0 is accepted either way.
        if (openingStock > 0 && !TrackInventory)
        {
            throw new InvalidOperationException("Für einen Anfangsbestand bitte „Bestand führen“ aktivieren.");
        }
        if (!TryParseDecimal(NewPriceText, out var price) || price < 0 || !NewPriceValidFrom.HasValue)
        {
            throw new InvalidOperationException("Bitte Preis und Gültigkeitsdatum vollständig eingeben.");
        }

        // Name and SKU are trimmed, and a blank SKU is sent as null. Dates travel as invariant
        // yyyy-MM-dd strings.
        return new VariantEditRequest
        {
            Name = VariantName.Trim(),
            Sku = NullIfWhiteSpace(Sku),
            IsActive = VariantIsActive,
            TrackInventory = TrackInventory,
            MinimumStock = minimumStock,
            OpeningStock = openingStock,
            InitialPrice = price,
            InitialPriceValidFrom = NewPriceValidFrom.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        };
    }

    private async Task SaveVariantAsync()
    {
        // Validation runs before any request. Otherwise an invalid price could leave the variant
        // saved without its price change.
        if (!TryParseDecimal(MinimumStockText, out var minimumStock) || minimumStock < 0)
        {
            throw new InvalidOperationException("Der Mindestbestand ist ungültig.");
        }
        if (!TryParseDecimal(NewPriceText, out var price) || price < 0 || !NewPriceValidFrom.HasValue)
        {
            throw new InvalidOperationException("Bitte Preis und Gültigkeitsdatum vollständig eingeben.");
        }

        var isNewVariant = _editingVariantId == 0;
        // A new variant carries its first price and opening stock inside the create request. An
        // existing variant is updated without them, and its price follows as a separate call.
        var saved = await _apiClient.SaveVariantAsync(
            _editingArticleId,
            isNewVariant
                ? BuildInitialVariantRequest()
                : new VariantEditRequest
                {
                    Id = _editingVariantId,
                    Name = VariantName.Trim(),
                    Sku = NullIfWhiteSpace(Sku),
                    IsActive = VariantIsActive,
                    TrackInventory = TrackInventory,
                    MinimumStock = minimumStock
                });
        var priceRequest = new PriceEditRequest
        {
            UnitPrice = price,
            ValidFrom = NewPriceValidFrom.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        };
        // The id is stored before the price call, so if that call fails a retry updates this
        // variant instead of creating it again.
        _editingVariantId = saved.Id;
        if (!isNewVariant)
        {
            // Updates the price period loaded into the editor, or adds a new one when
            // _editingPriceId is zero, for example after BeginNewPricePeriod. The response
            // replaces saved, so the stock and prices below come from the latest state.
            saved = _editingPriceId > 0
                ? await _apiClient.UpdatePriceAsync(saved.Id, _editingPriceId, priceRequest)
                : await _apiClient.AddPriceAsync(saved.Id, priceRequest);
        }

        _editingVariantId = saved.Id;
        _editingStock = saved.Stock;
        OnPropertyChanged(nameof(CurrentStockText));
        // The next edit targets the period FindEditablePrice picks from the saved prices, which
        // may be a different period from the one just written.
        var edited = FindEditablePrice(saved.Prices);
        _editingPriceId = edited?.Id ?? 0;

        // The whole article is reloaded so the variant list shows the saved values, and then the
        // saved variant is selected again by id.
        await LoadArticleAsync(_editingArticleId);
        SelectedVariant = Variants.FirstOrDefault(x => x.Id == saved.Id);
        StatusText = "Variante und Preis gespeichert.";
    }

    private void ShowException(Exception exception)
    {
        // The message is shown as the main text, and the full exception text, including the stack
        // trace, is passed as details.
        _dialogService.ShowMessage(
            "Web-API",
            exception.Message,
            DialogIcon.Error,
            DialogButtons.Ok,
            exception.ToString());
    }

    /// <summary>
    /// Blank input becomes null. Anything else is trimmed.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Tries the UI culture first, then invariant culture, so both "1,50" and "1.50" parse under a
    /// German locale. The UI culture's reading counts only when each group separator is followed
    /// by three digits: under a culture that groups with ".", "1.500" becomes 1500, not 1.5.
    /// </summary>
    private static bool TryParseDecimal(string? value, out decimal result) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out result)
            && DecimalInput.HasOnlyThreeDigitGroups(value!)
        || decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result);
}
