/*
 * Drives a support page for the shop's app: LoadAsync gathers sync status and settings, shell
 * settings, rejected outbox rows, local and online backup lines, recovery key and service state,
 * then builds the one-line support facts last. The action methods (pairing, sync, key rotation,
 * retry, recovery key, export, import, backup, restore, integrity check) report through Status,
 * and several of them call LoadAsync again afterwards. Shared state ties them together: _zone, set
 * by LoadAsync, is used for dates by When and the licence lines. Sync feeds both SyncDetails and
 * the support facts, so it has to be loaded before LoadSupportFactsAsync runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Sync;
using Microsoft.Win32;

namespace Prilarex.Presentation;

/// <summary>Support page: online connection state, backups, recovery key and the facts support asks for.</summary>
public sealed partial class SupportViewModel : ObservableObject
{
    private readonly AppServices _app;
    private readonly Session _session;

    public const string SharedData = "sales, purchases, stock, dues, item list and customers' phone numbers (in full)";

    public const string ConsentLabel = "Copy sales, purchases, stock, dues, item list and customers' phone numbers (in full) to Melrotro. Sent encrypted.";

    public const string Copied = "Copied. Paste it (Ctrl+V) in your message to Melrotro support.";

    public const string NotCopied = "Could not copy: another program is using Windows' clipboard. Try again.";

    public const string LicenceOnServer = "Licence: kept on the shop's Melrotro Prilarex server computer";

    public SupportViewModel(AppServices app, Session session)
    {
        _app = app;
        _session = session;
    }

    public string Copyright => AboutInfo.Line;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SyncDetails))]
    private SyncStatus? _sync;

    /// <summary>Every number and file an owner may need to read out or type in, for the support phone call.</summary>
    public string SyncDetails
    {
        get
        {
            SyncStatus? status = Sync;
            // Before the first LoadAsync there is no status, so the details are empty rather than
            // a half-filled report.
            if (status is null)
            {
                return "";
            }
            string folder = "Data folder: " + _app.Paths.DataDir;
            // An unconfigured shop gets only two lines, the local-only sentence and the data
            // folder, with no counts or times.
            if (status.State == SyncState.NotConfigured)
            {
                return "Online connection: not connected to Melrotro. Bills are saved on this computer only; nothing is uploaded.\n" + folder;
            }
            var lines = new List<string>
            {
                "Online connection: " + StateWords(status),
                $"Waiting to upload: {status.Pending}",
                $"Rejected (kept, see below): {status.Quarantined}",
                "Last success: " + When(status.LastSuccessAt),
                "Last attempt: " + When(status.LastAttemptAt),
            };
            // The next attempt appears only when one is scheduled; Last success and Last attempt
            // always appear, as "never" when unset.
            if (status.NextAttemptAt is not null)
            {
                lines.Add("Next attempt: " + When(status.NextAttemptAt));
            }
            string lastError = status.LastError;
            // A null error has length 0 here, just like an empty one, so both are left out.
            if ((lastError?.Length ?? 0) > 0)
            {
                lines.Add("Last error: " + lastError);
            }
            string recovery = status.RecoveryReport;
            if ((recovery?.Length ?? 0) > 0)
            {
                lines.Add("Recovery: " + recovery);
            }
            // The data folder is always the last line, in both the configured and unconfigured
            // reports.
            lines.Add(folder);
            return string.Join("\n", lines);
        }
    }

    /// <summary>
    /// Formats in _zone, which stays "Asia/Kolkata" until LoadAsync reads the shop's zone.
    /// </summary>
    private string When(DateTime? at) => at is null ? "never" : ShopText(at.Value, _zone);

    /// <summary>
    /// Every state not listed, including NotConfigured, falls to the last arm. SyncDetails and
    /// ShortWords handle NotConfigured before calling here.
    /// </summary>
    private static string StateWords(SyncStatus x) => x.State switch
    {
        SyncState.Ok => "connected.",
        SyncState.Offline => "connected, waiting for the internet. Bills are saved on this computer and go up when it is back.",
        SyncState.NeedsPairing => "needs attention: this computer's connection was cancelled. Connect again (Utilities › Connect to Melrotro (WhatsApp)).",
        SyncState.Recovering => "connected, checking the online copy.",
        SyncState.Paused => "paused: this computer was moved or restored. The owner signs in once to link it.",
        SyncState.MovedAway => "stopped: this shop was restored on another computer. Bills already saved here are safe.",
        _ => "connected, the last upload did not finish. It is tried again by itself.",
    };

    /// <summary>
    /// Changing SupportFacts also raises SupportLine, which joins the facts with " · ".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SupportLine))]
    private IReadOnlyList<string> _supportFacts = Array.Empty<string>();

    /// <summary>"Melrotro Prilarex 1.4.3 · Shop ID: … · …" — one line to paste into a message to Melrotro.</summary>
    public string SupportLine => string.Join(" · ", SupportFacts);

    /// <summary>Every sentence says which Windows this is: a counter PC and the shop's server are often not the same one.</summary>
    public static string ThisWindows { get; } = WindowsWords(
        Environment.OSVersion.Platform,
        Environment.OSVersion.Version,
        Environment.Is64BitOperatingSystem,
        InstallationType()?.StartsWith("Server", StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>"Windows 10, 64-bit (build 19045)".</summary>
    public static string WindowsWords(PlatformID platform, Version version, bool is64Bit, bool server = false)
    {
        // Version.Build is -1 when a version has only major and minor parts, so it is clamped.
        // Version(10,0) gives "10.0.0".
        string build = $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
        // Off Windows, only the version numbers are reported, whatever the other arguments are.
        if (platform != PlatformID.Win32NT)
        {
            return "Not Windows (" + build + ")";
        }
        // The server flag is checked in the first arm, so any version marked as server reads
        // "Windows Server". For 10.0, build 19045 gives Windows 10 and build 22631 gives Windows
        // 11.
        string name = (version.Major, version.Minor) switch
        {
            _ when server => "Windows Server",
            (10, 0) => version.Build >= 22000 ? "Windows 11" : "Windows 10",
            (6, 3) => "Windows 8.1",
            (6, 2) => "Windows 8",
            (6, 1) => "Windows 7",
            _ => "Windows",
        };
        // For example, Win32NT, 10.0.22631, 64-bit and not a server gives "Windows 11, 64-bit
        // (build 10.0.22631)".
        return $"{name}, {(is64Bit ? "64" : "32")}-bit (build {build})";
    }

    /// <summary>Server, StandaloneWorkstation or WorkStation; null off Windows or when the PC will not say.</summary>
    private static string? InstallationType()
    {
        // Off Windows the registry is never touched.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? version = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A missing key, or a value that is not a string, yields null. ThisWindows then treats
            // the machine as not a server.
            return version?.GetValue("InstallationType") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private async Task LoadSupportFactsAsync()
    {
        // The first three facts are always the app version, the shop ID and the device ID, in that
        // order.
        var facts = new List<string> { "Melrotro Prilarex " + AboutInfo.Version, $"Shop ID: {_session.StoreId}", $"Device ID: {_session.InstallationId}" };
        // A licence service on this computer is checked here. Otherwise the licence lives on the
        // shop's server computer and only a fixed sentence is added.
        if (_app.Licence is { } licence)
        {
            LicenceStatus status = await licence.CheckAsync();
            // StatusWords receives a formatter, so any date it prints is a shop-local day in
            // _zone.
            facts.Add("Licence: " + LicenceInfoViewModel.StatusWords(status, await licence.KeyInfoAsync(), at => ShopDay(at, _zone)));
            // The valid-until line is added only when the check returns a licence.
            if (status.Licence is { } id)
            {
                facts.Add("Licence valid until: " + ShopDay(id.ValidUntil, _zone));
            }
        }
        else
        {
            facts.Add(LicenceOnServer);
        }
        facts.Add(ThisWindows);
        SyncStatus? sync = Sync;
        if (sync is not null)
        {
            facts.Add("Online connection: " + ShortWords(sync));
        }
        facts.Add("Backup recovery key: " + (await _app.Queries.HasRecoveryKeyAsync() ? "set" : "not set"));
        // The whole list is replaced in one assignment, so SupportLine changes once.
        SupportFacts = facts;
    }

    /// <summary>
    /// Keeps only the first sentence of the long wording, without its final dot. Offline gives
    /// "connected, waiting for the internet", and Ok gives "connected".
    /// </summary>
    private static string ShortWords(SyncStatus x) => x.State == SyncState.NotConfigured
        ? "not connected to Melrotro"
        : StateWords(x).Split(". ")[0].TrimEnd('.');

    [ObservableProperty]
    private string _endpoint = "";

    [ObservableProperty]
    private string _pairingCode = "";

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private string _integrity = "";

    [ObservableProperty]
    private bool _consent;

    /// <summary>
    /// Starts with the local-only wording; LoadAsync switches it to the online wording when a sync
    /// endpoint is set.
    /// </summary>
    [ObservableProperty]
    private string _restoreNote = RestoreNoteHere;

    public ObservableCollection<OutboxEvent> Quarantined { get; } = new();

    public ObservableCollection<BackupRow> BackupRows { get; } = new();

    [ObservableProperty]
    private string _onlineBackupLine = "";

    [ObservableProperty]
    private string _recoveryKeyState = "";

    [ObservableProperty]
    private string _serviceState = "";

    [ObservableProperty]
    private string _installState = "";

    public async Task LoadBackupsAsync()
    {
        // The list is cleared first, so a remote company shows no local backups.
        BackupRows.Clear();
        if (_app.IsRemote)
        {
            return;
        }
        // The zone is read here rather than taken from _zone, so the dates are right even when
        // this public method runs on its own.
        string zone = await _app.TimeZoneAsync();
        foreach (BackupManifest backup in _app.Backup.List())
        {
            BackupRows.Add(new BackupRow(backup, ShopText(backup.TakenAt, zone)));
        }
    }

    public async Task LoadOnlineBackupAsync()
    {
        OnlineBackupLine = await OnlineBackupWords.SupportLineAsync(_app);
    }

    /// <summary>
    /// Local times are turned to UTC before the shop's zone is applied; Utc and Unspecified values
    /// are passed unchanged. Invariant culture keeps the dd-MM-yyyy HH:mm digits and separators
    /// fixed.
    /// </summary>
    private static string ShopText(DateTime at, string zone)
        => ShopTime.Local(at.Kind == DateTimeKind.Local ? at.ToUniversalTime() : at, zone).ToString("dd-MM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    private static string ShopDay(DateTime at, string zone)
        => ShopTime.Local(at.Kind == DateTimeKind.Local ? at.ToUniversalTime() : at, zone).ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

    private string _zone = "Asia/Kolkata";

    public async Task LoadAsync()
    {
        // _zone is set first because When and the licence dates read it during the steps below.
        _zone = await _app.TimeZoneAsync();
        // Sync must be set before LoadSupportFactsAsync at the end, which adds its connection line
        // from it.
        Sync = await _app.Sync.StatusAsync();
        SyncConfig? config = await _app.Sync.ConfigAsync();
        Endpoint = config?.BaseUrl ?? "";
        // An empty endpoint means no online copy, so the restore note cannot promise to fetch
        // missing bills.
        RestoreNote = Endpoint == "" ? RestoreNoteHere : RestoreNoteOnline;
        ShellSettings shell = await _app.Queries.ShellAsync();
        Consent = shell.SyncConsent;
        // Cleared before refilling, so repeated loads do not duplicate rows.
        Quarantined.Clear();
        foreach (OutboxEvent row in await _app.Queries.QuarantinedAsync())
        {
            Quarantined.Add(row);
        }
        await LoadBackupsAsync();
        await LoadOnlineBackupAsync();
        RecoveryKeyState = "Backup recovery key: " + shell.RecoveryKey;
        ServiceState = "Melrotro Prilarex Sync service: " + await _app.Sync.ServiceStateAsync();
        InstallState = await _app.InstallWarningAsync();
        await LoadSupportFactsAsync();
    }

    public async Task PairAsync(string ownerSecret)
    {
        // Pairing is refused before any network call until consent is ticked.
        if (!Consent)
        {
            Status = "Tick the consent box first: sales, purchases, stock, dues, item list and customers' phone numbers (in full) will be copied to Melrotro, sent encrypted.";
            return;
        }
        try
        {
            await _app.Sync.PairAsync(_session, ownerSecret, Endpoint.Trim(), PairingCode);
            // Consent is recorded only after pairing succeeds; a failed pair leaves it unsaved.
            await _app.Queries.SetSyncConsentAsync(_session);
            PairingCode = "";
            Status = "Connected. Data will upload automatically whenever the internet is available.";
            // The first upload runs at once. A network or app failure here is reported the same
            // way as a failed pair, even though pairing already succeeded.
            await _app.Sync.RunOnceAsync();
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
        }
        catch (HttpRequestException)
        {
            Status = "Could not reach the online service. Check the internet and the address, then try again.";
        }
        // Reloads after both success and a handled failure, so the page shows the new connection
        // state.
        await LoadAsync();
    }

    public async Task SyncNowAsync()
    {
        // The status returned by the run sets both Sync and the message; LoadAsync then reads the
        // status again.
        Sync = await _app.Sync.RunOnceAsync();
        Status = Sync.Friendly;
        await LoadAsync();
    }

    public async Task RotateAsync(string ownerSecret)
    {
        try
        {
            // No reload follows, so the rest of the page stays as it was; only Status changes.
            await _app.Sync.RotateAsync(_session, ownerSecret);
            Status = "Device key changed.";
        }
        catch (Exception ex) when (ex is HttpRequestException or PrilarexException)
        {
            // Both network failures and PrilarexException give the same lead-in, followed by the
            // exception's own message.
            Status = "Could not change key now: " + ex.Message;
        }
    }

    public async Task RetryQuarantinedAsync()
    {
        // The count of rejected events put back in the queue is reported, and the reload refreshes
        // the Quarantined list.
        int moved = await _app.Sync.RetryQuarantinedAsync();
        Status = Counts.Of(moved, "change") + " queued again.";
        await LoadAsync();
    }

    /// <summary>The path this shop could take to the Melrotro Prilarex server (and back): owner, this computer, counter version.</summary>
    public bool OffersMoveToServer => AppServices.ServerModeOffered && !_app.IsRemote && _session.Role == UserRole.Owner;

    /// <summary>The recovery key just made, shown once so the owner can copy it to paper.</summary>
    public PendingRecoveryKey? PendingKey { get; private set; }

    public void NewRecoveryKey()
    {
        // Uses IsAtLeast, so any role ranked at or above owner passes.
        if (!_session.IsAtLeast(UserRole.Owner))
        {
            Status = "Only the owner can set the backup recovery key.";
            return;
        }
        // The key exists only in PendingKey until ConfirmRecoveryKeyAsync saves it, and nothing is
        // stored yet.
        PendingKey = BackupCrypto.NewKey(_app.Clock.UtcNow);
        Status = "Write the recovery key on paper now, keep it away from this computer, then type it back to confirm.";
    }

    /// <summary>The key is kept only after it is typed back.</summary>
    public async Task<bool> ConfirmRecoveryKeyAsync(string typedBack)
    {
        if (PendingKey is null)
        {
            Status = "Make a new recovery key first.";
            return false;
        }
        try
        {
            // Read before saving, because afterwards a key always exists and the warning about
            // older copies could not be chosen.
            bool replacing = await _app.Queries.HasRecoveryKeyAsync();
            await _app.Queries.SaveRecoveryKeyAsync(_session, PendingKey, typedBack);
            // Cleared only after a successful save. On a PrilarexException the pending key stays, so
            // the owner can type it back again.
            PendingKey = null;
            Status = "Recovery key saved. Copies to the backup drive are now encrypted with it." + (replacing ? " Older copies still need the OLD key: keep that paper too, or make a fresh copy now." : "");
            await LoadAsync();
            return true;
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
            return false;
        }
    }

    public async Task CheckRecoveryKeyAsync(string typed)
    {
        // When no key is set, the match is never queried.
        Status = !await _app.Queries.HasRecoveryKeyAsync()
            ? "No recovery key is set."
            : await _app.Queries.RecoveryKeyMatchesAsync(typed)
                ? "Correct: this key opens this shop's encrypted backups."
                : "This key does NOT match. Check the paper copy.";
    }

    /// <summary>A copy that opens with the recovery key gives no information about the shop without it, for the drive leaving this computer.</summary>
    public async Task ExportAsync(BackupManifest backup, string folder)
    {
        try
        {
            // The message includes the path returned for the copy. A PrilarexException leaves only
            // its message.
            Status = "Encrypted copy saved: " + await _app.Backup.CopyOffComputerAsync(backup, folder) + ". It opens only with the recovery key.";
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
        }
    }

    public async Task<BackupManifest?> ImportEncryptedAsync(string file, string recoveryKey)
    {
        try
        {
            BackupManifest imported = await _app.Backup.ImportEncryptedAsync(file, recoveryKey);
            // Uses _app.TimeZone instead of _zone for the backup's time.
            Status = "Backup of " + ShopText(imported.TakenAt, _app.TimeZone) + " opened and checked. Select it and restore.";
            await LoadAsync();
            return imported;
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
            return null;
        }
        catch (Exception ex) when (RestoreWords.IsFileTrouble(ex))
        {
            Status = RestoreWords.FileTrouble(ex, _app.Disk, "the backup could not be opened", "try again");
            return null;
        }
    }

    public async Task BackupNowAsync()
    {
        // A remote company gets only guidance; no backup is made and no reload follows.
        if (_app.IsRemote)
        {
            Status = "Backups of this company are made by the Melrotro Prilarex server every night (and on demand at the server PC: PrilarexServer backup).";
            return;
        }
        try
        {
            StorePolicy policy = await _app.Queries.PolicyAsync();
            BackupManifest backup = await _app.Backup.CreateAsync("manual", policy.BackupFolder);
            // Recorded as "TakenAt|File|ok", with the time in round-trip "O" format.
            await _app.Queries.RecordBackupResultAsync($"{backup.TakenAt:O}|{backup.File}|ok");
            // The copy folder is named only when the policy sets one.
            Status = "Backup saved and checked: " + backup.File + (policy.BackupFolder != "" ? " (copy in " + policy.BackupFolder + ")" : "");
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
        }
        // Reloads after success or a handled failure, so the new backup appears in BackupRows.
        await LoadAsync();
    }

    public const string RestoreNoteHere = "Restore replaces the shop's data with the selected backup. A safety copy is kept. Bills saved after the backup will be missing: Melrotro Prilarex names them when the restore is done.";

    public const string RestoreNoteOnline = "Restore replaces the shop's data with the selected backup. A safety copy is kept. Bills saved after the backup are fetched from Melrotro's online copy if they reached it; Melrotro Prilarex names them when the restore is done, and says which could not be brought back.";

    /// <summary>Restore is owner-only and needs the literal word RESTORE, so a stray click cannot destroy a shop's data.</summary>
    public async Task<RestoreResult?> RestoreAsync(BackupManifest backup, string typedConfirm)
    {
        // The checks run in this order: owner, local company, typed word. A non-owner sees the
        // owner message even on a remote company.
        if (!_session.IsAtLeast(UserRole.Owner))
        {
            Status = "Only the owner can restore.";
            return null;
        }
        if (_app.IsRemote)
        {
            Status = "A company on the Melrotro Prilarex server is restored at the server PC (PrilarexServer restore), not from a counter.";
            return null;
        }
        // Leading and trailing spaces are ignored, but the comparison is exact, so "restore" in
        // lower case is refused.
        if (typedConfirm.Trim() != "RESTORE")
        {
            Status = "Type RESTORE in capitals to confirm.";
            return null;
        }
        try
        {
            // Sync stays paused while the restore runs. The handle is disposed when the try block
            // ends, also when an exception leaves it.
            await using IAsyncDisposable held = await _app.Sync.PauseAsync();
            RestoreResult result = await _app.Backup.RestoreAsync(Path.Combine(_app.Backup.BackupDir, backup.File));
            (string last, string next) = await _app.Backup.BillNumbersAsync();
            // Only a configured connection adds the advice about fetching bills from the online
            // copy; otherwise null is passed.
            bool connected = await _app.Sync.ConfigAsync() is not null;
            Status = RestoreWords.Done("Restored the backup of " + ShopText(backup.TakenAt, _app.TimeZone) + ".", result.MissingBills, last, next, connected
                ? "When the internet is on, Melrotro Prilarex fetches the bills after the backup that reached Melrotro's online copy, and says which could not be brought back: enter those again from their paper copies." : null)
                + (result.SafetyCopy == "" ? "" : " A copy of the shop as it was before the restore is kept: " + result.SafetyCopy + ".");
            return result;
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
            return null;
        }
        catch (Exception ex) when (RestoreWords.IsFileTrouble(ex))
        {
            Status = RestoreWords.FileTrouble(ex, _app.Disk, "the backup could not be restored", "press Restore again");
            return null;
        }
    }

    public async Task CheckIntegrityAsync()
    {
        IntegrityReport report = await _app.Queries.IntegrityAsync(_session);
        // A fresh status is read here rather than using Sync, and the upload backlog is mentioned
        // only when sync is configured.
        string backlog = (await _app.Sync.StatusAsync()).State != SyncState.NotConfigured
            ? ", " + Counts.Of(report.Counts["outboxPending"], "change") + " waiting to upload" : "";
        // On failure, the total count is shown but at most the first three problems are listed.
        // Five problems show the count of 5 and three joined with "; ".
        Integrity = report.Ok
            ? $"All checks passed ({Counts.Of(report.Counts["documents"], "document")}{backlog}) in {report.Took.TotalSeconds:0.0}s."
            : Counts.Of(report.Problems.Count, "problem") + " — call support: " + string.Join("; ", report.Problems.Take(3));
    }
}
