using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Sync;

namespace Prilarex.Presentation;

/// <summary>One key line of a setup page: its key, its label and its help text.</summary>
public sealed record SetupRow(string Key, string Label = "", string Help = "");

/// <summary>
/// A setup page: an id, the letter it is picked by (null when none), its title, its key lines, a note shown under
/// them, and <see cref="Opens"/> when the letter opens something else instead (null for a page opened like any other).
/// </summary>
public sealed record SetupPage(string Id, char? Letter, string Title, IReadOnlyList<SetupRow> Rows, string Note = "", string? Opens = null);

/// <summary>
/// The first-time setup page: the shop's details, its owner, the bill layout and this computer,
/// and, where the shop needs a licence, the licence key, which is activated for this computer
/// before the shop is made, so no shop is set up here without its key. A backup handed over as an
/// encrypted file can be restored instead.
/// </summary>
public sealed partial class SetupViewModel : ObservableObject
{
    private readonly AppServices app;

    /// <summary>
    /// The shop and this computer's ids, chosen once for the page: the key is activated for them
    /// before the shop is made with them, so a second press after a refusal asks for the same shop.
    /// </summary>
    private readonly Guid storeId = Guid.CreateVersion7(), installationId = Guid.CreateVersion7();

    /// <summary>What the page says above the licence key when the setup is free to go on.</summary>
    public const string KeyWords = "Type the shop's licence key from your distributor or Melrotro, and the owner's WhatsApp number. "
        + "Activating the key needs the internet once; the shop is set up as soon as the key is accepted.";

    public const string PinsDiffer = "The two passphrases are not the same. Type them again.";
    public const string UserNeeded = "Type the owner's user name: the name the owner signs in with.";
    public const string MobileNeeded = "Type the owner's WhatsApp number.";
    public const string NotKept = "The licence could not be kept on this computer. Enter the licence key again from the licence band, or contact Melrotro support.";

    public SetupViewModel(AppServices app)
    {
        this.app = app;
        // A practice shop needs no licence; every other shop asks for its key here.
        NeedsKey = !app.Paths.IsDemo && app.Licence is not null;
        _locked = app.SetupRefused;
        _deviceName = Environment.MachineName;
        _printFormat = new StorePolicy().PrintFormat;
        Regimes = [TaxRegime.Regular, TaxRegime.Composition, TaxRegime.Unregistered];
    }

    /// <summary>Whether this setup asks for the shop's licence key.</summary>
    public bool NeedsKey { get; }

    /// <summary>The words above the key: why the page is locked while it is, otherwise what the key is for.</summary>
    public string Gate => Locked ? InstallCheck.SetupRefused : KeyWords;

    /// <summary>
    /// True while the install check finds this shop's data folder open to other Windows accounts:
    /// no shop may be set up here until Setup has locked it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Gate))]
    private bool _locked;

    /// <summary>Reads the install check again, after Setup was run again or support mended the folder.</summary>
    public void CheckAgain() => Locked = app.SetupRefused;

    [ObservableProperty] private string _licenceKeyText = "";
    [ObservableProperty] private string _ownerMobile = "";
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _gstin = "";
    [ObservableProperty] private string _stateCode = "";

    /// <summary>The tax regimes a shop can take.</summary>
    public IReadOnlyList<TaxRegime> Regimes { get; }

    [ObservableProperty] private TaxRegime _regime = TaxRegime.Regular;
    [ObservableProperty] private string _ownerName = "";
    [ObservableProperty] private string _ownerUser = "";

    /// <summary>The owner's passphrase, handed over by the page as it is typed, never bound.</summary>
    public string OwnerPin { get; set; } = "";

    /// <summary>The passphrase typed again.</summary>
    public string OwnerPin2 { get; set; } = "";

    /// <summary>Raised when the passphrases are refused, so the page clears both boxes together.</summary>
    public event Action? PassphrasesRejected;

    /// <summary>The bill layout, one of <see cref="BillLayout.Choices"/>.</summary>
    [ObservableProperty] private string _printFormat;

    /// <summary>This computer's name among the shop's computers.</summary>
    [ObservableProperty] private string _deviceName;

    /// <summary>The words beside <see cref="BringFromOldSoftware"/>.</summary>
    public string BringOffer => "Next, bring in the items and balances from my old software (Utilities › Data Import / Export)";

    /// <summary>Whether the main window opens on Data Import / Export once the shop is set up.</summary>
    [ObservableProperty] private bool _bringFromOldSoftware;

    /// <summary>Why the last press did not set the shop up; after an encrypted restore, what came back.</summary>
    [ObservableProperty] private string _error = "";

    /// <summary>The band a test build carries; null for a shop's build.</summary>
    public string? TestBuild => Licence.TestKey is null ? null : Licence.TestBuildBand;

    /// <summary>The about line under the page.</summary>
    public string Copyright => AboutInfo.Line;

    /// <summary>
    /// Set when the key is held by an earlier setup of this shop on this computer, with an online
    /// backup: the owner chooses between Restore my shop and a new, empty shop.
    /// </summary>
    public string? HeldText { get; private set; }

    /// <summary>The second question before the earlier shop is passed over for a new, empty one.</summary>
    public string? StartFreshQuestion { get; private set; }

    /// <summary>What the owner must read once the shop is set up; null when there is nothing.</summary>
    public string? Finish { get; private set; }

    /// <summary>The screen the main window opens on after setup; null for its usual one.</summary>
    public string? Then => BringFromOldSoftware ? "import" : null;

    /// <summary>Sets the shop up, the owner signed in; null leaves the page open with <see cref="Error"/> or <see cref="HeldText"/>.</summary>
    public Task<Session?> SaveAsync() => SetUpAsync(startFresh: false);

    /// <summary>The same, the owner having chosen a new, empty shop over the earlier one that holds the key.</summary>
    public Task<Session?> StartFreshAsync() => SetUpAsync(startFresh: true);

    private async Task<Session?> SetUpAsync(bool startFresh)
    {
        Error = "";
        HeldText = null;
        StartFreshQuestion = null;
        Finish = null;
        // Asked again at the press: the folder may have been opened up while the page stood.
        CheckAgain();
        if (Locked) { Error = InstallCheck.SetupRefused; return null; }
        if (OwnerPin != OwnerPin2) { Error = PinsDiffer; PassphrasesRejected?.Invoke(); return null; }
        if (OwnerUser.Trim() == "") { Error = UserNeeded; return null; }
        // The shop's code comes with its licence key later; until then its links use the bare suffix.
        var request = new StoreSetupRequest("", ShopName, Address.Trim(), Phone.Trim(), Gstin.Trim(),
            StateCode.Trim(), Regime, OwnerName.Trim(), OwnerUser, OwnerPin, DeviceName.Trim(),
            IsDemo: app.Paths.IsDemo, StoreId: storeId, InstallationId: installationId);
        try
        {
            SetupService.Check(request);
        }
        catch (PrilarexException e)
        {
            Error = e.Message;
            if (e.Field == "Pin") PassphrasesRejected?.Invoke();
            return null;
        }
        ActivatedLicence? activated = null;
        if (NeedsKey)
        {
            if (OwnerMobile.Trim() == "") { Error = MobileNeeded; return null; }
            try
            {
                var (got, held) = await app.Licence!.TryActivateAsync(OnlineDefaults.CloudUrl, LicenceKeyText,
                    storeId, installationId, request.Code, request.Name, OwnerMobile.Trim(), startFresh);
                if (got is null)
                {
                    HeldText = held.Error;
                    StartFreshQuestion = $"Start a new, empty shop on this computer? The online backup of {held.ShopName} "
                        + $"taken on {ShopTime.Local(held.BackupAt, app.TimeZone):dd-MM-yyyy} is then not brought back here. "
                        + $"Melrotro keeps it until {ShopTime.Local(held.KeptUntil, app.TimeZone):dd-MM-yyyy}.";
                    return null;
                }
                activated = got;
            }
            catch (PrilarexException e)
            {
                // The key was refused: the page stays open and asks for it again.
                Error = e.Message;
                return null;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                Error = LicenceLinkViewModel.NoInternet;
                return null;
            }
        }
        Session session;
        try
        {
            session = await app.Setup.InitialiseAsync(request);
        }
        catch (PrilarexException e)
        {
            Error = e.Message;
            return null;
        }
        var notes = new List<string>();
        // The licence is put on file only now that its shop exists here; it was checked against
        // this shop and computer when it came.
        if (activated is not null && !await app.Licence!.KeepAsync(activated)) notes.Add(NotKept);
        var policy = await app.Queries.PolicyAsync();
        policy.PrintFormat = PrintFormat;
        await app.Setup.SavePolicyAsync(session, policy);
        if (await app.InstallWarningAsync() is { Length: > 0 } warning) notes.Add(warning);
        Finish = notes.Count == 0 ? null : string.Join("\n\n", notes);
        return session;
    }

    /// <summary>
    /// Brings the shop back from an encrypted backup file with its recovery key, in place of a new
    /// shop. On success <see cref="Error"/> holds what came back; the app must start again.
    /// </summary>
    public async Task<bool> RestoreEncryptedAsync(string file, string recoveryKey)
    {
        Error = "";
        CheckAgain();
        if (Locked) { Error = InstallCheck.SetupRefused; return false; }
        try
        {
            var backup = await app.Backup.ImportEncryptedAsync(file, recoveryKey);
            // Sync stays paused for the whole restore; the pause ends when the block does.
            await using IAsyncDisposable? held = await app.Sync.PauseAsync();
            var result = await app.Backup.RestoreAsync(Path.Combine(app.Backup.BackupDir, backup.File));
            var (last, next) = await app.Backup.BillNumbersAsync();
            // Asked of the restored shop, so the words fit its own connection.
            var connected = await app.Sync.ConfigAsync() is not null;
            Error = RestoreWords.Done($"Restored the backup of {ShopTime.Local(backup.TakenAt, app.TimeZone):dd-MM-yyyy HH:mm}.",
                result.MissingBills, last, next, connected ? RestoreWords.FetchesOnline : null);
            return true;
        }
        catch (PrilarexException e)
        {
            Error = e.Message;
            return false;
        }
        catch (Exception e) when (RestoreWords.IsFileTrouble(e))
        {
            Error = RestoreWords.FileTrouble(e, app.Disk, "the backup could not be restored", "try again");
            return false;
        }
    }
}
