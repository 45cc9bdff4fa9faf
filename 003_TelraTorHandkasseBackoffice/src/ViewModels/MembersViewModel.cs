/*
 * Loads the member list from the web API and shows it through a filtered collection view driven by
 * SearchText. It creates, edits, deletes, CSV-imports and merges duplicate members through the API
 * client, and reloads the list after each write. The editor properties double as the buffer for
 * the modal edit dialog. NewMemberAsync or LoadEditor fills them, the dialog edits them in place,
 * and SaveAsync reads them back into a request. _editingId tells SaveAsync whether the request
 * creates or updates a member. Command exceptions go to ShowException as an error dialog.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.Dialogs;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;
using Microsoft.Win32;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed class MembersViewModel : ObservableObject, IAsyncActivatable
{
    private readonly IHandkasseApiClient _apiClient;
    private readonly IDialogService _dialogService;
    private MemberDto? _selectedMember;
    /// <summary>
    /// Zero means the editor holds a new member and positive means it holds an existing one. It is
    /// sent as the request Id and also drives EditorTitle.
    /// </summary>
    private long _editingId;
    private string? _memberNumber;
    private string? _externalId;
    private string _firstName = string.Empty;
    private string _lastName = string.Empty;
    private string? _email;
    private string? _paypalEmail;
    private string? _notes;
    private bool _isActive = true;
    /// <summary>
    /// Set only after a RefreshAsync completes, so ActivateAsync loads once. If the first load
    /// throws, this stays false and the next activation tries again.
    /// </summary>
    private bool _isLoaded;
    private string _searchText = string.Empty;
    private string _statusText = "Noch nicht geladen";

    public MembersViewModel(IHandkasseApiClient apiClient, IDialogService dialogService)
    {
        _apiClient = apiClient;
        _dialogService = dialogService;
        // The default view of Members is shared by every binding that uses Members directly, so
        // the FilterMember filter applies to all of them.
        MembersView = CollectionViewSource.GetDefaultView(Members);
        MembersView.Filter = FilterMember;

        RefreshCommand = new AsyncRelayCommand(RefreshAsync, exceptionHandler: ShowException);
        NewCommand = new AsyncRelayCommand(NewMemberAsync, exceptionHandler: ShowException);
        // These can-execute checks depend on SelectedMember, which is why its setter asks WPF to
        // re-query commands.
        EditCommand = new AsyncRelayCommand(EditMemberAsync, () => SelectedMember is not null, ShowException);
        DeleteCommand = new AsyncRelayCommand(DeleteMemberAsync, () => SelectedMember is not null, ShowException);
        ImportCsvCommand = new AsyncRelayCommand(ImportCsvAsync, exceptionHandler: ShowException);
        CheckDuplicatesCommand = new AsyncRelayCommand(CheckDuplicatesAsync, exceptionHandler: ShowException);
    }

    public ObservableCollection<MemberDto> Members { get; } = new();
    public ICollectionView MembersView { get; }
    public MemberDto? SelectedMember
    {
        get => _selectedMember;
        set
        {
            if (SetProperty(ref _selectedMember, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                // Refresh re-runs FilterMember on every item; the status is updated afterwards so
                // it counts the newly filtered view.
                MembersView.Refresh();
                UpdateListStatus();
            }
        }
    }
    public string? MemberNumber { get => _memberNumber; set => SetProperty(ref _memberNumber, value); }
    public string? ExternalId { get => _externalId; set => SetProperty(ref _externalId, value); }
    public string FirstName { get => _firstName; set => SetProperty(ref _firstName, value); }
    public string LastName { get => _lastName; set => SetProperty(ref _lastName, value); }
    public string? Email { get => _email; set => SetProperty(ref _email, value); }
    public string? PaypalEmail { get => _paypalEmail; set => SetProperty(ref _paypalEmail, value); }
    public string? Notes { get => _notes; set => SetProperty(ref _notes, value); }
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
    public string EditorTitle => _editingId > 0 ? "Mitglied bearbeiten" : "Mitglied anlegen";
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public ICommand RefreshCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ImportCsvCommand { get; }
    public ICommand CheckDuplicatesCommand { get; }

    public async Task ActivateAsync()
    {
        if (!_isLoaded)
        {
            await RefreshAsync();
        }
    }

    private async Task RefreshAsync()
    {
        // Only the Id survives the reload because Clear drops the old objects. For example, if Id
        // 42 was selected and is still returned, it is re-selected; if it was deleted, the
        // selection becomes null.
        var selectedId = SelectedMember?.Id ?? 0;
        var members = await _apiClient.GetMembersAsync(cancellationToken: default);
        Members.Clear();
        foreach (var member in members)
        {
            Members.Add(member);
        }
        SelectedMember = selectedId > 0 ? Members.FirstOrDefault(x => x.Id == selectedId) : null;
        MembersView.Refresh();
        UpdateListStatus();
        _isLoaded = true;
    }

    private bool FilterMember(object item)
    {
        if (item is not MemberDto member)
        {
            return false;
        }

        // A blank or whitespace query shows every member. Otherwise a member matches if any of
        // five fields contains the trimmed query, so " mü " matches "Müller" under a
        // case-insensitive current-culture comparison.
        var query = SearchText.Trim();
        if (query.Length == 0)
        {
            return true;
        }

        return Contains(member.MemberNumber, query) ||
               Contains(member.ExternalId, query) ||
               Contains(member.DisplayName, query) ||
               Contains(member.Email, query) ||
               Contains(member.PaypalEmail, query);
    }

    private void UpdateListStatus()
    {
        // Counts the members that pass the filter by enumerating the view; Members.Count stays the
        // unfiltered total.
        var visibleCount = MembersView.Cast<object>().Count();
        StatusText = string.IsNullOrWhiteSpace(SearchText)
            ? $"{Members.Count} Mitglied(er) geladen"
            : $"{visibleCount} von {Members.Count} Mitglied(ern)";
    }

    /// <summary>
    /// Null or blank field values never match, even for a query that is itself whitespace inside.
    /// </summary>
    private static bool Contains(string? value, string query) =>
        !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.CurrentCultureIgnoreCase);

    private async Task NewMemberAsync()
    {
        // Resetting _editingId to 0 makes SaveAsync create a record and switches the title to the
        // new-member text.
        _editingId = 0;
        MemberNumber = null;
        ExternalId = null;
        FirstName = string.Empty;
        LastName = string.Empty;
        Email = null;
        PaypalEmail = null;
        Notes = null;
        IsActive = true;
        // EditorTitle is computed from _editingId, which has no notifying setter, so the change is
        // raised by hand here and in LoadEditor.
        OnPropertyChanged(nameof(EditorTitle));
        if (!ShowEditorDialog())
        {
            return;
        }
        await SaveAsync();
    }

    private async Task EditMemberAsync()
    {
        if (SelectedMember is null)
        {
            return;
        }
        LoadEditor(SelectedMember);
        if (!ShowEditorDialog())
        {
            return;
        }
        await SaveAsync();
    }

    /// <summary>
    /// The dialog binds to this view model, so its inputs write straight into the editor
    /// properties. Only a true result from ShowDialog counts as confirmation, while false or null
    /// cancel.
    /// </summary>
    private bool ShowEditorDialog()
    {
        var dialog = new Dialogs.MemberEditDialog
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            DataContext = this
        };
        return dialog.ShowDialog() == true;
    }

    private void LoadEditor(MemberDto member)
    {
        _editingId = member.Id;
        MemberNumber = member.MemberNumber;
        ExternalId = member.ExternalId;
        FirstName = member.FirstName;
        LastName = member.LastName;
        Email = member.Email;
        PaypalEmail = member.PaypalEmail;
        Notes = member.Notes;
        IsActive = member.IsActive;
        OnPropertyChanged(nameof(EditorTitle));
    }

    private async Task SaveAsync()
    {
        // The dialog is already closed when this runs, so this exception reaches the user through
        // the command's exception handler rather than through field validation.
        if (string.IsNullOrWhiteSpace(FirstName) || string.IsNullOrWhiteSpace(LastName))
        {
            throw new InvalidOperationException("Vorname und Nachname sind erforderlich.");
        }

        // Optional fields are trimmed and whitespace-only values become null. Names are trimmed
        // but must be non-blank, which the check above guarantees.
        var saved = await _apiClient.SaveMemberAsync(
        new MemberEditRequest
        {
            Id = _editingId,
            MemberNumber = NullIfWhiteSpace(MemberNumber),
            ExternalId = NullIfWhiteSpace(ExternalId),
            FirstName = FirstName.Trim(),
            LastName = LastName.Trim(),
            Email = NullIfWhiteSpace(Email),
            PaypalEmail = NullIfWhiteSpace(PaypalEmail),
            Notes = NullIfWhiteSpace(Notes),
            IsActive = IsActive
        }, cancellationToken: default);

        // RefreshAsync restores the previous selection, then this selects the saved record by its
        // returned Id. For a new member, that is the new row.
        await RefreshAsync();
        SelectedMember = Members.FirstOrDefault(x => x.Id == saved.Id);
        // Overwrites the count text that RefreshAsync just set.
        StatusText = "Mitglied gespeichert.";
    }

    private async Task DeleteMemberAsync()
    {
        // A local copy keeps the confirmed member fixed even if the selection changes while the
        // dialog or the API call is pending.
        var member = SelectedMember;
        if (member is null)
        {
            return;
        }

        var result = _dialogService.ShowMessage(
            "Mitglied löschen",
            $"Soll das Mitglied '{member.DisplayName}' wirklich gelöscht werden?",
            DialogIcon.Warning,
            DialogButtons.YesNo,
            member.MemberNumber is null ? null : $"Mitgliedsnummer: {member.MemberNumber}");
        if (result != DialogResultKind.Yes)
        {
            return;
        }

        await _apiClient.DeleteMemberAsync(member.Id);
        // Clearing the selection first stops RefreshAsync from searching for the deleted Id.
        SelectedMember = null;
        await RefreshAsync();
        StatusText = "Mitglied gelöscht.";
    }

    private async Task ImportCsvAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Mitglieder aus CSV importieren",
            Filter = "CSV-Dateien (*.csv)|*.csv|Alle Dateien|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var result = await _apiClient.ImportMembersCsvAsync(dialog.FileName);
        await RefreshAsync();
        StatusText = $"CSV-Import: {result.Inserted} neu, {result.Updated} aktualisiert, {result.MatchedByEmail} per E-Mail erkannt, {result.AutoNumbered} automatisch nummeriert, {result.Skipped} übersprungen";
        // Import errors are joined one per line into the dialog details, and any error switches
        // the icon from success to warning.
        var details = result.Errors.Count == 0 ? null : string.Join(Environment.NewLine, result.Errors);
        _dialogService.ShowMessage(
            "Mitglieder-CSV importiert",
            $"Neu: {result.Inserted}\nAktualisiert: {result.Updated}\nDavon per Name/E-Mail erkannt: {result.MatchedByEmail}\nAutomatisch nummeriert: {result.AutoNumbered}\nÜbersprungen: {result.Skipped}",
            result.Errors.Count == 0 ? DialogIcon.Success : DialogIcon.Warning,
            DialogButtons.Ok,
            details);
    }

    private async Task CheckDuplicatesAsync()
    {
        var groups = await _apiClient.GetMemberDuplicateGroupsAsync();
        if (groups.Count == 0)
        {
            _dialogService.ShowMessage("Mitglieder-Dubletten", "Es wurden keine sicheren Dubletten gefunden.", DialogIcon.Success);
            return;
        }

        // At most 25 groups are listed. A member shows as "Nr. X (ID n)" or just "ID n" when it
        // has no number. Movements add up sales, payments and donations of all members, so sales
        // 3+0, payments 1+2 and donations 0+0 give 6.
        var details = groups.Take(25).Select(group =>
        {
            var members = string.Join(", ", group.Members.Select(member =>
                string.IsNullOrWhiteSpace(member.MemberNumber)
                    ? $"ID {member.Id}"
                    : $"Nr. {member.MemberNumber} (ID {member.Id})"));
            var movements = group.Members.Sum(member => member.SaleCount + member.PaymentCount + member.DonationCount);
            return $"{group.DisplayName} · {group.Email ?? "ohne E-Mail"}\n  {members} · Bewegungen: {movements}";
        }).ToList();
        // With 30 groups, 25 are listed and this adds a line for the 5 remaining.
        if (groups.Count > details.Count)
        {
            details.Add($"… und {groups.Count - details.Count} weitere Gruppe(n)");
        }

        var result = _dialogService.ShowMessage(
            "Mitglieder-Dubletten",
            $"{groups.Count} sichere Dublettengruppe(n) gefunden.\n\n" +
            "Als sicher gelten nur Datensätze mit gleichem Vorname, Nachname und gleicher E-Mail-Adresse. " +
            "Beim Zusammenführen bleibt jeweils der älteste Datensatz erhalten; Verkäufe, Zahlungen, Spenden, Bankzuordnungen und Zahlungskennungen werden übernommen.\n\n" +
            "Alle angezeigten sicheren Dubletten jetzt zusammenführen?",
            DialogIcon.Warning,
            DialogButtons.YesNo,
            string.Join(Environment.NewLine + Environment.NewLine, details));
        if (result != DialogResultKind.Yes)
        {
            return;
        }

        // Every group is merged after confirmation, including those beyond the 25 shown.
        var merged = 0;
        foreach (var group in groups)
        {
            if (group.Members.Count < 2)
            {
                continue;
            }
            // The member with the smallest Id is kept, and all others in the group are merged into
            // it. Calls run one group at a time, so an exception stops the loop with earlier
            // groups already merged and no refresh done.
            var keep = group.Members.OrderBy(member => member.Id).First();
            var removeIds = group.Members.Where(member => member.Id != keep.Id).Select(member => member.Id).ToList();
            var mergeResult = await _apiClient.MergeMemberDuplicatesAsync(keep.Id, removeIds);
            // The total comes from the server's MergedCount for each call, not from the number of
            // Ids sent.
            merged += mergeResult.MergedCount;
        }

        await RefreshAsync();
        StatusText = $"{merged} Dublette(n) zusammengeführt.";
        _dialogService.ShowMessage(
            "Mitglieder-Dubletten",
            $"{merged} Dublette(n) wurden zusammengeführt. Bewegungsdaten und Zahlungskennungen wurden auf den jeweils erhaltenen Mitgliedsdatensatz übertragen.",
            DialogIcon.Success);
    }

    /// <summary>
    /// The message text is shown directly, and the full exception text including the stack trace
    /// goes into the details.
    /// </summary>
    private void ShowException(Exception exception)
        => _dialogService.ShowMessage("Web-API", exception.Message, DialogIcon.Error, details: exception.ToString());

    /// <summary>
    /// Non-blank values are returned trimmed.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
