using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core.Sync;
using Prilarex.Data;
using Prilarex.Data.Sync;

namespace Prilarex.Presentation;

/// <summary>What the person signed in to Melrotro with.</summary>
public sealed record MelrotroSignInResult(
    string AccessToken, string Phone, IReadOnlyList<MelrotroWorkspaceChoice> OwnedWorkspaces);

/// <summary>Set up the WhatsApp assistant from Melrotro (F2): the owner's number, then one approval with the owner
/// passphrase that links the shop. The linked screen shows the number, the upload status, and what the assistant
/// depends on. The other computer is named before it can be replaced.</summary>
public sealed partial class MelrotroConnectViewModel : ObservableObject
{
    private readonly AppServices _app;
    private readonly Session _session;
    private readonly IMelrotroSignIn _signIn;

    [ObservableProperty] private MelrotroStep _step;
    [ObservableProperty] private string _phone;   // the number, on the Number screen only
    [ObservableProperty] private string _status;
    [ObservableProperty] private string _ownerSecret;
    [ObservableProperty] private string? _workspaceId;

    /// <summary>The sentence shown when the number is not linked to the shop.</summary>
    public const string LinkOnAbout =
        "Your shop's data is in Melrotro. To ask on WhatsApp, link the owner's number once in Melrotro Prilarex: "
        + "Exit › About Melrotro Prilarex, then Link WhatsApp (F2).";

    [ObservableProperty] private string _shopName;
    [ObservableProperty] private string _computerName;
    [ObservableProperty] private string _phoneShown;
    [ObservableProperty] private string? _otherComputer;
    [ObservableProperty] private MelrotroLinkInfo? _link;
    [ObservableProperty] private SyncStatus? _sync;
    [ObservableProperty] private bool _busy;

    /// <summary>Workspaces the signed-in person can choose when their account has more than one.</summary>
    public IReadOnlyList<MelrotroWorkspaceChoice> Workspaces { get; private set; }

    private MelrotroSignInResult? _signedIn;
    public bool IsOwner => _session.IsAtLeast(UserRole.Owner);

    public MelrotroConnectViewModel(AppServices app, Session session, IMelrotroSignIn signIn)
    {
        _app = app; _session = session; _signIn = signIn; _phone = ""; _status = ""; _ownerSecret = "";
        _shopName = ""; _computerName = Environment.MachineName; _phoneShown = ""; Workspaces = [];
    }

    public async Task LoadAsync()
    {
        var (store, _) = await _app.Setup.ContextAsync();
        ShopName = store.Name;
        Link = await _app.Sync.MelrotroLinkAsync();
        Sync = await _app.Sync.StatusAsync();
        // While reconnecting, the step is left alone even though a link exists, so reloading after
        // a sign-in does not throw the owner back to the linked screen.
        if (Link is not null && !Reconnecting)
        {
            // Linked: at rest. The screen shows the number and nothing is asked.
            Step = MelrotroStep.Connected;
            // The full number is preferred; when the service gave none, its own masked form is
            // shown instead.
            PhoneShown = Link.Phone != "" ? Show(Link.Phone) : Link.PhoneMasked;
        }
    }

    /// <summary>True while connecting again (changing the number or workspace) instead of looking at a
    /// linked shop. Never observed: <see cref="Step"/> already changes when this does.</summary>
    public bool Reconnecting { get; private set; }

    /// <summary>Connect again, from the linked screen's "Connect to Melrotro again": sign in afresh to change
    /// the number or the workspace. The link, the consent, and every bill are kept.</summary>
    public void ConnectAgain()
    {
        if (!IsOwner)
        {
            Status = "Only the shop owner can connect the shop to Melrotro. Sign in as the owner (Ctrl+U).";
            return;
        }
        Reconnecting = true;
        // The earlier sign-in is dropped so an approval cannot go through with the old number or
        // token.
        _signedIn = null;
        OwnerSecret = "";
        OtherComputer = null;
        Phone = "";
        Step = MelrotroStep.Number;
        Status = "Sign in to Melrotro again with the owner's WhatsApp number. Bills keep going up meanwhile.";
    }

    /// <summary>Give up on connecting again, back to the linked screen untouched.</summary>
    public void CancelReconnect()
    {
        Reconnecting = false;
        _signedIn = null;
        OwnerSecret = "";
        // Without a link there is no linked screen to return to, so the step stays where it was.
        if (Link is not null) Step = MelrotroStep.Connected;
        Status = "";
    }

    internal static string Digits(string s)
    {
        var d = new string(s.Where(char.IsDigit).ToArray());
        // Keeps only the last ten digits, so a leading country code or trunk zero is dropped: "+91
        // 98765-43210" gives "9876543210". Fewer than ten digits come back as they are.
        return d.Length > 10 ? d[^10..] : d;
    }

    private static string Show(string s)
    {
        var d = Digits(s);
        // Only a full ten digits is grouped, as five and five: "9876543210" shows as "+91 98765
        // 43210". Anything shorter or empty is shown exactly as stored.
        return d.Length == 10 ? "+91 " + d[..5] + " " + d[5..] : s;
    }

    internal static string Mask(string s)
    {
        var d = Digits(s);
        // Needs at least four digits; with fewer it returns an empty string, not a partial mask.
        // "9876543210" gives "+91 •••• ••3210".
        return d.Length >= 4 ? "+91 •••• ••" + d[^4..] : "";
    }

    /// <summary>Continue from the number: sign in to Melrotro with it, then show the approval. Cancelling
    /// the sign-in goes back to the number.</summary>
    public async Task ContinueAsync(CancellationToken ct)
    {
        if (!IsOwner)
        {
            Status = "Only the shop owner can connect the shop to Melrotro. Sign in as the owner (Ctrl+U).";
            return;
        }
        if (Digits(Phone).Length != 10) { Status = "Type the owner's 10-digit WhatsApp number."; return; }
        Step = MelrotroStep.SigningIn; Status = "";
        try { _signedIn = await _signIn.SignInAsync(Phone, ct); }
        catch (OperationCanceledException) { Step = MelrotroStep.Number; Status = "Sign-in cancelled."; return; }
        catch (HttpRequestException) { Step = MelrotroStep.Number; Status = "The online service could not be reached. Check the internet and continue again."; return; }
        Workspaces = _signedIn.OwnedWorkspaces;
        // Workspaces is a plain property, so the list is told to refresh by hand.
        OnPropertyChanged(nameof(Workspaces));
        // With one workspace there is nothing to choose.
        WorkspaceId = Workspaces.Count == 1 ? Workspaces[0].Id : null;
        PhoneShown = Show(_signedIn.Phone);
        Step = MelrotroStep.Approve;
        Status = "Type your owner passphrase to approve.";
    }

    /// <summary>Approve with the owner passphrase: exchange the sign-in for the shop connection, optionally
    /// replacing the other computer's connection.</summary>
    public async Task ApproveAsync(bool replaceOtherComputer = false)
    {
        // A second click while a request is running, or a call from any screen but Approve, is
        // ignored; Busy is cleared only in the finally below.
        if (_signedIn is null || Step != MelrotroStep.Approve || Busy) return;
        if (WorkspaceId is null) { Status = "Choose the Melrotro workspace for this shop first."; return; }
        if (OwnerSecret.Trim() == "") { Status = "Type your owner passphrase to approve."; return; }
        Busy = true; Step = MelrotroStep.Connecting; Status = "Connecting this computer…";
        try
        {
            var r = await _app.Sync.ConnectMelrotroAsync(
                _session, OwnerSecret, OnlineDefaults.CloudUrl, _signedIn.AccessToken, WorkspaceId, _signedIn.Phone,
                replaceOtherComputer);
            // The service asks for a decision rather than failing. The sign-in and passphrase are
            // kept, so approving again resends them with the replace flag.
            if (r.Needs == "replace")
            {
                OtherComputer = r.OtherComputer; Step = MelrotroStep.Approve;
                Status = $"This shop is connected from another computer ({r.OtherComputer}). Approve again to move the "
                       + "connection to this computer; the other one stops sending.";
                return;
            }
            if (r.Needs == "workspace")
            {
                // Clearing the choice forces the owner to pick from the fresh list before the
                // guard above lets another approval through.
                Workspaces = r.Workspaces ?? [];
                // Workspaces is a plain property, so the list is told to refresh by hand.
                OnPropertyChanged(nameof(Workspaces));
                WorkspaceId = null;
                Step = MelrotroStep.Approve;
                Status = "Choose the Melrotro workspace for this shop.";
                return;
            }
            // Consent is recorded only after the connection succeeded, never on a replace or
            // workspace answer.
            await _app.Queries.SetSyncConsentAsync(_session);
            // Reconnecting must be false before LoadAsync, or the reload would not move to the
            // linked screen.
            OwnerSecret = ""; _signedIn = null; OtherComputer = null; Reconnecting = false;
            await LoadAsync();                    // linked: the screen answers the rest
            // Set again because LoadAsync changes the step only when it finds a link.
            Step = MelrotroStep.Connected;
            Status = (r.DataSourceReady ? "Connected. Your shop's data is uploading now."
                : "This computer is connected and uploading. " + (Shown(r.DataSourceMessage)
                    ?? "Melrotro will start answering once the data is added.")) + ((r.Notice is { Length: > 0 }) ? " " + r.Notice : "");
        }
        catch (PrilarexException e) { Step = MelrotroStep.Approve; Status = e.Message; }
        catch (HttpRequestException) { Step = MelrotroStep.Approve; Status = "The online service could not be reached. Check the internet and approve again."; }
        finally { Busy = false; }
    }

    /// <summary>Replace the other computer's connection after the owner has named it.</summary>
    public Task MoveHereAsync() => ApproveAsync(replaceOtherComputer: true);

    /// <summary>Back to the start of the approval step with no connection.</summary>
    public void Back()
    {
        _signedIn = null; OwnerSecret = "";
        OtherComputer = null; Step = MelrotroStep.Number; Status = "";
    }

    /// <summary>Upload queued changes now and show the fresh status.</summary>
    public async Task SyncNowAsync()
    {
        Sync = await _app.Sync.RunOnceAsync();
        Status = SyncLine;
    }

    // The readable sentences, one per state a person can be in.
    public string SyncLine =>
        Sync?.State switch
        {
            null => "",
            SyncState.Offline => "Waiting for internet. Bills are safe on this computer and go up when it is back.",
            SyncState.NeedsPairing => "Needs attention: this computer's connection was cancelled. Connect again.",
            SyncState.Paused => "Paused: this computer was moved or restored. Connect again, or sign in with Melrotro "
                             + "from the band, to link it.",
            SyncState.MovedAway => "Stopped: this shop was restored on another computer. Bills already saved "
                             + "here are safe.",
            SyncState.Error => "Needs attention: " + (Sync.LastError is { Length: > 0 } e ? e : "the last upload did not finish."),
            _ when Sync?.Pending > 0 => "Updating: " + Counts.Of(Sync.Pending, "change") + " to upload.",
            _ when Sync?.LastSuccessAt is null => "Updating: the first upload has not finished yet.",
            _ => "Up to date.",
        };

    public string LastSync =>
        Sync?.LastSuccessAt is { } t ? $"Last updated {t.ToLocalTime():dd-MM-yyyy HH:mm}" : "Not uploaded yet";

    /// <summary>The readable sentence for a reason the service gave: the link sentence above when the number
    /// is not linked, otherwise the reason as it came.</summary>
    public static string Shown(string? why) =>
        NumberNotLinked(why) ? LinkOnAbout : why;

    /// <summary>True when the reason points the owner to linking the number in the account's WhatsApp
    /// settings.</summary>
    public static bool NumberNotLinked(string? why) =>
        why?.Contains("Account › WhatsApp", StringComparison.Ordinal) == true;

    public bool PhoneVerified => Link is not null;
    /// <summary>
    /// Any sync state except Blocked counts as connected, including Offline and Failing.
    /// </summary>
    public bool ComputerConnected => Link is not null && Sync is { State: not SyncState.NeedsPairing };
    /// <summary>
    /// Needs at least one finished upload and nothing queued; new bills make this false again until
    /// they go up.
    /// </summary>
    public bool FirstUploadDone => ComputerConnected && Sync is { LastSuccessAt: not null, Pending: 0 };
    public bool WhatsAppReady => FirstUploadDone && Link?.DataSourceReady == true;

    /// <summary>
    /// The derived properties read Link and Sync, so both changes must raise them or the checklist
    /// stays stale.
    /// </summary>
    partial void OnLinkChanged(MelrotroLinkInfo? value) => Notify();

    partial void OnSyncChanged(SyncStatus? value) => Notify();

    private void Notify()
    {
        foreach (var n in new[] { nameof(SyncLine), nameof(LastSync), nameof(PhoneVerified), nameof(ComputerConnected),
                                  nameof(FirstUploadDone), nameof(WhatsAppReady) })
            OnPropertyChanged(n);
    }
}
