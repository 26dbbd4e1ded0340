using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Core.Sync;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Sync;

namespace Prilarex.Presentation;

/// <summary>One online backup Melrotro keeps of the shop, as the restore window lists it.</summary>
public sealed record RestorePoint(RestoreVersion Version, string Text)
{
    /// <summary>The list shows <see cref="Text"/>; the version stays what is sent back.</summary>
    public override string ToString() => Text;
}

/// <summary>
/// "Restore my shop" from Melrotro's online backup. A shop brought back here is not this
/// computer's until Melrotro gives it the shop's licence (the claim); a restore that stopped
/// before the claim is found at the next start and finished here.
/// </summary>
public sealed partial class ShopRestoreViewModel(AppServices app) : ObservableObject
{
    public const string NothingToClaim = "No shop restored from Melrotro's online backup is waiting for its licence on this computer.";
    public const string Claimed = "Done. This computer has the shop's licence now.";
    public const string ClaimedMoved = "Done. The shop's licence moved to this computer from the one the shop was on before.";
    public const string NeedsShop = "Type the shop's licence key, or the pairing code the shop was connected to Melrotro's online service with (Melrotro support gives a new one), then press Restore my shop again.";
    public const string ChooseShop = "Melrotro keeps the online backup of more than one shop under this code. Choose the shop to bring back, then press Restore my shop again.";
    public const string ChooseVersion = "Choose which online backup to bring back (the newest is chosen), then press Restore my shop again.";
    public const string NeedsRecoveryKey = "Type the recovery key from the owner's paper copy (6 groups of 4), then press Restore my shop again.";
    public const string ClaimLater = "The shop is back on this computer, but it has not yet taken the shop's licence. Melrotro Prilarex asks for it again at the next start.";

    /// <summary>The files found are downloaded here, inside the shop's data folder, and kept until the shop is back, so a press after a stop goes on where it stopped.</summary>
    private string Downloads => Path.Combine(app.Paths.DataDir, "restore-online");

    /// <summary>What Melrotro answered to the last find; null until the shop's online backup is found.</summary>
    private RestoreFindResponse? found;

    /// <summary>The request Melrotro handed the backup's files out for; the claim right after names the shop by the same code and verifier.</summary>
    private RestoreRequest? opened;

    /// <summary>The shop's licence key, when the owner has it at hand; the claim is made without it otherwise.</summary>
    [ObservableProperty] private string _licenceKeyText = "";

    /// <summary>The pairing code the shop was connected with, which also finds its online backup.</summary>
    [ObservableProperty] private string _pairingCode = "";

    /// <summary>The recovery key on the owner's paper copy: it opens the online backup.</summary>
    [ObservableProperty] private string _recoveryKeyText = "";

    /// <summary>The shops Melrotro names when the code finds more than one.</summary>
    public ObservableCollection<RestoreShopChoice> Shops { get; } = [];

    [ObservableProperty] private RestoreShopChoice? _shop;

    /// <summary>The shop's online backups, newest first, once found.</summary>
    public ObservableCollection<RestorePoint> Versions { get; } = [];

    /// <summary>The backup to bring back; the newest when found.</summary>
    [ObservableProperty] private RestorePoint? _version;

    /// <summary>What the last step said.</summary>
    [ObservableProperty] private string _status = "";

    [ObservableProperty] private bool _busy;

    /// <summary>True once the shop is back on this computer: the app must start again, whether or not the claim went through.</summary>
    [ObservableProperty] private bool _restored;

    /// <summary>True once this computer holds the restored shop's licence.</summary>
    [ObservableProperty] private bool _done;

    // Another key or code names another shop: what was found for the last one is forgotten.
    partial void OnLicenceKeyTextChanged(string value) => Forget();
    partial void OnPairingCodeChanged(string value) => Forget();
    partial void OnShopChanged(RestoreShopChoice? value) { found = null; Versions.Clear(); Version = null; }

    private void Forget()
    {
        found = null;
        Versions.Clear();
        Version = null;
        Shops.Clear();
        Shop = null;
    }

    /// <summary>
    /// The restore from the online backup that has not yet taken the shop's licence for this
    /// computer; null when there is none. A counter holds no shop data, so never on a counter.
    /// </summary>
    public static async Task<UnclaimedRestore?> UnclaimedAsync(AppServices app)
    {
        if (app.IsRemote) return null;
        await using var db = app.Dbs.Create();
        return await OnlineRestore.UnclaimedAsync(db);
    }

    /// <summary>
    /// Restore my shop on a new or repaired computer: finds the shop's online backup by its
    /// licence key or pairing code (the first press, which stops when there is a choice to make),
    /// downloads the chosen one, opens it with the recovery key, puts it in place of this
    /// computer's data and takes the shop's licence for this computer (<see cref="ClaimAsync"/>).
    /// Once <see cref="Restored"/> the app must start again; a claim that did not go through is
    /// asked for again at the next start.
    /// </summary>
    public async Task RestoreAsync()
    {
        if (Busy || Restored) return;
        Busy = true;
        Status = "";
        // Whether a download has begun: what is on disk is kept for the next press.
        var downloading = false;
        try
        {
            // As on the setup page: no shop comes here while the data folder is open to others.
            if (app.SetupRefused) { Status = InstallCheck.SetupRefused; return; }
            string? key = null;
            if (LicenceKeyText.Trim() != "")
            {
                // A mistyped key is said here rather than by Melrotro, as the setup page says it.
                if (LicenceKey.Normalise(LicenceKeyText) is not { } body) { Status = LicenceKey.Mistyped; return; }
                key = LicenceKey.Format(body);
            }
            var ask = new RestoreRequest(LicenceKey: key, PairingCode: PairingCode.Trim() is { Length: > 0 } code ? code : null,
                StoreId: Shop?.StoreId);
            if (found is null)
            {
                var answer = await new OnlineRestore().FindAsync(OnlineDefaults.CloudUrl, ask);
                if (answer.NoLicence is { } refused) { Status = refused; return; }
                if (answer.Needs is "storeId" && answer.Shops is { Count: > 0 } shops)
                {
                    Shops.Clear();
                    foreach (var s in shops) Shops.Add(s);
                    Status = ChooseShop;
                    return;
                }
                if (answer.Needs is not null) { Status = NeedsShop; return; }
                found = answer;
                Versions.Clear();
                foreach (var v in (answer.Versions ?? []).OrderByDescending(v => v.TakenAt)) Versions.Add(new(v, Shown(v)));
                Version = Versions.FirstOrDefault();
                // More than one backup: the owner sees the list before anything is downloaded.
                if (Versions.Count > 1) { Status = ChooseVersion; return; }
            }
            if (RecoveryKeyText.Trim() == "") { Status = NeedsRecoveryKey; return; }

            // Melrotro hands out the files only for the backup's verifier, made from the recovery
            // key with the salt it was kept under; no salt sends none, and Melrotro refuses.
            var point = Version?.Version;
            var salt = point?.VerifierSalt ?? found.VerifierSalt;
            var iterations = point?.VerifierIterations ?? found.VerifierIterations ?? 0;
            var verifier = salt is null || iterations <= 0 ? null : BackupCrypto.Verifier(RecoveryKeyText, salt, iterations);
            var online = new OnlineRestore();
            var named = ask with { StoreId = found.StoreId ?? ask.StoreId, Verifier = verifier, VersionId = point?.VersionId };
            var files = await online.FilesAsync(OnlineDefaults.CloudUrl, named);
            opened = named with { VersionId = files.VersionId };
            // A backup is one whole base and the changes after it, in order; anything else is not whole.
            if (files.Files.Where(f => f.Kind == "base").ToList() is not [var basis]) throw new PrilarexException(OnlineReplay.Damaged);
            var changes = files.Files.Where(f => f.Kind != "base").OrderBy(f => f.FromSeq).ToList();
            // Room for the download and for the shop it opens into.
            if (RestoreWords.NoRoom(app.Disk, checked(2 * files.Files.Sum(f => f.Bytes))) is { } full) { Status = full; return; }

            Directory.CreateDirectory(Downloads);
            string OnDisk(RestoreFile f) => Path.Combine(Downloads, $"{f.FileId:N}{BackupCrypto.Extension}");
            downloading = true;
            foreach (var f in files.Files)
                await online.DownloadAsync(OnlineDefaults.CloudUrl, files.Ticket, f, OnDisk(f));

            // The base comes in as the encrypted backups do, checked against its own hash, and
            // the changes after it are replayed into that copy before it takes the live data's place.
            var imported = await app.Backup.ImportEncryptedAsync(OnDisk(basis), RecoveryKeyText);
            var shopFile = Path.Combine(app.Backup.BackupDir, imported.File);
            List<OnlineIncrement> increments = [];
            foreach (var f in changes) increments.Add(await OnlineReplay.OpenAsync(OnDisk(f), RecoveryKeyText));
            await OnlineReplay.ApplyAsync(shopFile, increments);
            RestoreResult result;
            await using (IAsyncDisposable? held = await app.Sync.PauseAsync())
            {
                // The claim travels with the restored data, so a claim that does not go through
                // now is found at the next start.
                result = await app.Backup.RestoreAsync(shopFile, OnlineRestore.Unclaimed(found.StoreId ?? imported.StoreId, files.VersionId));
                Restored = true;
                // A base from an older version is brought up to this one before the claim reads it.
                await SetupService.MigrateAsync(app.Dbs, app.Backup, app.Log);
            }
            try { Directory.Delete(Downloads, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            var (last, next) = await app.Backup.BillNumbersAsync();
            var words = RestoreWords.Done($"Restored Melrotro's online backup of {ShopTime.Local(result.BackupTakenAt, app.TimeZone):dd-MM-yyyy HH:mm}.",
                result.MissingBills, last, next, RestoreWords.FetchesOnline);
            var claim = await ClaimHereAsync();
            Status = words + "\n\n" + (Done ? claim : claim + " " + ClaimLater);
        }
        catch (PrilarexException e)
        {
            Status = e.Message + (downloading && !Restored ? RestoreWords.Kept : "");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Status = OnlineBackup.Unavailable + (downloading && !Restored ? RestoreWords.Kept : "");
        }
        catch (Exception e) when (RestoreWords.IsFileTrouble(e))
        {
            Status = RestoreWords.FileTrouble(e, app.Disk);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>A backup as the list shows it: when it was taken, the full backup it builds on, and its size.</summary>
    private string Shown(RestoreVersion v) =>
        $"{ShopTime.Local(v.TakenAt, app.TimeZone):dd-MM-yyyy HH:mm}"
        + (v.Increments > 0 ? $" (full backup of {ShopTime.Local(v.BaseTakenAt, app.TimeZone):dd-MM-yyyy HH:mm} and the changes after it)" : "")
        + $", {DiskSpace.Size(v.Bytes)}";

    /// <summary>
    /// Takes the restored shop's licence for this computer (<see cref="ISyncControl.ClaimRestoreAsync"/>),
    /// then forgets the claim. On a refusal the claim is kept, so the next start asks again.
    /// </summary>
    public async Task ClaimAsync()
    {
        if (Busy) return;
        Busy = true;
        Status = "";
        try
        {
            Status = await ClaimHereAsync();
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>The claim itself: what it says, <see cref="Done"/> once it went through.</summary>
    private async Task<string> ClaimHereAsync()
    {
        try
        {
            if (await UnclaimedAsync(app) is not { } unclaimed)
                return NothingToClaim;
            var key = LicenceKeyText.Trim();
            // Right after a restore here, the code and verifier that opened the backup go with it.
            var answer = await app.Sync.ClaimRestoreAsync(OnlineDefaults.CloudUrl,
                new RestoreRequest(LicenceKey: key == "" ? null : key, PairingCode: opened?.PairingCode, StoreId: unclaimed.StoreId,
                    Verifier: opened?.Verifier, VersionId: unclaimed.VersionId));
            // An answer without the licence leaves the shop not yet this computer's: the claim stays,
            // so the next start asks again.
            if (answer.Licence is null) return ClaimLater;
            await using (var db = app.Dbs.Create())
                await OnlineRestore.ClaimedAsync(db);
            Done = true;
            return answer.Moved ? ClaimedMoved : Claimed;
        }
        catch (PrilarexException e)
        {
            return e.Message;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return LicenceLinkViewModel.NoInternet;
        }
    }
}
