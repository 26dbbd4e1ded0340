using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Remote;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The sign-in screen's logic. It asks the <see cref="AppServices"/> for what it cannot see
/// directly -- the list of users (which it must not read from the local file when there is a
/// server) and whether a user's sign-in secret is a PIN or a passphrase.
/// </summary>
public sealed partial class LoginViewModel : ObservableObject
{
    private readonly AppServices _app;

    /// <summary>
    /// The usernames offered on the sign-in screen -- active accounts only. When the list is empty,
    /// someone has to type the name.
    /// </summary>
    public ObservableCollection<string> Users { get; } = [];

    /// <summary>A remote terminal's companies, for the dropdown at the top of the screen.</summary>
    public ObservableCollection<CompanyDto> Companies { get; } = [];

    /// <summary>Whether the screen shows a company dropdown: only when there is a server to sign into.</summary>
    public bool ChooseCompany => _app.IsRemote;

    [ObservableProperty] private string _username;
    [ObservableProperty] private string _pin;
    [ObservableProperty] private string _error;
    [ObservableProperty] private CompanyDto? _company;

    /// <summary>Whether each known user's secret is a passphrase -- see <see cref="AppServices.Queries"/>.</summary>
    private readonly Dictionary<string, bool> _needsPassphrase = new();

    public LoginViewModel(AppServices app)
    {
        _app = app;
        // Strings start empty, not null, because the username is trimmed and compared against ""
        // as soon as it is read.
        _username = "";
        _pin = "";
        _error = "";
    }

    /// <summary>
    /// Whether the typed username needs a passphrase, or null when it isn't one of our users at
    /// all, so the screen says "PIN or passphrase" rather than guessing wrong.
    /// </summary>
    private bool? NeedsPassphrase => _needsPassphrase.TryGetValue(Username.Trim().ToLowerInvariant(), out var needsPassphrase)
        ? needsPassphrase
        : null;

    /// <summary>The label over the field, which tells the user which of the two is expected.</summary>
    public string SecretLabel => NeedsPassphrase switch
    {
        true => "Passphrase",
        false => "PIN",
        _ => "PIN or passphrase",
    };

    /// <summary>The line under the fields, spoken with the same two names.</summary>
    public string SecretHint => $"Type your {NeedsPassphrase switch { true => "passphrase", false => "PIN", _ => "PIN or passphrase" }}, then Enter.";

    /// <summary>
    /// Loads the companies on a remote terminal, or the local users otherwise. An
    /// <see cref="IOException"/> or <see cref="PrilarexException"/> raised while loading is reported
    /// on the screen.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            if (_app.IsRemote)
            {
                // The company the terminal was in last time it signed in is preferred.
                Companies.Clear();
                // A remote terminal never fills the passphrase table, so its label stays "PIN or
                // passphrase".
                foreach (var list in await _app.Server.GetAsync<List<CompanyDto>>("api/companies"))
                    Companies.Add(list);

                // Falls back to the first company when the remembered one is no longer listed, and
                // to null when there are none.
                Company = Companies.FirstOrDefault(list => list.Id == _app.LastCompanyId) ?? Companies.FirstOrDefault();
                return;
            }

            // Who needs a passphrase comes from the whole account list at once, not from the filtered
            // one a username question goes against, so the screen can name the secret it is expecting.
            foreach (var userKnown in await _app.Queries.UsersAsync())
                _needsPassphrase[userKnown.Username] = CredentialPolicy.NeedsPassphrase(userKnown.Role);

            foreach (var user in await _app.Queries.ActiveUsernamesAsync())
                Users.Add(user);

            // The last user listed is offered when nothing has been typed yet.
            if (Username == "" && Users.Count > 0)
                Username = Users[^1];

            // Called by hand because the username may have been set before the passphrase table
            // was filled, or not changed at all, and then the label and hint would never be
            // re-read.
            OnUsernameChanged(Username);
        }
        catch (Exception error) when (error is IOException or PrilarexException)
        {
            Error = error.Message;
        }
    }

    /// <summary>Everyone on the chosen company's server, so a remote terminal offers the logins it'll accept.</summary>
    private async Task LoadUsersAsync(CompanyDto? chosen)
    {
        // A refusal belongs to the previous company's list, so it no longer ties a message to a
        // username.
        _refusedFor = null;
        var asked = ++_usersAsked;
        Users.Clear();
        if (chosen is null)
            return;

        // A company with a problem lists no users, and its problem replaces any earlier message.
        if (chosen.Problem is { } problem)
            Error = problem;   // the company can't be used -- nothing it holds can be listed
        else
            try
            {
                var listed = await _app.Server.GetAsync<List<string>>($"api/companies/{chosen.Id}/users");
                // A later company choice owns the list by now, so this answer is dropped.
                if (asked != _usersAsked)
                    return;
                foreach (var active in listed)
                    Users.Add(active);
                // Any earlier message is cleared only once the list arrives, so a failure stays
                // visible until a later success.
                Error = "";
            }
            catch (Exception error) when (error is IOException or PrilarexException)   // unreachable, or the server refused
            {
                Error = error.Message;
            }

        // A typed name that is on the new list is kept; otherwise the last listed user is chosen.
        // An empty list leaves the typed name alone.
        if (Users.Count > 0 && !Users.Contains(Username))
            Username = Users[^1];   // the last user listed
    }

    /// <summary>
    /// Returns the signed-in session, or <c>null</c> with <see cref="Error"/> set.
    /// </summary>
    public async Task<Session?> SignInAsync()
    {
        try
        {
            Error = "";
            _refusedFor = null;   // retrying is always allowed; the refusal is recorded again if it repeats
            // A local terminal signs in without a company.
            if (!_app.IsRemote)
                return await _app.Setup.SignInAsync(Username, Pin);

            if (Company is null)
            {
                // Nothing is sent to the server until a company is chosen.
                Error = "Choose the company.";
                return null;
            }

            return await _app.SignInRemoteAsync(Company, Username, Pin);
        }
        catch (PrilarexException error)
        {
            Error = error.Message;
            _refusedFor = Username;   // the typed name the refusal belongs to
            // The secret is emptied after every failure so the next attempt starts from a blank
            // field.
            Pin = "";
            return null;
        }
        catch (IOException error)     // nothing listening at the server
        {
            Error = error.Message;
            Pin = "";
            return null;
        }
    }

    /// <summary>
    /// Who was refused at this screen, kept as typed. The refusal's message describes that one
    /// username; once the name on the screen is somebody else's, the message is cleared.
    /// </summary>
    private string? _refusedFor;

    /// <summary>Counts the company choices; only the latest one's answer fills the list.</summary>
    private int _usersAsked;

    // Everything on the screen that depends on the username -- which secret to ask for -- is
    // re-read when the username changes.
    partial void OnUsernameChanged(string value)
    {
        OnPropertyChanged(nameof(SecretLabel));
        OnPropertyChanged(nameof(SecretHint));

        // Names are compared trimmed and without regard to case, so "Ann " after a refusal for
        // "ann" still counts as the same person retrying and keeps the message.
        if (_refusedFor is { } refused && !string.Equals(refused.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // Only a refusal is cleared here; an unreachable-server message stays until the next
            // sign-in attempt or company change.
            Error = "";       // somebody else asking is a fresh question, not a retry of theirs
            _refusedFor = null;
        }
    }

    // The same again for the company on a remote terminal: its users are the ones who may sign
    // into it, so picking another means choosing from a different list.
    partial void OnCompanyChanged(CompanyDto? value) => _ = LoadUsersAsync(value);
}
