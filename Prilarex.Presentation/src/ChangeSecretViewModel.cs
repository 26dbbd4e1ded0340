/*
 * Validates a new secret locally and then asks the setup service to change it for the signed-in
 * user. Save stops at the first failure, which can be a mismatch, a guessable entry or a service
 * error. It sets Error and names the failing field in Missing. A successful change replaces
 * Session with the one the service returns, so Explanation then reads from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;


namespace Prilarex.Presentation;

/// <summary>The signed-in user changes his own secret, given the one he already has.</summary>
public sealed partial class ChangeSecretViewModel(AppServices app, Session session) : ObservableObject
{
    AppServices app = app;
    [ObservableProperty] private string _current = "", _new = "", _again = "", _error = "";

    public Session Session { get; private set; } = session;

    /// <summary>The field the last save named as wrong.</summary>
    public string Missing { get; private set; } = "";

    /// <summary>
    /// Roles that need no passphrase get the PIN rule. The others get the passphrase rule, preceded
    /// by a notice when the session must change its secret.
    /// </summary>
    public string Explanation => !CredentialPolicy.NeedsPassphrase(Session.Role)
        ? "PIN of at least 4 digits, not one anyone would guess (1111, 1234, 1212)."
        : (Session.MustChangeSecret
              ? "Owner and manager accounts now need a passphrase instead of a short PIN. Your current PIN still works for this sign-in. "
              : "")
          + "Use at least 8 characters with letters and numbers; spaces are fine (for example: ganesh kirana 72). Do not reuse your PIN or your user name.";

    public async Task<bool> SaveAsync()
    {
        Missing = "";
        if (New != Again)
        {
            Error = "The two new entries do not match.";
            Missing = "Again";
            return false;
        }
        // The role-specific guessability check runs before the service call, so weak entries never
        // reach it.
        if (CredentialPolicy.Guessable(Session.Role, New) is { } weak)
        {
            Error = weak;
            Missing = "New";
            return false;
        }
        try
        {
            Session = await app.Setup.ChangeOwnSecretAsync(Session, Current, New);
            Error = "";
            return true;
        }
        catch (PrilarexException e)
        {
            Error = e.Message;
            // A service error on the "Pin" field points at the new entry; any other field points
            // at the current one.
            Missing = e.Field == "Pin" ? "New" : "Current";
            return false;
        }
    }
}
