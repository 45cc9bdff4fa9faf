/*
 * Backs a user-management screen. RefreshAsync loads users from the API client into Users and
 * restores the selection by id. The New and Edit commands load member options, fill the shared
 * editor properties and open a modal UserEditDialog bound to this view model; _editingId 0 marks a
 * new user. On confirmation, SaveAsync validates the input, may ask to confirm a member link,
 * sends one request and reloads. Delete asks for confirmation, then checks both the API reply and
 * a fresh list; every command sends its exceptions to ShowException.
 */
namespace TelraTor.Handkasse.Backoffice.ViewModels;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.Dialogs;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Value is the role string sent to the API, and DisplayName is what the user sees, for example
/// "Verkaeufer" is shown as "Verkäufer".
/// </summary>
public sealed record UserRoleOption(string Value, string DisplayName);

public sealed record UserMemberOption(long Id, string DisplayName);

public sealed class UsersViewModel : ObservableObject, IAsyncActivatable
{
    private readonly IHandkasseApiClient _apiClient;
    private readonly IDialogService _dialogService;

    private UserDto? _selectedUser;
    /// <summary>
    /// Id 0 means a new user; EditorTitle, PasswordHint and the password rules in SaveAsync all
    /// branch on it.
    /// </summary>
    private long _editingId;
    private long _linkedMemberId;
    /// <summary>
    /// Link as it was when the editor opened; SaveAsync compares against it so the member warning
    /// appears only when the link actually changes.
    /// </summary>
    private long _originalMemberId;
    private string _displayName = string.Empty;
    private string _username = string.Empty;
    private string _email = string.Empty;
    private string _role = "Verkaeufer";
    private string _password = string.Empty;
    private bool _isActive = true;
    private string _statusText = "Noch nicht geladen";

    public ObservableCollection<UserDto> Users { get; } = [];

    public IReadOnlyList<UserRoleOption> RoleOptions { get; } =
    [
        new("Admin", "Admin"),
        new("Kassenwart", "Kassenwart"),
        new("Verkaeufer", "Verkäufer"),
        new("Mitglied", "Mitglied")
    ];

    public ObservableCollection<UserMemberOption> MemberOptions { get; } = [];

    public UsersViewModel(
        IHandkasseApiClient apiClient,
        IDialogService dialogService)
    {
        _apiClient = apiClient;
        _dialogService = dialogService;

        RefreshCommand = new AsyncRelayCommand(RefreshAsync, null, ex => ShowException(ex));
        NewCommand = new AsyncRelayCommand(NewUserAsync, null, ex => ShowException(ex));
        EditCommand = new AsyncRelayCommand(EditUserAsync, () => SelectedUser is not null, ex => ShowException(ex));
        // Each command's third argument routes failures to an error dialog; Delete stays disabled
        // for the user flagged IsCurrentApiUser.
        DeleteCommand = new AsyncRelayCommand(DeleteUserAsync, () => SelectedUser is not null && !SelectedUser.IsCurrentApiUser, ex => ShowException(ex));
    }

    public UserDto? SelectedUser
    {
        get => _selectedUser;
        set
        {
            if (SetProperty(ref _selectedUser, value))
            {
                // Edit and Delete decide whether they can run from SelectedUser, so WPF must
                // re-query them, and only when the value really changed.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }
    public string Username { get => _username; set => SetProperty(ref _username, value); }
    public long LinkedMemberId { get => _linkedMemberId; set => SetProperty(ref _linkedMemberId, value); }
    public string Email { get => _email; set => SetProperty(ref _email, value); }
    public string Role { get => _role; set => SetProperty(ref _role, value); }
    public string Password { get => _password; set => SetProperty(ref _password, value); }
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

    /// <summary>
    /// _editingId is a plain field without change notification, so NotifyEditorProperties must run
    /// after it is set for these two texts to update.
    /// </summary>
    public string EditorTitle => _editingId <= 0 ? "Benutzer anlegen" : "Benutzer bearbeiten";
    public string PasswordHint => _editingId <= 0
        ? "Mindestens 12 Zeichen."
        : "Leer lassen, um das aktuelle Passwort beizubehalten.";

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand DeleteCommand { get; }

    public async Task ActivateAsync()
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // The id is taken before Clear, because the list is rebuilt with new instances; the same
        // user is then reselected by id, or null if it vanished or nothing was selected.
        var selectedId = SelectedUser?.Id ?? 0;
        var users = await _apiClient.GetUsersAsync();

        Users.Clear();
        foreach (var user in users)
        {
            Users.Add(user);
        }

        SelectedUser = selectedId > 0
            ? Users.FirstOrDefault(x => x.Id == selectedId)
            : null;

        StatusText = $"{Users.Count} Benutzer geladen";
    }

    private async Task NewUserAsync()
    {
        // If loading members throws, the method stops here and the editor never opens.
        await LoadMemberOptionsAsync();
        _editingId = 0;
        Username = string.Empty;
        // Both start at 0, so choosing any member for a new user triggers the confirmation in
        // SaveAsync.
        LinkedMemberId = _originalMemberId = 0;
        DisplayName = string.Empty;
        Email = string.Empty;
        Role = "Verkaeufer";
        Password = string.Empty;
        IsActive = true;
        NotifyEditorProperties();

        if (!ShowEditorDialog())
        {
            return;
        }

        await SaveAsync();
    }

    private async Task EditUserAsync()
    {
        if (SelectedUser is null)
        {
            return;
        }

        // Kept in a local because SelectedUser can change during the await below.
        var selected = SelectedUser;
        await LoadMemberOptionsAsync();
        _editingId = selected.Id;
        Username = selected.Username ?? string.Empty;
        // A null member id becomes 0, which matches the "no member" entry in MemberOptions.
        LinkedMemberId = _originalMemberId = selected.MemberId.GetValueOrDefault();
        DisplayName = selected.DisplayName;
        Email = selected.Email;
        Role = selected.Role;
        // Left blank on purpose: a blank password is sent as null and keeps the current one.
        Password = string.Empty;
        IsActive = selected.IsActive;
        NotifyEditorProperties();

        if (!ShowEditorDialog())
        {
            return;
        }

        await SaveAsync();
    }

    private async Task LoadMemberOptionsAsync()
    {
        var members = await _apiClient.GetMembersAsync(null);
        MemberOptions.Clear();
        // The id 0 entry always comes first; SaveAsync maps any id of 0 or less to a null
        // MemberId.
        MemberOptions.Add(new UserMemberOption(0, "Keine Mitgliedszuordnung"));
        foreach (var member in members)
        {
            // With no member number, the id is used instead, for example "name · 7".
            MemberOptions.Add(new UserMemberOption(member.Id, member.DisplayName + " · " + (member.MemberNumber ?? member.Id.ToString())));
        }
    }

    private bool ShowEditorDialog()
    {
        var dialog = new Dialogs.UserEditDialog
        {
            Owner = Application.Current?.MainWindow,
            DataContext = this
        };

        // ShowDialog returns bool?, so both false and null count as cancel.
        return dialog.ShowDialog() == true;
    }

    private async Task SaveAsync()
    {
        // Each failed check throws, which ShowException reports, and nothing is sent to the API.
        if (string.IsNullOrWhiteSpace(DisplayName))
        {
            throw new InvalidOperationException("Der Anzeigename ist erforderlich.");
        }

        if (string.IsNullOrWhiteSpace(Email))
        {
            throw new InvalidOperationException("Die E-Mail-Adresse ist erforderlich.");
        }

        // New users need at least 12 characters. When editing, 0 characters (keep) and 12 or more
        // pass, while 5 fails.
        if (_editingId == 0 && Password.Length < 12)
        {
            throw new InvalidOperationException("Das Startpasswort muss mindestens 12 Zeichen lang sein.");
        }

        if (_editingId > 0 && Password.Length > 0 && Password.Length < 12)
        {
            throw new InvalidOperationException("Ein neues Passwort muss mindestens 12 Zeichen lang sein.");
        }

        // Unlinking (0) or keeping the same member skips the question; answering No ends the save
        // without sending anything.
        if (LinkedMemberId != _originalMemberId && LinkedMemberId > 0)
        {
            var linkedMember = MemberOptions.FirstOrDefault(x => x.Id == LinkedMemberId);
            var answer = _dialogService.ShowMessage(
                "Mitglied zuordnen",
                $"Dieses Benutzerkonto erhält mit der Rolle Mitglied Zugriff auf die Käufe und Zahlungen von '{linkedMember?.DisplayName}'. Ist diese Zuordnung korrekt?",
                DialogIcon.Warning,
                DialogButtons.YesNo);
            if (answer != DialogResultKind.Yes)
            {
                return;
            }
        }

        // A blank username becomes null, otherwise it is trimmed and lower-cased, so " Kasse1 "
        // becomes "kasse1"; the password is sent untrimmed.
        var saved = await _apiClient.SaveUserAsync(new UserEditRequest
        {
            Id = _editingId,
            Username = string.IsNullOrWhiteSpace(Username) ? null : Username.Trim().ToLowerInvariant(),
            MemberId = LinkedMemberId <= 0 ? null : LinkedMemberId,
            DisplayName = DisplayName.Trim(),
            Email = Email.Trim(),
            Role = Role,
            Password = string.IsNullOrEmpty(Password) ? null : Password,
            IsActive = IsActive
        });
        // Cleared only after a successful save, because an exception skips this line.
        Password = string.Empty;

        await RefreshAsync();
        // RefreshAsync restores the old selection; this then selects the saved user by the id the
        // API returned, which also covers a newly created user.
        SelectedUser = Users.FirstOrDefault(x => x.Id == saved.Id);
        StatusText = "Benutzer gespeichert.";
    }

    private async Task DeleteUserAsync()
    {
        var user = SelectedUser;
        // Checked again here, since the command's enabled state can lag behind the selection.
        if (user is null || user.IsCurrentApiUser)
        {
            return;
        }

        var answer = _dialogService.ShowMessage(
            "Benutzer löschen",
            $"Soll der Benutzer '{user.DisplayName}' wirklich gelöscht werden?",
            DialogIcon.Warning,
            DialogButtons.YesNo,
            $"E-Mail: {user.Email}\nRolle: {user.RoleDisplay}");

        if (answer != DialogResultKind.Yes)
        {
            return;
        }

        var result = await _apiClient.DeleteUserAsync(user.Id);
        // The reply must confirm deletion of this exact id, otherwise the operation counts as
        // failed.
        if (!result.Deleted || result.Id != user.Id)
        {
            throw new InvalidOperationException("Die Web-API hat das Löschen des Benutzerkontos nicht bestätigt.");
        }

        // Cleared first so RefreshAsync does not try to reselect the deleted id.
        SelectedUser = null;
        await RefreshAsync();
        // A second check: the fresh list from the API must no longer contain the user.
        if (Users.Any(x => x.Id == user.Id))
        {
            throw new InvalidOperationException("Das Benutzerkonto wird nach dem Löschen weiterhin von der Web-API geliefert.");
        }

        StatusText = result.RegistrationRequestsDeleted > 0
            ? $"Benutzer gelöscht; {result.RegistrationRequestsDeleted} offene Registrierungsanforderung(en) wurden bereinigt."
            : "Benutzer gelöscht und durch die Web-API bestätigt.";
    }

    private void NotifyEditorProperties()
    {
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(PasswordHint));
    }

    private void ShowException(Exception exception)
    {
        // The exception message is the main text and the full ToString output is passed as
        // details.
        _dialogService.ShowMessage(
            "Web-API",
            exception.Message,
            DialogIcon.Error,
            DialogButtons.Ok,
            exception.ToString());
    }
}

/// <summary>
/// Holds a wizard step's display texts; Number is kept as a string, not an integer.
/// </summary>
public sealed record WizardStepInfo(string Number, string Title, string Description);
