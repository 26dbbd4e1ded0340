using Microsoft.EntityFrameworkCore;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Sync;

namespace Prilarex.Presentation;

/// <summary>
/// The words the shop reads about the online backup: whether it is going up, why it is not,
/// and what needs doing about the backup recovery key.
/// </summary>
public static class OnlineBackupWords
{
    /// <summary>Utilities › Advanced support, which offers to set the backup key.</summary>
    public const string SetKey = "Set the backup recovery key (Utilities › Advanced support) so this shop can be restored if this computer breaks.";
    /// <summary>…which offers to check a paper copy of it.</summary>
    public const string CheckKey = "Type the backup recovery key once in Utilities › Advanced support (Check a paper copy) so this shop can be restored if this computer breaks.";
    /// <summary>The setting that says which local day the shop has been told of that.</summary>
    public const string RemindedKey = "backup.reminded";

    public const string TooBig = "This shop's backup is too big for Melrotro's online backup. Call Melrotro support.";
    public const string Elsewhere = "This shop's licence is on another computer. Melrotro's online backup of this shop is sent only from the computer the licence is on.";

    /// <summary>The ordinary thing said when it is fine or not finished yet.</summary>
    public const string Line = "Melrotro's online backup: ";
    /// <summary>Said when the backup cannot be relied on: a password must be kept, or it is stuck.</summary>
    public const string NotGoingUp = "Melrotro's online backup: not going up. ";
    /// <summary>Said before the first send has finished.</summary>
    public const string NotYet = "Melrotro's online backup: not gone up yet. Melrotro Prilarex sends it when the internet is on.";
    /// <summary>Said (in the support code) when this laptop is not licensed at all, so its backup never runs.</summary>
    public const string NotHere = "Melrotro's online backup: not going up. This shop is not licensed on this computer.";
    /// <summary>Said instead of the stuck line when the shop's licence is on another computer.</summary>
    public const string LeftHere = "Melrotro's online backup: not going up from this computer. This shop's licence is on another computer, and the backup is sent only from the computer the licence is on.";

    /// <summary>How long it has been stuck, in the shop's own words.</summary>
    public static string Stuck(DateTime since, string zone) =>
        "Melrotro's online backup of this shop has not gone up since " + Shop(since, zone).ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture) + ". Check the internet. If this goes on, call Melrotro support.";

    /// <summary>The ordinary line, dated in the shop's day and time.</summary>
    public static string LastUp(DateTime at, string zone) =>
        "Melrotro's online backup: last went up " + Shop(at, zone).ToString("dd-MM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The given moment in the shop's own time zone.</summary>
    private static DateTime Shop(DateTime at, string zone)
    {
        // Only a Local kind is converted; Utc and Unspecified are both taken as already UTC.
        var utc = at.Kind == DateTimeKind.Local ? at.ToUniversalTime() : at;
        return ShopTime.Local(utc, zone);
    }

    /// <summary>
    /// What Utilities › Advanced support tells the support code: where the online backup of
    /// this shop now stands, in its own words. The "needs doing first" and "being stuck" cases
    /// say what to do about it; an ordinary attempt says when the backup last went up. Empty when
    /// there is nothing to say.
    /// </summary>
    public static async Task<string> SupportLineAsync(AppServices app)
    {
        // A remote restore says nothing here, before any licence or database is touched.
        if (app.IsRemote) return "";
        var licence = app.Licence;
        if (licence is null) return NotHere;
        // Restored-elsewhere is asked before the licence check, so a shop whose licence moved gets
        // the left-here line even if its state would read as not licensed.
        if (await licence.RestoredElsewhereAsync()) return LeftHere;
        var status = await licence.CheckAsync();
        // Trial and expired states have no online backup to speak of, so they say nothing rather
        // than the not-licensed line.
        if (status.State is LicenceState.Practice || status.Expired) return "";
        if (status.State != LicenceState.Licensed || status.Expired) return NotHere;
        var zone = await app.TimeZoneAsync();
        await using var db = app.Dbs.Create();
        // A missing key comes before a missing verifier, and both before any send trouble, because
        // without them a backup that went up could not be restored.
        if (await BackupCrypto.LoadAsync(db) is null)
        {
            return "Melrotro's online backup: not going up. Set the backup recovery key (Utilities › Advanced support) so this shop can be restored if this computer breaks.";
        }
        if (await BackupCrypto.LoadVerifierAsync(db) is null)
        {
            return "Melrotro's online backup: not going up. Type the backup recovery key once in Utilities › Advanced support (Check a paper copy) so this shop can be restored if this computer breaks.";
        }
        var trouble = await SyncClient.OnlineTroubleAsync(db, app.Clock.UtcNow);
        // Too big wins over sent-elsewhere, which wins over stuck; the support code prefixes the
        // not-going-up words, which the main window's TooBig line does not carry.
        if (trouble is not null) return trouble.TooBig ? "Melrotro's online backup: not going up. " + TooBig
            : trouble.Elsewhere ? LeftHere : Stuck(trouble.Since, zone);
        // With no trouble and no recorded send, the first send has not finished yet.
        var at = await SyncClient.OnlineStateAsync(db);
        return at is not null ? LastUp(at.At, zone) : NotYet;
    }

    /// <summary>Whether the shop is owed telling about the recovery key: its licence state relies on the online backup, and it has not been restored elsewhere.</summary>
    public static bool Reminds(LicenceStatus s) =>
        s.State is LicenceState.Licensed
        && s.RestoredElsewhereOn is null;

    /// <summary>
    /// What the office main window should say about the backup recovery key: that it must be
    /// set, or that a paper copy of it must be checked once. Null when neither is needed, when
    /// the shop is not owed telling (<see cref="Reminds"/>), and under a remote restore.
    /// </summary>
    public static async Task<string?> NeededAsync(AppServices app)
    {
        if (app.IsRemote || app.Licence is null) return null;
        // Same rule as the support line's key checks, but ReadOnly and Locked shops are reminded
        // too, since their backup still matters for a restore.
        if (!Reminds(await app.Licence.CheckAsync())) return null;
        await using var db = app.Dbs.Create();
        if (await BackupCrypto.LoadAsync(db) is null) return SetKey;
        var verifier = await BackupCrypto.LoadVerifierAsync(db);
        return verifier is null ? CheckKey : null;
    }

    /// <summary>
    /// What the shop should be told when its online backup is in trouble: too big, sent from
    /// another computer, or stuck since a given day. Null under a remote restore, when the shop
    /// is not licensed here or has been restored elsewhere, and when there is no trouble.
    /// </summary>
    public static async Task<string?> TroubleAsync(AppServices app)
    {
        if (app.IsRemote || app.Licence is null) return null;
        var status = await app.Licence.CheckAsync();
        // Only a fully licensed shop sends, so ReadOnly, Locked or restored-elsewhere shops are
        // never told of send trouble.
        if (status.State != LicenceState.Licensed || status.RestoredElsewhereOn is not null) return null;
        var zone = await app.TimeZoneAsync();
        await using var db = app.Dbs.Create();
        var trouble = await SyncClient.OnlineTroubleAsync(db, app.Clock.UtcNow);
        if (trouble is null) return null;
        if (trouble.TooBig) return TooBig;
        return trouble.Elsewhere ? Elsewhere : Stuck(trouble.Since, zone);
    }

    /// <summary>
    /// The line to show, at most once per local day while a backup needs telling about, and null
    /// otherwise. Asking the day remembers it, so later calls in the same day say nothing.
    /// </summary>
    public static async Task<string?> ReminderAsync(AppServices app)
    {
        var words = await NeededAsync(app);
        if (words is null) return null;
        // The day is the shop's local day as yyyy-MM-dd, e.g. 2 a.m. UTC may still be the previous
        // day in a western zone, so the reminder follows the shop's midnight.
        var today = ShopTime.Today(app.Clock, await app.TimeZoneAsync()).ToString("yyyy-MM-dd");
        await using var db = app.Dbs.Create();
        // The day is stored before the words are returned, so a second call the same day returns
        // null even if the first caller never showed them.
        if (await SettingsStore.GetAsync(db, RemindedKey) == today) return null;
        await SettingsStore.SetAsync(db, RemindedKey, today);
        return words;
    }
}
