using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;


namespace Prilarex.Presentation;

/// <summary>Users: list, add, change PIN or passphrase, remove.</summary>
public sealed partial class UsersViewModel(AppServices app, Session session) : ObservableObject
{
    AppServices app = app;
    Session session = session;
    public ObservableCollection<UserInfo> Users { get; } = new();
    [ObservableProperty] private string name = "", username = "", pin = "", status = "";
    public UserRole[] Roles { get; } = [UserRole.Cashier, UserRole.Manager, UserRole.Owner];

    /// <summary>The field the last add named as missing or too weak.</summary>
    public string Missing { get; private set; } = "";

    /// <summary>The box placeholder says what a password must be for the role chosen, live.</summary>
    public string PinHint => Role < UserRole.Manager
        ? "Cashier: PIN of 4+ digits, not 1111 or 1234"
        : "Manager/owner: passphrase of 8+ characters with letters and numbers";
    /// <summary>
    /// The role picked for a new user; its change handler refreshes PinHint so the placeholder
    /// follows the choice.
    /// </summary>
    [ObservableProperty] private UserRole role;

    /// <summary>The screen a key opens: the selected user's sign-in history, or the powers screen.</summary>
    public static (string Screen, string? Arg)? Opens(KeyInput k, UserInfo? selected)
    {
        // Only the two verbs below open a screen; any other key, or none, gives null and the
        // caller keeps the current screen.
        var verb = ScreenKeys.Users.Find(k);
        // The report reads its filter only as "operator=<name>"; no user chosen is every operator.
        return verb == "login-history" ? ("logins", OperatorReports.Preset(selected?.Username ?? ""))
            : verb == "powers" ? ("powers", null)
            : null;
    }

    public async Task LoadAsync()
    {
        // Cleared first so a reload never doubles rows; the list stays empty while the query is
        // awaited.
        Users.Clear();
        foreach (var u in await app.Queries.UsersAsync()) Users.Add(u);
    }

    public async Task AddAsync()
    {
        Missing = "";
        // The local strength check runs only once a username is given; with a blank username the
        // service call decides and names the missing field.
        if (Username.Trim() != "" &&
            CredentialPolicy.Guessable(Role, Pin) is { } weak)
        {
            Status = weak;
            // Points the screen at the PIN box, since the role's rule is what failed.
            Missing = "Pin";
            return;
        }
        try
        {
            await app.Setup.AddUserAsync(session, Name, Username, Pin, Role);
            Status = $"Added {Username}.";
            // Cleared only after a successful add, so a rejected entry stays in the boxes for
            // correction.
            Name = ""; Username = ""; Pin = "";
            await LoadAsync();
        }
        catch (PrilarexException e) { Status = e.Message; Missing = e.Field ?? ""; }
    }

    /// <summary>Change a user's PIN or passphrase, checked against the rules for that user's role first.</summary>
    public async Task ChangePinAsync(Guid userId, string pin)
    {
        // A user not in the loaded list skips the local check and relies on the service's own
        // rules.
        if (Users.FirstOrDefault(u => u.Id == userId)
                is { } u && CredentialPolicy.Guessable(u.Role, pin) is { } weak)
        {
            Status = weak;
            return;
        }
        try
        {
            await app.Setup.ChangePinAsync(session, userId, pin);
            Status = "PIN / passphrase changed. That user's lock-out (if any) is cleared.";
        }
        catch (PrilarexException e) { Status = e.Message; }
    }

    /// <summary>Deactivate the selected user.</summary>
    public async Task RemoveAsync(Guid userId)
    {
        try
        {
            await app.Setup.DeactivateUserAsync(session, userId);
            Status = "User removed: they can no longer sign in or approve.";
            await LoadAsync();
        }
        catch (PrilarexException e) { Status = e.Message; }
    }
    /// <summary>
    /// PinHint is computed from Role, so it needs its own change notice whenever Role changes.
    /// </summary>
    partial void OnRoleChanged(UserRole value) => OnPropertyChanged(nameof(PinHint));
}
