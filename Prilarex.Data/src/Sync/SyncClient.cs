/*
 * Decides when this shop's encrypted online backup is due and sends it to the cloud, either as a
 * whole base copy or as an increment holding the changes after the last uploaded outbox sequence
 * number. UploadBackupIfDueAsync checks the licence, the link, the wait after a failure, the
 * recovery key and the verifier. Then, in one short database scope, it drops a stale half-done
 * upload or plans a new one. OnlineUploadAsync then builds, starts and sends the upload for up to
 * four rounds, switching between increment and base as size budgets and the cloud's refusals
 * require. A started upload is stored under OnlinePendingKey so a later run can resume it, and the
 * instance fields _onlineFailedAt, _onlineFailure and _onlineLookedAt decide whether the next call
 * waits.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;
using Prilarex.Data.Services;

namespace Prilarex.Data.Sync;

public sealed partial class SyncClient
{
    private DbFactory _dbFactory;
    private ICredentialStore _credentials;
    private HttpMessageHandler? _handler;
    private LicenceService? _licences;

    public const string StatusKey = "sync.status";
    public const string ConfigKey = "sync.config";
    public const string OnlineBackupKey = "backup.online";
    public const string OnlineDueKey = "backup.online.due";
    public const string OnlineTooBigKey = "backup.online.toobig";
    public const string OnlineElsewhereKey = "backup.online.elsewhere";
    // One online upload can outlive its process. The next sync continues
    // that upload before building a new one.
    public const string OnlinePendingKey = "backup.online.upload";
    private const string OnlineUnreachable = "Prilarex Cloud could not be reached";
    /// <summary>
    /// 2^31 bytes (2 GiB) is the largest encrypted file offered for upload. Bigger files are not
    /// hashed, are deleted, and are reported as TooBig.
    /// </summary>
    private const long OnlineMaxBytes = 2147483648L;
    private readonly IClock _clock;
    public const string UploadedAction = "backup.online";
    /// <summary>
    /// Time of the last failed attempt. It is cleared when a run ends Uploaded or NotDue, and while
    /// it is set WaitAfterFailureAsync may hold back new attempts.
    /// </summary>
    private DateTime? _onlineFailedAt;
    // Null after a failure that was not the network's (an answer that refused, say).
    private OnlineFailure? _onlineFailure;
    /// <summary>
    /// Last time reachability was probed. Failed also sets it to the failure time, so the first
    /// probe comes RetryWhenOffline after the failure.
    /// </summary>
    private DateTime _onlineLookedAt;
    private DateTime? _licenceAskedAt;
    private bool _pauseLogged;

    /// <summary>
    /// Decides which settings are hashed into backup state and sent in increments. Both MarksOf and
    /// SettingsSince use it, so they agree on the set.
    /// </summary>
    internal static bool Carried(string settingKey) => BackupCoverage.CarriesSetting(settingKey);

    /// <summary>
    /// Upper-case hex SHA-256 of the UTF-8 value, cut to its first 32 characters (128 bits). Only
    /// these hashes are kept in state, so a change is noticed without storing the value.
    /// </summary>
    private static string HashOfSetting(string value) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)))[..32];

    public const string MelrotroLinkKey = "sync.melrotro";

    /// <summary>
    /// A null result means "go ahead and try". Go ahead when no failure is recorded, when the clock
    /// is before it, or when RetryAfterFailure has passed. Inside that window, keep waiting after a
    /// non-network failure, or when the last probe was less than RetryWhenOffline ago. After a
    /// network failure already marked Lost, try the upload outright. Otherwise probe once: if the
    /// server is reachable keep waiting, and if not mark Lost and report Offline.
    /// </summary>
    private async Task<OnlineBackupResult?> WaitAfterFailureAsync(string baseUrl, DateTime now, CancellationToken ct)
    {
        if (_onlineFailedAt is not DateTime failedAt || now < failedAt || now - failedAt >= OnlineBackup.RetryAfterFailure)
            return null;
        var waiting = new OnlineBackupResult(OnlineBackupOutcome.NotDue, "waiting after the last upload failed", null);
        if (_onlineFailure is null || (now >= _onlineLookedAt && now - _onlineLookedAt < OnlineBackup.RetryWhenOffline))
            return waiting;
        if (_onlineFailure == OnlineFailure.Lost)
            return null;
        _onlineLookedAt = now;
        if (await ReachableAsync(baseUrl, ct))
            return waiting;
        _onlineFailure = OnlineFailure.Lost;
        return new OnlineBackupResult(OnlineBackupOutcome.Offline, OnlineUnreachable, null);
    }

    /// <summary>
    /// Records the failure time and kind, and restarts the probe timer at the same moment.
    /// </summary>
    private OnlineBackupResult Failed(DateTime now, OnlineFailure? how, OnlineBackupResult result)
    {
        (_onlineFailedAt, _onlineFailure, _onlineLookedAt) = (now, how, now);
        return result;
    }

    /// <summary>
    /// A pending upload is dropped when the recovery key or epoch changed, or when its encrypted
    /// file is gone. A base is otherwise kept. An increment must still follow the cloud state
    /// exactly and cover every outbox event. For example, FromSeq 101, ToSeq 150 and state Seq 100
    /// stay while lastSeq is 150, but are stale once lastSeq is 151.
    /// </summary>
    private static bool StalePending(OnlinePendingUpload p, OnlineBackupState? state, BackupKeyInfo key, int epoch, long lastSeq, string dir)
    {
        if (p.KeyId != key.KeyId || p.Epoch != epoch || !File.Exists(Path.Combine(dir, p.File)))
            return true;
        if (p.Kind != "increment")
            return false;
        return state is null
            || state.VersionId != p.VersionId
            || state.Seq != checked(p.FromSeq - 1)
            || lastSeq > p.ToSeq;
    }

    private async Task DropPendingAsync(PrilarexDb db, string dir, OnlinePendingUpload p, CancellationToken ct)
    {
        // The pending row is removed before the file, so a crash between the two never leaves a
        // row that points to a deleted file.
        await db.Settings.Where(x => x.Key == OnlinePendingKey).ExecuteDeleteAsync(ct);
        TryDelete(Path.Combine(dir, p.File));
    }

    /// <summary>
    /// Returns "base", "increment" or null (nothing due). A base is forced when there is no usable
    /// state, no cloud version, or a new epoch or key. While a daily backup is at hand and events
    /// exist past the base, a new base is also taken once the base is older than its interval, or
    /// when the clock went back. The interval is BaseEverySmall for bases under SmallBase bytes,
    /// and BaseEveryLarge otherwise.
    /// </summary>
    private static async Task<string?> PlanAsync(
        PrilarexDb db, OnlineBackupState? state, BackupKeyInfo key, int epoch, long lastSeq,
        BackupManifest? daily, DateTime now, CancellationToken ct)
    {
        if (state is null || state.VersionId is null || state.Epoch != epoch || state.KeyId != key.KeyId)
            return "base";
        if (daily is not null && lastSeq > state.BaseSeq && state.BaseAt is DateTime baseAt)
        {
            var every = state.BaseBytes < OnlineBackup.SmallBase ? OnlineBackup.BaseEverySmall : OnlineBackup.BaseEveryLarge;
            if (now - baseAt >= every || now < baseAt)
                return "base";
        }
        var (changed, first) = await ChangesAfterAsync(db, state, ct);
        if (!changed)
            return null;
        if (!await IncrementDueAsync(db, state, daily, first, now, ct))
            return null;
        // State written with an older coverage cannot take increments, so it gets a fresh base
        // instead.
        return state.Coverage == BackupCoverage.Fingerprint ? "increment" : "base";
    }

    /// <summary>
    /// An increment is due when a daily backup was just taken, or when a day.closed event follows
    /// the last uploaded sequence number. It is also due when the last upload is at least Daily
    /// old, or when the time ChangesAfterAsync returned as first is at least Every away in either
    /// direction. A null first with none of these means not due.
    /// </summary>
    private static async Task<bool> IncrementDueAsync(
        PrilarexDb db, OnlineBackupState state, BackupManifest? daily, DateTime? first, DateTime now, CancellationToken ct)
    {
        if (daily is not null)
            return true;
        if (await db.Outbox.AnyAsync(o => o.Seq > state.Seq && o.EventType == "day.closed", ct))
            return true;
        if (now - state.At >= OnlineBackup.Daily || now < state.At)
            return true;
        return first is DateTime at && (now - at >= OnlineBackup.Every || at - now >= OnlineBackup.Every);
    }

    /// <summary>
    /// Returns the current hashes of carried settings, the carried settings whose hash is new or
    /// different, and the keys that were hashed before but are gone now. With null SettingHashes
    /// every carried setting counts as changed. For example, before {a:X, b:Y} and now a hashing to
    /// X and c present give changed [c] and removed [b].
    /// </summary>
    private static (Dictionary<string, string> Hashes, List<IncrementSetting> Changed, List<string> Removed) SettingsSince(
        List<Setting> settings, OnlineBackupState state)
    {
        var hashes = settings
            .Where(s => Carried(s.Key))
            .ToDictionary(s => s.Key, s => HashOfSetting(s.Value));
        IReadOnlyDictionary<string, string> before = state.SettingHashes ?? new Dictionary<string, string>();
        var changed = settings
            .Where(s => hashes.TryGetValue(s.Key, out var hash) && (!before.TryGetValue(s.Key, out var old) || old != hash))
            .Select(s => new IncrementSetting(s.Key, s.Value))
            .ToList();
        return (hashes, changed, before.Keys.Where(k => !hashes.ContainsKey(k)).ToList());
    }

    /// <summary>
    /// Sends the online backup when one is due: a whole copy (base) or the changes since the last
    /// one (increment), continuing an upload an earlier run left half done. <paramref name="daily"/>
    /// is the daily backup just taken, used as the base instead of taking another. Only a licensed
    /// shop with a recovery key is backed up online, and after a failure the next try waits.
    /// </summary>
    public async Task<OnlineBackupResult> UploadBackupIfDueAsync(BackupService backups, BackupManifest? daily, CancellationToken ct = default)
    {
        var now = _clock.UtcNow;
        // Each early return here gives a result and leaves the failure fields alone.
        if (LicenceHere is not { } licence)
            return new OnlineBackupResult(OnlineBackupOutcome.NotLicensed, "licences cannot be checked here", null);
        var status = await licence.CheckAsync();
        // A licence restored on another computer stops the upload even when the licence is
        // otherwise valid.
        if (status.RestoredElsewhereOn is not null)
            return new OnlineBackupResult(OnlineBackupOutcome.RestoredElsewhere, OnlineBackup.RestoredElsewhere, null);
        if (status.State != LicenceState.Licensed || status.Expired)
            return new OnlineBackupResult(OnlineBackupOutcome.NotLicensed,
                "This shop has no Melrotro Prilarex licence, so Melrotro keeps no online backup of it.", null);
        var (baseUrl, bearer, connected) = await OnlineBearerAsync(licence);
        if (bearer is null)
            return new OnlineBackupResult(OnlineBackupOutcome.NotLicensed, "no link with Prilarex Cloud and no licence renewal to send it with", null);
        if (await WaitAfterFailureAsync(baseUrl, now, ct) is { } waiting)
            return waiting;

        BackupKeyInfo? key;
        BackupVerifier? verifier;
        OnlineBackupState? state;
        OnlinePendingUpload? pending;
        string? plan = null;
        // Everything read from the database is gathered in this scope, and the scope is disposed
        // before any network traffic, so no connection stays open during the upload.
        await using (var db = Dbs.Create())
        {
            key = await BackupCrypto.LoadAsync(db);
            if (key is null)
                return new OnlineBackupResult(OnlineBackupOutcome.NoRecoveryKey, "no backup recovery key is set on this computer", null);
            verifier = await BackupCrypto.LoadVerifierAsync(db);
            if (verifier is null)
                return new OnlineBackupResult(OnlineBackupOutcome.NoVerifier, "the backup recovery key has not been typed back once", null);
            // SingleAsync throws unless there is exactly one installation row.
            var epoch = (await db.Installations.AsNoTracking().SingleAsync(ct)).Epoch;
            // The nullable cast makes an empty outbox give 0 instead of throwing.
            var lastSeq = await db.Outbox.MaxAsync(o => (long?)o.Seq, ct) ?? 0L;
            state = await OnlineStateAsync(db);
            pending = ReadJson<OnlinePendingUpload>(await SettingsStore.GetAsync(db, OnlinePendingKey));
            // A stale pending upload is dropped here before planning, so the plan below starts
            // from the current state.
            if (pending is not null && StalePending(pending, state, key, epoch, lastSeq, backups.BackupDir))
            {
                await DropPendingAsync(db, backups.BackupDir, pending, ct);
                pending = null;
            }
            // An upload left half done is finished first, whatever the schedule says.
            if (pending is null)
            {
                plan = await PlanAsync(db, state, key, epoch, lastSeq, daily, now, ct);
                if (plan is null)
                    return new OnlineBackupResult(OnlineBackupOutcome.NotDue, "not due yet", null);
            }
            // The moment the backup first fell due, kept until one goes through, tells how long
            // the shop has gone without one.
            if (await SettingsStore.GetAsync(db, OnlineDueKey) is null)
                await SettingsStore.SetAsync(db, OnlineDueKey, now.ToString("O", CultureInfo.InvariantCulture));
        }

        // Carries the values that stay fixed for the whole run, including one `now`, so every
        // round stamps the same time.
        var run = new OnlineRun(backups, baseUrl, bearer, key, verifier, connected, now);
        try
        {
            var result = await OnlineUploadAsync(run, state, pending, plan, daily, ct);
            // Only the failure time is cleared. Because WaitAfterFailureAsync checks that time
            // first, the leftover failure kind has no effect.
            if (result.Outcome is OnlineBackupOutcome.Uploaded or OnlineBackupOutcome.NotDue)
            {
                _onlineFailedAt = null;
                return result;
            }
            // Refusals come from an answer, so the wait after them does not ask whether the
            // network is there.
            return Failed(now, null, result);
        }
        catch (HttpRequestException e) when (e.StatusCode is null)
        {
            return Failed(now, OnlineFailure.Refused, new OnlineBackupResult(OnlineBackupOutcome.Offline, OnlineUnreachable, null));
        }
        catch (HttpRequestException e)
        {
            return Failed(now, null, new OnlineBackupResult(OnlineBackupOutcome.Refused, $"Prilarex Cloud answered {(int)e.StatusCode!}", null));
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return Failed(now, OnlineFailure.TimedOut, new OnlineBackupResult(OnlineBackupOutcome.Offline, "Prilarex Cloud did not answer in time", null));
        }
    }

    /// <summary>
    /// Runs at most four build-start-send rounds, because each refusal or dropped send moves on to
    /// the next round. A pending upload from an earlier run skips the build and goes straight to
    /// sending.
    /// </summary>
    private async Task<OnlineBackupResult> OnlineUploadAsync(
        OnlineRun run, OnlineBackupState? state, OnlinePendingUpload? pending, string? plan,
        BackupManifest? daily, CancellationToken ct)
    {
        for (var step = 0; step < 4; step++)
        {
            var started = false;
            if (pending is null)
            {
                OnlinePendingUpload? built = null;
                if (plan == "increment")
                {
                    var increment = await BuildIncrementAsync(run, state!, ct);
                    if (increment is null)
                        return await NothingNewAsync(ct);
                    // Increments since the base may add up to IncrementsShare of the base size,
                    // and never less than IncrementsFloor bytes. An increment that would pass that
                    // budget is deleted, and a base is built instead.
                    if (checked(state!.SinceBaseBytes + increment.Bytes) > Math.Max((long)(OnlineBackup.IncrementsShare * state.BaseBytes), OnlineBackup.IncrementsFloor))
                    {
                        TryDelete(Path.Combine(run.Backups.BackupDir, increment.File));
                        plan = "base";
                    }
                    else
                    {
                        built = increment;
                    }
                }
                // For a base, the daily backup is reused when given. Otherwise each round makes a
                // fresh plain backup.
                built ??= await BuildBaseAsync(run, daily, ct);
                if (built.Bytes > OnlineMaxBytes)
                {
                    TryDelete(Path.Combine(run.Backups.BackupDir, built.File));
                    return await TooBigAsync(built.Bytes, ct);
                }
                // The file is kept only when the server opened an upload for it.
                var (upload, refusal, failed) = await StartAsync(run, built, ct);
                if (upload is null)
                    TryDelete(Path.Combine(run.Backups.BackupDir, built.File));
                if (failed is not null)
                    return failed;
                if (refusal is not null)
                {
                    (state, plan) = await FollowAsync(state, refusal, built, ct);
                    continue;
                }
                // The server's upload and version ids are saved before any part is sent, so a
                // process that stops mid-upload can resume it on the next sync.
                pending = built with { UploadId = upload!.UploadId, VersionId = upload.VersionId };
                await using (var db = Dbs.Create())
                {
                    await SettingsStore.SetAsync(db, OnlinePendingKey, JsonSerializer.Serialize(pending, Json.Options));
                }
                started = true;
            }

            // `started` tells SendAsync whether this round opened the upload or is resuming one
            // stored earlier.
            var sent = await SendAsync(run, pending, started, ct);
            if (sent.Result is not null)
                return sent.Result;
            if (sent.Done)
                return await DoneAsync(pending, state, run, ct);
            // A send that neither finished nor returned a result throws the upload away. Without a
            // refusal, the same kind is rebuilt in the next round.
            await using (var db = Dbs.Create())
            {
                await DropPendingAsync(db, run.Backups.BackupDir, pending, ct);
            }
            if (sent.Refusal is not null)
                (state, plan) = await FollowAsync(state, sent.Refusal, pending, ct);
            else
                plan = pending.Kind;
            pending = null;
        }
        return new OnlineBackupResult(OnlineBackupOutcome.Refused, "Prilarex Cloud did not take the online backup. Melrotro Prilarex tries again later.", null);
    }

    private async Task<(OnlineBackupState? State, string Plan)> FollowAsync(
        OnlineBackupState? state, BackupUploadRefusal refusal, OnlinePendingUpload refused, CancellationToken ct)
    {
        // A rewind happens only for this exact refusal text and only for an increment. The
        // expected sequence number minus one must lie between the base and the refused increment's
        // end. For example, with BaseSeq 100, a refused increment 151–200 and expected 131, Seq
        // becomes 130, the state is saved, and the next increment starts at 131. Any other refusal
        // leads to a new base.
        if (refusal.Error == "Prilarex Cloud is missing earlier changes of this shop. Melrotro Prilarex sends them again."
            && refusal.ExpectedSeq is long expected
            && refused.Kind == "increment"
            && state is not null
            && checked(expected - 1) >= state.BaseSeq
            && checked(expected - 1) <= refused.ToSeq)
        {
            state = state with { Seq = checked(expected - 1) };
            await using var db = Dbs.Create();
            await SettingsStore.SetAsync(db, OnlineBackupKey, JsonSerializer.Serialize(state, Json.Options));
            return (state, "increment");
        }
        return (state, "base");
    }

    /// <summary>
    /// The cloud already holds every change, so the due marker is cleared and the backup no longer
    /// counts as overdue.
    /// </summary>
    private async Task<OnlineBackupResult> NothingNewAsync(CancellationToken ct)
    {
        await using var db = Dbs.Create();
        await db.Settings.Where(x => x.Key == OnlineDueKey).ExecuteDeleteAsync(ct);
        return new OnlineBackupResult(OnlineBackupOutcome.NotDue, "Prilarex Cloud has every change already", null);
    }

    /// <summary>
    /// The rejected size is kept in settings so it can be reported later.
    /// </summary>
    private async Task<OnlineBackupResult> TooBigAsync(long bytes, CancellationToken ct)
    {
        await using var db = Dbs.Create();
        await SettingsStore.SetAsync(db, OnlineTooBigKey, bytes.ToString(CultureInfo.InvariantCulture));
        return new OnlineBackupResult(OnlineBackupOutcome.TooBig, $"{bytes} bytes; Prilarex Cloud takes at most {OnlineMaxBytes}", null);
    }

    /// <summary>
    /// Settings marks are read from the plain copy before encryption, so they describe exactly what
    /// the base contains. FromSeq is 0, and both ToSeq and the base mark equal the file's last
    /// outbox sequence number.
    /// </summary>
    private async Task<OnlinePendingUpload> BuildBaseAsync(OnlineRun run, BackupManifest? daily, CancellationToken ct)
    {
        var manifest = daily ?? await run.Backups.CreateAsync("online", null);
        var plain = Path.Combine(run.Backups.BackupDir, manifest.File);
        var file = $"online-base-{Guid.NewGuid():N}.setubak";
        var path = Path.Combine(run.Backups.BackupDir, file);
        try
        {
            var (seq, audit, drawer, settings) = MarksOf(plain);
            await BackupCrypto.EncryptAsync(plain, manifest, run.Key, path, true);
            var bytes = new FileInfo(path).Length;
            var hash = bytes <= OnlineMaxBytes ? await HashOfFileAsync(path, bytes, ct) : "";
            return new OnlinePendingUpload(
                Guid.Empty, Guid.Empty, "base", file, bytes, OnlineBackup.PartsOf(bytes), hash,
                manifest.Epoch, 0L, seq, Utc(manifest.TakenAt), run.Key.KeyId, seq, audit, drawer, settings);
        }
        catch
        {
            TryDelete(path);
            throw;
        }
        finally
        {
            // Only a plain backup made here is deleted, together with its .json sidecar. The daily
            // backup stays. Pooled SQLite connections are cleared first so none keeps the file
            // open.
            if (daily is null)
            {
                SqliteConnection.ClearAllPools();
                TryDelete(plain);
                TryDelete(plain + ".json");
            }
        }
    }

    /// <summary>
    /// Builds the cloud state just after a base, taking its marks from the plain copy. Both the
    /// sequence and the base marks start at the file's last outbox sequence number, with the other
    /// counters at zero.
    /// </summary>
    public static OnlineBackupState StateAfterBase(string plainBase, int epoch, Guid versionId, DateTime takenAt, string keyId = "")
    {
        var (seq, audit, drawer, settings) = MarksOf(plainBase);
        return new OnlineBackupState(
            takenAt, epoch, seq, 0L, versionId, takenAt, 0L, seq, 0L, keyId, audit, drawer, settings, BackupCoverage.Fingerprint);
    }

    /// <summary>
    /// Opens the plain backup read-only and without pooling. It returns the highest outbox sequence
    /// number, the highest audit log id, the highest drawer event id, and the hashes of carried
    /// settings.
    /// </summary>
    private static (long Seq, long Audit, long Drawer, Dictionary<string, string> Settings) MarksOf(string plainFile)
    {
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = plainFile,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());

        long Max(string table, string column)
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT max(\"{column}\") FROM \"{table}\"";
            // max over an empty table yields NULL, which is not a long, so the result is 0.
            return command.ExecuteScalar() is long max ? max : 0L;
        }

        connection.Open();
        var settings = new Dictionary<string, string>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT \"Key\", \"Value\" FROM \"Settings\"";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (Carried(reader.GetString(0)))
                    settings[reader.GetString(0)] = HashOfSetting(reader.GetString(1));
            }
        }
        return (Max("Outbox", "Seq"), Max("AuditLogs", "Id"), Max("DrawerEvents", "Id"), settings);
    }

    /// <summary>
    /// Returns only the increment and drops the extra ids that IncrementOfAsync returns with it.
    /// </summary>
    public static async Task<OnlineIncrement?> IncrementAsync(DbFactory dbs, OnlineBackupState state, DateTime now, CancellationToken ct = default) =>
        (await IncrementOfAsync(dbs, state, now, ct))?.Increment;

    private async Task<OnlinePendingUpload?> BuildIncrementAsync(OnlineRun run, OnlineBackupState state, CancellationToken ct)
    {
        // Runs first so that changes without outbox events get a sequence number before the
        // increment is read.
        await ChangeNumberAsync(run, state, ct);
        var made = await IncrementOfAsync(Dbs, state, run.Now, ct);
        if (made is null)
            return null;
        var (inc, manifestId, auditId, drawerId, hashes) = made;
        var json = JsonSerializer.SerializeToUtf8Bytes(inc, Json.Options);
        // The manifest names the increment after its sequence range and records the SHA-256 and
        // length of its JSON.
        var manifest = new BackupManifest(
            $"increment-{inc.FromSeq}-{inc.ToSeq}.json", run.Now, "online-increment", inc.StoreId, manifestId,
            inc.Epoch, inc.ToSeq, "", Convert.ToHexString(SHA256.HashData(json)), json.Length, true);
        Directory.CreateDirectory(run.Backups.BackupDir);
        var file = $"online-inc-{Guid.NewGuid():N}.setubak";
        var path = Path.Combine(run.Backups.BackupDir, file);
        try
        {
            await BackupCrypto.EncryptIncrementAsync(json, manifest, run.Key, path);
            var bytes = new FileInfo(path).Length;
            var hash = bytes <= OnlineMaxBytes ? await HashOfFileAsync(path, bytes, ct) : "";
            return new OnlinePendingUpload(
                Guid.Empty, inc.VersionId, "increment", file, bytes, OnlineBackup.PartsOf(bytes), hash,
                inc.Epoch, inc.FromSeq, inc.ToSeq, run.Now, run.Key.KeyId, state.BaseSeq, auditId, drawerId, hashes);
        }
        catch
        {
            TryDelete(path);
            throw;
        }
    }

    /// <summary>
    /// Inside a transaction under the posting write lock, it appends a store.updated event. This
    /// happens only when no outbox event follows state.Seq but ChangesAfterAsync still reports a
    /// change, so those changes fall inside a new sequence range. The lock keeps this sequence
    /// number from clashing with other postings.
    /// </summary>
    private async Task ChangeNumberAsync(OnlineRun run, OnlineBackupState state, CancellationToken ct)
    {
        await using var db = Dbs.Create();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        await PostingScope.WriteLockAsync(db);
        var skip = await db.Outbox.AnyAsync(o => o.Seq > state.Seq, ct);
        if (!skip)
            skip = !(await ChangesAfterAsync(db, state, ct)).Item1;
        if (skip)
            return;

        var store = await db.Stores.AsNoTracking().SingleAsync(ct);
        var inst = await db.Installations.AsNoTracking().SingleAsync(ct);
        var outbox = db.Outbox;
        outbox.Add(new OutboxEvent
        {
            Seq = await PostingScope.NextOutboxSeqAsync(db),
            EventId = Guid.CreateVersion7(),
            Epoch = inst.Epoch,
            StoreId = store.Id,
            InstallationId = inst.Id,
            EntityType = "Store",
            EntityId = store.Id,
            EntityVersion = await SetupService.StoreVersionAsync(db),
            EventType = "store.updated",
            PayloadJson = JsonSerializer.Serialize(Snapshots.Store(store), Json.Options),
            CreatedAt = run.Now,
        });
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Hashes the file in PartBytes pieces with HashOfPart, then combines the piece hashes in order
    /// with HashOfParts. A file of two and a half parts gives three hashes, the last from a short
    /// read. ReadExactlyAsync throws if the file holds fewer than `bytes` bytes.
    /// </summary>
    private static async Task<string> HashOfFileAsync(string path, long bytes, CancellationToken ct)
    {
        const int partSize = OnlineBackup.PartBytes;
        var hashes = new List<string>();
        var buffer = new byte[partSize];
        await using var file = File.OpenRead(path);
        for (long offset = 0; offset < bytes; offset = checked(offset + partSize))
        {
            var size = checked((int)Math.Min(partSize, bytes - offset));
            await file.ReadExactlyAsync(buffer.AsMemory(0, size), ct);
            hashes.Add(OnlineBackup.HashOfPart(buffer.AsSpan(0, size)));
        }
        return OnlineBackup.HashOfParts(hashes);
    }

    /// <summary>
    /// Forwards to the static overload, passing this client's database factory.
    /// </summary>
    internal Task<string> DocumentPayloadAsync(Guid documentId, CancellationToken ct) =>
        DocumentPayloadAsync(Dbs, documentId, ct);
}
