using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// The shop's data is the <c>prilarex.db</c> file, and Melrotro must be trustworthy with it even across disk
/// failures, crashes and mistakes. Backups are therefore SQLite *online* backups taken through the engine
/// (never a raw file copy), and every backup is immediately opened back and <c>integrity_check</c>ed so a
/// bad one is found while it is still current, not years later.
///
/// Restore is write-then-swap: the chosen backup is verified and copied to a *new* staged file, every
/// connection to the live database is released, and the staged file is copied into place through the
/// engine. The replaced file is itself kept first, as a pre-restore backup. The caller restarts the app
/// afterwards (connections cannot be safely swapped out from under a running process).
/// </summary>
public sealed class BackupService(DbFactory dbs, IClock clock, string backupDir)
{
    public string BackupDir { get; } = backupDir;

    private string EpochFile => Path.Combine(Path.GetDirectoryName(dbs.Path)!, "prilarex.epoch");

    /// <summary>The marker an upgrade leaves while it is changing the shop data; a start that sees one knows the upgrade did not finish.</summary>
    public string UpgradeMarkerFile => Path.Combine(Path.GetDirectoryName(dbs.Path)!, "prilarex.upgrading");

    /// <summary>
    /// Only ever one upgrade at a time on a computer. Two starts racing over the same shop data could each
    /// drive the migrations; the wait is bounded, so a stuck lock ends as a sentence.
    /// </summary>
    public string UpgradeLockFile => UpgradeMarkerFile + ".lock";

    public const string FreshNotEmptyWords = "Melrotro Prilarex's first start stopped part-way, but the shop data already holds a shop. Nothing has been deleted. Call Melrotro support.";
    public const string UpgradeBusyWords = "Melrotro Prilarex is already updating the shop data on this computer. Wait a few minutes, then start it again.";
    public const string UpgradeStoppedCode = "upgrade-stopped";
    public const string UpgradeCopyMissingWords = "The last update of Melrotro Prilarex stopped part-way and its safety copy is missing. Call Melrotro support.";

    /// <summary>Serialise two upgrades of the same shop data; they share it, and one's reads must not overlap the other's writes.</summary>
    public async Task<IDisposable> HoldUpgradeAsync(TimeSpan wait)
    {
        var until = DateTime.UtcNow + wait;
        while (true)
        {
            // FileShare.None makes the open itself act as the lock. A second process gets an
            // IOException until the returned stream is disposed.
            try { return new FileStream(UpgradeLockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < until) { await Task.Delay(500); }
            catch (IOException) { throw new PrilarexException(UpgradeBusyWords, code: UpgradeStoppedCode); }
        }
    }

    /// <summary>What an unfinished upgrade left behind, and where its safety copy lives.</summary>
    public UpgradeMarker? ReadUpgradeMarker()
    {
        if (!File.Exists(UpgradeMarkerFile)) return null;
        try { return JsonSerializer.Deserialize<UpgradeMarker>(File.ReadAllText(UpgradeMarkerFile), Json.Options) ?? new UpgradeMarker("", "", false); }
        // A marker that cannot be read still says an upgrade stopped; its empty copy name leads to the
        // copy-missing message rather than to a guess.
        catch (JsonException) { return new UpgradeMarker("", "", false); }
    }

    public void WriteUpgradeMarker(UpgradeMarker marker)
    {
        // Writing to a .tmp file and then moving it means a reader sees either the old marker or
        // the whole new one, never a half-written file.
        var tmp = UpgradeMarkerFile + ".tmp";
        // WriteThrough: the marker is what tells the next start that the shop data may be half-written,
        // so it must be on the disk before anything that could leave it there.
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(fs, marker, Json.Options);
            fs.Flush(flushToDisk: true);
        }
        File.Move(tmp, UpgradeMarkerFile, overwrite: true);
    }

    public void DeleteUpgradeMarker() => File.Delete(UpgradeMarkerFile);

    /// <summary>
    /// Put the shop back the way the failed start found it: the copy the restore took before it replaced
    /// anything. Verified — a wrong copy of the shop is exactly the story this exists to avoid telling.
    /// </summary>
    public async Task PutBackBeforeUpgradeAsync(UpgradeMarker marker)
    {
        var copy = Path.Combine(BackupDir, marker.Backup);
        // An empty name, a missing file or a copy that fails its check all give the same
        // copy-missing message.
        if (marker.Backup == "" || !File.Exists(copy) || !Sound(copy))
            throw new PrilarexException(UpgradeCopyMissingWords, code: UpgradeStoppedCode);

        // Pooled connections are released so the live file can be written over.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        var temp = dbs.Path + ".putback";
        // Leftovers from an earlier attempt that stopped part-way are removed, so the copy starts
        // from an empty file.
        foreach (var stray in new[] { temp, temp + "-journal" }) File.Delete(stray);

        // Into a fresh file, not over the live one: a copy that dies part-way must leave the damaged shop
        // in place (somewhere the owner can still find it) rather than finish the job by eating it.
        await CopyDatabaseAsync(copy, PlainFile(temp));
        Faults.Hit("upgrade.putback-after-copy");
        try
        {
            await CopyDatabaseAsync(temp, PrilarexDb.ConnectionString(dbs.Path));
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(temp);
        }
        catch (Microsoft.Data.Sqlite.SqliteException e) when (e.SqliteErrorCode is < 5 or > 6)
        {
            // The live file could not take the copy for a reason other than being busy; move the verified copy into place instead.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            foreach (var ext in new[] { "-wal", "-shm", "-journal" }) File.Delete(dbs.Path + ext);
            File.Move(temp, dbs.Path, overwrite: true);
        }
    }

    /// <summary>
    /// An install whose first start stopped part-way is allowed one more try — but only if the file was
    /// never a shop. Real data is never deleted by starting again; that choice belongs to the person
    /// using it, and Melrotro support when they cannot make it.
    /// </summary>
    public void DeleteUnfinishedFreshDatabase()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // An existing file that holds any shop row, or that the engine cannot open, stops the
        // delete. Only a missing or empty file goes on to the delete step.
        if (File.Exists(dbs.Path) && HoldsAnyShop(dbs.Path))
            throw new PrilarexException(FreshNotEmptyWords, code: UpgradeStoppedCode);

        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var ext in new[] { "", "-wal", "-shm", "-journal" })
            File.Delete(dbs.Path + ext);
    }

    // The tables a shop fills as it is used.
    private static readonly string[] ShopTables = { "Stores", "Products", "Parties", "Documents" };

    private static bool HoldsAnyShop(string file)
    {
        try
        {
            using var c = new Microsoft.Data.Sqlite.SqliteConnection(PlainFile(file));
            c.Open();
            using var cmd = c.CreateCommand();
            foreach (var t in ShopTables)
            {
                // The table name comes only from the fixed ShopTables list. A table that does not
                // exist yet counts as empty rather than as an error.
                cmd.CommandText = $"SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '{t}'";
                if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) continue;
                cmd.CommandText = $"SELECT EXISTS (SELECT 1 FROM \"{t}\")";
                if (Convert.ToInt64(cmd.ExecuteScalar()) != 0) return true;
            }
            return false;
        }
        // A file the engine cannot open has history we haven't got either; it is not ours to delete.
        catch (Microsoft.Data.Sqlite.SqliteException) { return true; }
    }

    private static bool Sound(string file)
    {
        try { return Verify(file); }
        catch (Microsoft.Data.Sqlite.SqliteException) { return false; }
    }

    private static string PlainFile(string file) => new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
    {
        DataSource = file,
        Pooling = false,
    }.ToString();

    /// <summary>Copy a database file through the engine, opening the source read-only.</summary>
    private static Task CopyDatabaseAsync(string source, string targetConnection) => Task.Run(() =>
    {
        using var from = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = source,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        using var to = new Microsoft.Data.Sqlite.SqliteConnection(targetConnection);
        from.Open();
        to.Open();
        from.BackupDatabase(to);
    });

    /// <summary>
    /// Back the shop up right now. <paramref name="extraDestination"/> is where the owner keeps backups
    /// stored outside the computer (a USB drive, OneDrive, Google Drive, a network folder) — a copy on the
    /// only machine is not a backup of it. The local copy always comes first.
    /// </summary>
    public async Task<BackupManifest> CreateAsync(string reason, string? extraDestination = null)
    {
        Directory.CreateDirectory(BackupDir);
        var now = clock.UtcNow;
        await using var db = dbs.Create();
        var store = await db.Stores.AsNoTracking().FirstOrDefaultAsync();
        var installation = await db.Installations.AsNoTracking().FirstOrDefaultAsync();
        // The outbox watermark is the highest Seq, not Id.
        var nextSeq = await db.Outbox.MaxAsync(o => (long?)o.Seq) ?? 0;
        var schema = (await db.Database.GetAppliedMigrationsAsync()).LastOrDefault() ?? "";
        // Sanitize keeps only letters and digits, at most 20, so the reason cannot add path
        // separators to the file name. "pre-restore" becomes "prerestore".
        var name = $"prilarex-{store?.Code ?? "new"}-{ShopTime.Local(now, store?.TimeZone):yyyyMMdd-HHmmss}-{Sanitize(reason)}.db";
        var target = Path.Combine(BackupDir, name);

        try
        {
            // Busy or locked is retried for up to a minute; anything else fails the backup.
            await Task.Run(() =>
            {
                var deadline = DateTime.UtcNow.AddSeconds(60);
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        using var source = new Microsoft.Data.Sqlite.SqliteConnection(PrilarexDb.ConnectionString(dbs.Path));
                        using var dest = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                        {
                            DataSource = target,
                            Pooling = false,
                        }.ToString());
                        source.Open();
                        dest.Open();
                        // Wait up to ten seconds for a writer to finish before giving up on this attempt.
                        using (var limit = source.CreateCommand())
                        {
                            limit.CommandText = "PRAGMA busy_timeout=10000;";
                            limit.ExecuteNonQuery();
                        }
                        source.BackupDatabase(dest);
                        // Save a copy that is a single file to ship and consistent without a WAL beside it.
                        using var clean = dest.CreateCommand();
                        // The backup is switched to DELETE journal mode after copying. The file
                        // then opens on its own without needing a -wal beside it.
                        clean.CommandText = "PRAGMA journal_mode=DELETE;";
                        clean.ExecuteNonQuery();
                        break;
                    }
                    catch (Microsoft.Data.Sqlite.SqliteException e) when (e.SqliteErrorCode is 5 or 6 && DateTime.UtcNow < deadline)
                    {
                        // Busy or locked passes in a moment; try again until the deadline.
                        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                        // The back-off grows by 200 ms per attempt and is capped at 2 s: 200, 400,
                        // … 2000, 2000. Attempts continue until the 60-second deadline has passed.
                        Thread.Sleep(Math.Min(200 * (attempt + 1), 2000));
                    }
                }
            });
            Faults.Hit("backup.after-copy");
        }
        // A short disk, a full one, or a backup drive yanked mid-write: the half-written file goes, and the
        // caller is told the backup did not happen.
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException)
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { File.Delete(target); } catch (IOException) { }
            throw new PrilarexException($"Backup could not be written ({e.Message}). Check free space on the disk, then try again.");
        }
        // The check runs on the finished file after the copy, not while copying. The manifest is
        // still written when the check fails, with Verified false, so the bad copy can be
        // recognised.
        var ok = Verify(target);
        var manifest = new BackupManifest(name, now, reason, store?.Id ?? Guid.Empty, installation?.Id ?? Guid.Empty,
            installation?.Epoch ?? 1, nextSeq, schema, await HashAsync(target), new FileInfo(target).Length, ok);
        await File.WriteAllTextAsync(target + ".json", JsonSerializer.Serialize(manifest, Json.Options));

        if (!ok)
            throw new PrilarexException("Backup check failed. The computer's disk may be faulty — call support.");

        // The off-computer copy runs only after the local backup has passed its check. A failure
        // there leaves the local backup and its manifest in place.
        if (!string.IsNullOrWhiteSpace(extraDestination)) await CopyOffComputerAsync(manifest, extraDestination);

        return manifest;
    }

    /// <summary>
    /// Copy an already-made backup out to a second place: an encrypted file, never the plain database.
    /// A copy that leaves this computer must be encrypted; if the shop has no backup recovery key yet, say so
    /// rather than copy it.
    /// </summary>
    public async Task<string> CopyOffComputerAsync(BackupManifest manifest, string destination)
    {
        BackupKeyInfo? key;
        await using (var db = dbs.Create())
            key = await BackupCrypto.LoadAsync(db);
        if (key is null)
            throw new PrilarexException("Saved on this computer, but NOT copied to " + destination +
                                    ": copies that leave this computer must be encrypted. The owner sets up the backup " +
                                    "recovery key in Utilities › Advanced support › Backup recovery key first.");
        var target = Path.Combine(destination, Path.GetFileNameWithoutExtension(manifest.File) + ".setubak");
        try
        {
            Directory.CreateDirectory(destination);
            await BackupCrypto.EncryptAsync(Path.Combine(BackupDir, manifest.File), manifest, key, target, true);
            return target;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(target + ".partial"); } catch (Exception) { }
            throw new PrilarexException("Saved on this computer, but copying to " + destination + " failed. Insert the backup drive and try again.");
        }
    }

    /// <summary>
    /// Bring a backup handed over as an encrypted file into this computer's backup folder, decrypt and
    /// verify it, and return the manifest so it appears in the Backups list for restore.
    /// </summary>
    public async Task<BackupManifest> ImportEncryptedAsync(string file, string recoveryKey)
    {
        if (!BackupCrypto.IsEncryptedFile(file))
            throw new PrilarexException("This is not an encrypted Melrotro Prilarex backup (.setubak) file.");
        Directory.CreateDirectory(BackupDir);
        // The name the backup was made under and must be restored as, read before decrypting.
        var header = BackupCrypto.ReadManifest(file);
        // An online-increment file is only part of a shop; restoring it as a whole backup would present a
        // half shop as a whole one.
        if (header.Reason == "online-increment")
            throw new PrilarexException("This file is part of Melrotro's online backup, not a whole backup. Use Restore my shop instead.");
        var name = Path.GetFileName(header.File);
        // The name from the header becomes a path inside BackupDir. Only names of the form
        // prilarex-….db, with no "..", are accepted, so the file cannot land outside it.
        if (!name.StartsWith("prilarex-") || !name.EndsWith(".db") || name.Contains("..")) throw new PrilarexException("This backup file is damaged.");
        var target = Path.Combine(BackupDir, name);
        var tmp = target + ".decrypting";
        // The decrypted file keeps its temporary name until it has passed its check; one that fails is
        // deleted so nobody restores it by accident.
        await BackupCrypto.DecryptAsync(file, recoveryKey, tmp);
        // Both the integrity check and a SHA-256 match against the header are required. A wrong
        // recovery key or a damaged file therefore never reaches the backup name that restore
        // looks for.
        if (!Verify(tmp) || !string.Equals(await HashAsync(tmp), header.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tmp);
            throw new PrilarexException("The decrypted backup failed its check. Use another copy.");
        }
        // The file is renamed to its real name only after it has passed the check. An import that
        // stops part-way leaves just the .decrypting file.
        File.Move(tmp, target, overwrite: true);
        var manifest = header with { File = name, Verified = true };
        await File.WriteAllTextAsync(target + ".json", JsonSerializer.Serialize(manifest, Json.Options));
        return manifest;
    }

    public static bool Verify(string file)
    {
        using var c = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns the single row "ok" when nothing is wrong. foreign_key_check
        // returns no rows when every reference resolves, so both conditions must hold.
        var ok = (string?)cmd.ExecuteScalar() == "ok";
        cmd.CommandText = "PRAGMA foreign_key_check;";
        using var r = cmd.ExecuteReader();
        return ok && !r.Read();
    }

    /// <summary>
    /// Keep the newest <paramref name="keep"/> backups; pre-restore and pre-upgrade copies, and the one an
    /// unfinished upgrade needs, are kept too.
    /// </summary>
    public void Prune(int keep)
    {
        if (!Directory.Exists(BackupDir)) return;
        // The upgrade's copy is what the repair puts back, and it is *not* necessarily the newest backup
        // any more. Pruning that one away would leave a failed start that has nothing to return to.
        var needed = ReadUpgradeMarker()?.Backup;
        // Files are ordered by creation time, not by the stamp in their name. keep = 0 deletes
        // every backup that is not protected by the filter.
        var all = new DirectoryInfo(BackupDir).GetFiles("prilarex-*.db")
            .Where(f => !f.Name.Contains(Sanitize("pre-restore")) && !f.Name.Contains(Sanitize("pre-upgrade")) && f.Name != needed)
            .OrderByDescending(f => f.CreationTimeUtc)
            .Skip(keep);
        foreach (var f in all) { f.Delete(); File.Delete(f.FullName + ".json"); }
    }

    public IReadOnlyList<BackupManifest> List()
    {
        if (!Directory.Exists(BackupDir)) return Array.Empty<BackupManifest>();
        return Directory.GetFiles(BackupDir, "prilarex-*.db.json")
            .Select(f => { try { return JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(f), Json.Options); } catch { return null; } })
            .Where(m => m is not null)!
            .Select(m => m!)
            .OrderByDescending(m => m.TakenAt)
            .ToList();
    }

    /// <summary>
    /// Replace the live database with a verified backup, bumping the installation epoch so globally unique
    /// numbers stay unique. Caller must restart afterwards. Returns the document numbers the live shop held
    /// that the backup does not — null when the live file could not be read. The live file is kept first:
    /// as a pre-restore backup when it can be read, otherwise as a <c>damaged-&lt;date&gt;.db</c> copy.
    /// </summary>
    public async Task<RestoreResult> RestoreAsync(string backupFile, IReadOnlyDictionary<string, string>? settings = null)
    {
        if (!File.Exists(backupFile)) throw new PrilarexException("Backup file not found.");
        if (!Verify(backupFile)) throw new PrilarexException("This backup file is damaged. Choose another backup.");
        var manifestFile = backupFile + ".json";
        var manifest = File.Exists(manifestFile)
            ? JsonSerializer.Deserialize<BackupManifest>(await File.ReadAllTextAsync(manifestFile), Json.Options)
            : null;
        var oldEpoch = ReadEpochFile();
        var safety = "";
        List<(Guid Id, string DocNo)>? liveDocuments = null;

        // What the live shop holds, by document number, read while the live file is still in place: once it
        // is swapped, this question has no answer.
        if (File.Exists(dbs.Path))
        {
            try
            {
                await using (var live = dbs.Create())
                {
                    var fileEpoch = oldEpoch;
                    // The epoch file and the live table can disagree, so the larger of the two is
                    // kept. This way a restore over a file that was itself restored still raises
                    // the epoch.
                    oldEpoch = Math.Max(fileEpoch, await live.Installations.MaxAsync(i => (int?)i.Epoch) ?? 0);
                    liveDocuments = (await live.Documents.AsNoTracking()
                        .OrderBy(d => d.Fy).ThenBy(d => d.Series).ThenBy(d => d.Number).ThenBy(d => d.Revision)
                        .Select(d => new { d.Id, d.DocNo }).ToListAsync())
                        .Select(d => (d.Id, d.DocNo))
                        .ToList();
                }
                // The pre-restore copy is taken only after the live documents are read. If
                // CreateAsync throws, the catch below falls back to copying the raw files.
                safety = (await CreateAsync("pre-restore")).File;
            }
            catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException or PrilarexException)
            {
                // A live file that cannot be read or backed up is still kept, as a plain copy of its files.
                liveDocuments = null;
                // The raw copy carries -wal and -shm along with the file, because a database in
                // WAL mode can hold committed rows only in its -wal.
                safety = Path.Combine(BackupDir, $"damaged-{clock.UtcNow:yyyyMMdd-HHmmss}.db");
                Directory.CreateDirectory(BackupDir);
                foreach (var ext in new[] { "", "-wal", "-shm" })
                    if (File.Exists(dbs.Path + ext)) File.Copy(dbs.Path + ext, safety + ext, overwrite: true);
            }
        }

        Directory.CreateDirectory(BackupDir);
        var staged = Path.Combine(BackupDir, $"staging-{clock.UtcNow:yyyyMMddHHmmss}.db");
        IReadOnlyList<string>? newerDocuments = null;
        var backupTakenAt = manifest?.TakenAt ?? File.GetLastWriteTimeUtc(backupFile);
        int newEpoch;
        int backupEpoch;
        long nextSeq;
        try
        {
            // The backup is copied into a staged file before any change is made. This leaves the
            // chosen backup file itself untouched by the epoch and settings writes below.
            await CopyDatabaseAsync(backupFile, PlainFile(staged));

            await using (var db = new PrilarexDb(PrilarexDb.Options(staged)))
            {
                if (liveDocuments != null)
                {
                    // The documents the live shop created after this backup: the backup does not hold them.
                    var held = (await db.Documents.AsNoTracking().Select(d => d.Id).ToListAsync()).ToHashSet();
                    newerDocuments = liveDocuments
                        .Where(b => !held.Contains(b.Id))
                        .Select(b => b.DocNo)
                        .Distinct()
                        .ToList();
                }
                var inst = await db.Installations.SingleAsync();
                backupEpoch = inst.Epoch;
                nextSeq = await db.Outbox.MaxAsync(o => (long?)o.Seq) ?? 0;
                // The new epoch is one above the highest of the live file, the epoch file and the
                // backup, so it never repeats an epoch either side has used. For example, live 3
                // and backup 2 give 4. checked() turns int overflow into an exception rather than
                // a wrapped, repeated number.
                newEpoch = checked(Math.Max(oldEpoch, backupEpoch) + 1);
                inst.Epoch = newEpoch;
                var storeId = inst.StoreId;
                var installationId = inst.Id;
                var detail = JsonSerializer.Serialize(new { BackupEpoch = backupEpoch, NextSeq = nextSeq, TakenAt = backupTakenAt, NewEpoch = newEpoch }, Json.Options);
                await SettingsStore.SetAsync(db, "restore.pending", detail);
                // Online-backup settings and any pending online-restore claim are cleared from the
                // restored copy. Otherwise it would resume online state that belongs to the shop
                // as it was at backup time.
                await db.Settings.Where(x => x.Key.StartsWith("backup.online")).ExecuteDeleteAsync();
                await db.Settings.Where(x => x.Key == "restore.online.claim").ExecuteDeleteAsync();
                // Settings passed in by the caller are written last, so they override anything the
                // backup held under the same keys.
                foreach (var (key, value) in settings ?? new Dictionary<string, string>())
                    await SettingsStore.SetAsync(db, key, value);
                db.AuditLogs.Add(new AuditLog
                {
                    StoreId = storeId, At = clock.UtcNow, Action = "backup.restore",
                    EntityType = "Installation", EntityId = installationId,
                    Details = $"{Path.GetFileName(backupFile)} epoch {backupEpoch}->{newEpoch}"
                });
                await db.SaveChangesAsync();
            }
            // The staged copy is complete before the live file is touched; it is then copied into place
            // through the engine.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Faults.Hit("restore.after-stage");
            // The live file is overwritten only after the staged file is complete and saved, so a
            // failure before this point leaves the live shop as it was.
            await CopyDatabaseAsync(staged, PrilarexDb.ConnectionString(dbs.Path));
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Faults.Hit("restore.after-swap");
        }
        finally
        {
            // The staged file is removed whether the restore succeeded or failed. The epoch file
            // is written only once the copy into place has returned.
            DeleteStaged(staged);
        }

        var written = new { Epoch = newEpoch };
        // The epoch file lives beside the database and outside it. A later restore can still see
        // this epoch even if it replaces the database with one that holds a lower epoch.
        WriteEpochFile(written.Epoch);
        return new RestoreResult(newEpoch, backupEpoch, nextSeq, backupTakenAt, safety, newerDocuments);
    }

    /// <summary>Remove the staged copy and its side files; one still held open is left behind.</summary>
    private static void DeleteStaged(string staged)
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var ext in new[] { "", "-wal", "-shm", "-journal" })
        {
            try { File.Delete(staged + ext); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The number of the last sales bill and of the next one this shop will use.</summary>
    public async Task<(string LastDocNo, string NextDocNo)> BillNumbersAsync()
    {
        await using var db = dbs.Create();
        var store = await db.Stores.AsNoTracking().FirstAsync();
        var policy = await SettingsStore.LoadPolicyAsync(db);
        // With no installation rows, the depth is 1.
        var depth = (await db.Installations.AsNoTracking().MaxAsync(i => (int?)i.Epoch)) ?? 1;
        var last = await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocType.Sale)
            .OrderByDescending(d => d.Fy).ThenByDescending(d => d.Series).ThenByDescending(d => d.Number)
            .Select(d => d.DocNo)
            .FirstOrDefaultAsync() ?? "";
        var series = PostingScope.SeriesFor(policy.SaleSeries, depth);
        var fy = FinancialYear.For(ShopTime.Today(clock, store.TimeZone), store.FyStartMonth);
        var counter = await db.Counters.AsNoTracking().FirstOrDefaultAsync(c => c.Key == $"{series}|{fy}");
        // With no counter row for this series and year, the next number is 1.
        return (last, PostingScope.DocNo(series, fy, counter?.Next ?? 1));
    }

    /// <summary>
    /// A missing or unreadable epoch file reads as 0, so the database's own epoch wins.
    /// </summary>
    public int ReadEpochFile() => File.Exists(EpochFile) && int.TryParse(File.ReadAllText(EpochFile), out var e) ? e : 0;
    public void WriteEpochFile(int epoch) => File.WriteAllText(EpochFile, epoch.ToString());

    private static string Sanitize(string s) => new(s.Where(char.IsLetterOrDigit).Take(20).ToArray());

    private static async Task<string> HashAsync(string file)
    {
        await using var fs = File.OpenRead(file);
        return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs));
    }
}
