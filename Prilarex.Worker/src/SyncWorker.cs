using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Sync;
using System.Net.NetworkInformation;

namespace Prilarex.Worker;

/// <summary>
/// The background worker. Each cycle it syncs when sync is due. Once per shop
/// day it takes the daily backup and expires loyalty points. It also uploads
/// the online backup when that is due. It drives the sync control pipe.
/// Single-flight behaviour comes from the service-wide <see cref="SyncGate"/>.
/// The pipe's Sync now path uses the same object, so the two can never run
/// together.
/// </summary>
public sealed class SyncWorker(
    AppPaths paths,
    ILogger<SyncWorker> log,
    ILoggerFactory logs)
    : BackgroundService
{
    public const string OnlineBackupCategory = "Prilarex.Worker.OnlineBackup";
    /// <summary>
    /// A separate category lets online-backup messages be filtered apart from the worker's other
    /// log lines.
    /// </summary>
    private readonly ILogger _online = logs.CreateLogger(OnlineBackupCategory);
    private readonly SemaphoreSlim _wake = new(0);
    private OnlineBackupOutcome? _lastOnline;

    /// <summary>Marker asking for the credential to be replaced after a migration.</summary>
    private string RotateMarker => Path.Combine(paths.ServiceDir, "rotate.pending");

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var dbs = new DbFactory(paths.Database);
        var clock = new SystemClock();
        var cred = new FileCredentialStore(paths.Token);
        // Both legacy locations are tried each time the service starts. A failure on one is logged
        // and does not stop the other or the service.
        foreach (var legacy in new[] { paths.Token + ".legacy", paths.LegacyToken })
            try
            {
                var moved = cred.MigrateLegacy(legacy);
                if (moved is { Length: > 0 })
                {
                    log.LogInformation("Device credential: {Done}", moved);
                    // The secret has moved from an older location. Ask for
                    // a fresh one on the next online cycle.
                    if (moved.Contains("moved"))
                        await File.WriteAllTextAsync(RotateMarker,
                            DateTime.UtcNow.ToString("O"), ct);
                }
            }
            catch (Exception ex) when (ex is IOException or
                UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                log.LogError(
                    "Device credential could not be migrated ({Message}); pair again if sync reports it.", ex.Message);
            }
        var sync = new SyncClient(dbs, cred, null, clock,
            new LicenceService(dbs, clock, log: m => log.LogInformation("{Message}", m)));
        var backup = new BackupService(dbs, clock, paths.Backups);
        var gate = new SyncGate();
        var control = new SyncControlServer(
            PipeSyncControl.PipeName(paths.IsDemo),
            new SyncControlHandler(dbs, sync, clock),
            gate,
            OperatingSystem.IsWindows() ? Hardening.PipeAclFor(paths) : null,
            m => log.LogInformation("{Message}", m));
        // The pipe server runs beside the loop and stops only through the same token.
        _ = Task.Run(() => control.RunAsync(ct), ct);

        // Wake the loop when connectivity improves.
        NetworkChange.NetworkAvailabilityChanged += (_, e) => { if (e.IsAvailable) _wake.Release(); };
        NetworkChange.NetworkAddressChanged += (_, _) => _wake.Release();

        DateOnly? lastDaily = null;
        string? priorClockWarning = null;
        var disk = DiskSpace.For(paths.DataDir,
            m => log.LogWarning("{Message}", m));
        sync.FreeDiskBytes = disk.FreeBytes;
        while (!ct.IsCancellationRequested)
        {
            // The gate is held for the whole cycle, so a Sync now request from the control pipe
            // waits until this cycle's sync, daily work and upload have finished, and the reverse.
            await gate.EnterAsync(ct);
            try
            {
                disk.Check();
                // The cycle does nothing until a database exists, setup is complete, and no
                // migration state is stored. This keeps sync and backups off a half-moved data
                // folder.
                if (File.Exists(paths.Database) &&
                    await new SetupService(dbs, clock).IsInitialisedAsync() &&
                    !await MovedAsync(dbs))
                {
                    if (await sync.DueAsync())
                    {
                        var status = await sync.RunOnceAsync(ct);
                        log.LogInformation("Sync: {State} pending={Pending} quarantined={Q}",
                            status.State, status.Pending, status.Quarantined);
                        // Announce the clock condition when it starts and
                        // when it clears: a device far from the cloud's clock
                        // quarantines new bills.
                        if (status.ClockWarning != (priorClockWarning ?? ""))
                        {
                            if (status.ClockWarning != "")
                                log.LogWarning("Clock: {Warning}", status.ClockWarning);
                            else
                                log.LogInformation("Clock: {Message}",
                                    "This computer's clock is right again: within 5 minutes of Prilarex Cloud's clock and not behind the last bill.");
                        }
                        priorClockWarning = status.ClockWarning;
                        // Rotation is tried only after a sync that ends idle, so a credential
                        // replacement is not started while records are still pending or the sync
                        // has failed.
                        if (status is { State: SyncState.Ok })
                        {
                            try
                            {
                                if (await sync.RotateIfMarkedAsync(RotateMarker))
                                    log.LogInformation(
                                        "Device credential: replaced after migration from the old location");
                            }
                            catch (Exception ex) when (ex is
                                System.Net.Http.HttpRequestException or
                                TaskCanceledException)
                            {
                                log.LogWarning(
                                    "Device credential rotation after migration will be retried: {Message}", ex.Message);
                            }
                        }
                    }
                    string zone;
                    await using (var db = dbs.Create()) zone = await ShopTime.ZoneNameAsync(db, ct);
                    // DailyDue gets the last shop day run here, or null after a restart, together
                    // with the shop's zone. The daily step runs only when it returns a day, and
                    // that day is stored only after DailyAsync returns without throwing.
                    if (ShopTime.DailyDue(clock, zone, lastDaily) is { } today)
                    {
                        await DailyAsync(dbs, clock, backup, sync, today, ct);
                        lastDaily = today;
                    }
                    await OnlineBackupAsync(sync, backup, null, ct);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // One failed cycle must not end the service: transient network
                // and disk faults happen on shops every day.
                log.LogError(ex, "Background cycle failed");
            }
            finally
            {
                gate.Exit();
            }

            // Waits at most 60 seconds, and less when a network event releases the semaphore.
            // Several releases during one cycle make the next few waits return at once, so the
            // loop can run back to back briefly.
            await _wake.WaitAsync(TimeSpan.FromSeconds(60), ct);
        }
    }

    /// <summary>Uploads a backup when one is due. Every upload is logged. A
    /// failed outcome is logged only when it differs from the previous one.</summary>
    private async Task OnlineBackupAsync(SyncClient sync, BackupService backup,
        BackupManifest? daily, CancellationToken ct)
    {
        var result = await sync.UploadBackupIfDueAsync(backup, daily, ct);
        if (result.Outcome == OnlineBackupOutcome.NotDue)
            return;
        if (result.Outcome == OnlineBackupOutcome.Uploaded)
            _online.LogInformation("Online backup: uploaded ({Message})", result.Message);
        else if (result.Outcome != _lastOnline)
            _online.LogWarning("Online backup: {Outcome} ({Message})", result.Outcome, result.Message);
        // Uploaded also resets the last outcome, so a failure that comes back after a success is
        // logged again.
        _lastOnline = result.Outcome;
    }

    /// <summary>Whether a data-folder migration has left its state behind.</summary>
    private static async Task<bool> MovedAsync(DbFactory dbs)
    {
        await using var db = dbs.Create();
        return await SettingsStore.GetAsync(db, "migration.state") is not null;
    }

    /// <summary>Work done once per shop day: the daily backup and its online
    /// upload, loyalty expiry, and pruning of the sync log.</summary>
    private async Task DailyAsync(DbFactory dbs, IClock clock, BackupService backup, SyncClient sync,
        DateOnly day, CancellationToken ct)
    {
        await using var db = dbs.Create();
        var policy = await SettingsStore.LoadPolicyAsync(db);
        var last = backup.List().FirstOrDefault(m => m.Reason == "daily");
        BackupManifest? made = null;
        // The 20-hour window stops a second daily archive after a restart, since lastDaily is held
        // only in memory. For example, a backup at 23:00 blocks another until 19:00 the next day.
        if (last is null || last.TakenAt < clock.UtcNow.AddHours(-20))
            try
            {
                var m = await backup.CreateAsync("daily", policy.BackupFolder);
                backup.Prune(policy.BackupKeep);
                await SettingsStore.SetAsync(db, "backup.last",
                    $"{m.TakenAt:O}|{m.File}|ok");
                made = m;
            }
            catch (Exception ex) when (ex is PrilarexException or IOException
                or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                // The empty middle field records a failed attempt with no file, in the same
                // time|file|status layout used for a success.
                await SettingsStore.SetAsync(db, "backup.last",
                    $"{clock.UtcNow:O}||{ex.Message}");
                log.LogWarning("Backup: {Message}", ex.Message);
            }

        // Upload the fresh daily archive to the online backup.
        if (made is not null)
            await OnlineBackupAsync(sync, backup, made, ct);

        // Expire loyalty points. The run is attributed to the earliest
        // active owner account.
        if (policy.EnableLoyalty)
        {
            // FirstAsync throws when there is no active owner, and SingleAsync throws unless there
            // is exactly one installation row. Neither exception is caught here, so the cycle's
            // handler logs it and the rest of the daily work is skipped.
            var owner = await db.Users.AsNoTracking()
                .Where(u => u.Role == UserRole.Owner && u.Active)
                .OrderBy(u => u.CreatedAt).FirstAsync(ct);
            var install = await db.Installations.AsNoTracking().SingleAsync(ct);
            var svc = new Prilarex.Data.Services.AccountsService(dbs, clock);
            try
            {
                var ctx = new Prilarex.Data.Session
                {
                    StoreId = owner.StoreId, InstallationId = install.Id,
                    UserId = owner.Id, Role = UserRole.Owner,
                    UserName = "system",
                };
                // The key carries the shop day, for example loyalty-expiry:20240131, so each day's
                // expiry run gets its own key.
                await svc.ExpireLoyaltyAsync(ctx, $"loyalty-expiry:{day:yyyyMMdd}");
            }
            catch (PrilarexException ex)
            {
                log.LogInformation("Loyalty expiry skipped: {Message}", ex.Message);
            }
        }

        // Runs only when nothing before it in the daily work has thrown.
        await sync.PruneAsync(90);
    }
}
