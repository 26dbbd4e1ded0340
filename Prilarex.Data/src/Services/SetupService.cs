using System.Globalization;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

/// <summary>
/// First-run setup, sign-in, and the people who use the shop. One installation per database.
/// </summary>
public partial class SetupService(DbFactory dbs, IClock clock) : ServiceBase(dbs, clock)
{
    /// <summary>
    /// Five wrong PINs in a row lock the account for LockoutDuration; the count starts again from
    /// zero once the lock is set.
    /// </summary>
    public const int MaxFailedAttempts = 5;
    /// <summary>Settings key marking that every party with a phone number has been sent to sync
    /// once more, so that this happens only once per shop.</summary>
    public const string CustomerNumbersKey = "sync.customer-numbers-v1";

    /// <summary>How many rows a logbook report shows at most.</summary>
    public const int LogbookCap = 5000;

    /// <summary>Bring this copy of the database to the version of the installed code.
    /// A missing database file is created. A pending migration over existing data takes one
    /// automatic backup first. A database saved by a newer version stops before anything is
    /// changed. Returns the migrations that were pending.</summary>
    public static async Task<IReadOnlyList<string>> MigrateAsync(
        DbFactory dbs, BackupService? backup = null, Action<string>? log = null)
    {
        // The server or an existing file gets a moment to be free of another copy first.
        if (dbs.IsPostgres || File.Exists(dbs.Path))
            await dbs.WaitUntilOpenableAsync(TimeSpan.FromSeconds(dbs.IsPostgres ? 60 : 15));
        // Upgrade markers and the hold apply only to the shop data file.
        var upgrading = dbs.IsPostgres ? null : backup;
        // Keep any other copy off the shop file while the database is brought up to date.
        using var servingPaused = upgrading == null ? null : await upgrading.HoldUpgradeAsync(TimeSpan.FromMinutes(5));
        // Putting back the pre-upgrade backup is done before the new context is opened, so the
        // context sees the restored file and not the half-migrated one.
        var resumed = upgrading != null && await ResumeStoppedUpgradeAsync(dbs, upgrading, log);
        // Read after the resume step, because a resumed fresh marker deletes the unfinished file
        // and this check then sees it missing.
        var fresh = upgrading != null && !File.Exists(dbs.Path);
        await using var db = dbs.Create();
        // A fresh file is marked before the changes, so a stop at any moment is told apart.
        if (fresh) upgrading?.WriteUpgradeMarker(new UpgradeMarker(
            "", db.Database.GetMigrations().Last(), Fresh: true));
        // Pending, applied and known migrations are all read from the same context before any
        // change, so the newer-version check below runs while nothing has been touched yet.
        var pending = (await db.Database.GetPendingMigrationsAsync()).ToList();
        // An empty SQLite file counts as no data: a zero-length file gets no backup taken.
        var hasData = dbs.IsPostgres || File.Exists(dbs.Path) && new FileInfo(dbs.Path).Length > 0;
        var existing = hasData && (await db.Database.GetAppliedMigrationsAsync()).Any();
        var known = db.Database.GetMigrations().ToHashSet();
        // An applied migration this build does not know means a newer version wrote the file; the
        // last one found is named in the message.
        var newer = (await db.Database.GetAppliedMigrationsAsync()).Where(m => !known.Contains(m)).ToList();
        if (newer.Count > 0)
            throw new PrilarexException(
                $"This shop's data was saved by a newer version of Melrotro Prilarex ({newer[^1]}). Install that version or newer; nothing has been changed.");
        // The migrations lock is cleared only when this run may follow a stop: a resumed restore,
        // a fresh file, or a backup taken just now on the shop file.
        var clearLock = resumed || fresh;
        if (pending.Count > 0 && existing && backup != null && !resumed)
        {
            // The backup is taken only when there is existing data, something pending, and no
            // restore has just happened, so a resumed upgrade never takes a second copy of the
            // same file.
            var made = await backup.CreateAsync("pre-upgrade");
            // The marker is written after the backup exists, so a stop from here on restores that
            // backup; it names the last pending migration as the target.
            upgrading?.WriteUpgradeMarker(new UpgradeMarker(made.File, pending[^1], false));
            clearLock = upgrading != null;
        }
        // Test hook between the marker and the migration, where a stop must be recoverable on the
        // next start.
        Faults.Hit("migrate.before");
        if (clearLock)
            await SetupService.ClearStaleMigrationLockAsync(db, log);
        if (pending.Count > 0) await db.Database.MigrateAsync();
        // The marker goes only after the migration succeeded; if MigrateAsync throws it stays and
        // the next start resumes.
        upgrading?.DeleteUpgradeMarker();
        // Runs after migrating so the tables and columns it uses already exist.
        await ResendCustomerNumbersOnceAsync(dbs);
        // The seed only fills in the accounts an older version left missing.
        await using var seeding = dbs.Create();
        // A separate context, so entities tracked by the migration context do not affect the seed.
        await ChartSeed.EnsureAsync(seeding);
        return pending;
    }

    /// <summary>Send every party with a phone number to sync once more, in one transaction,
    /// and record <see cref="CustomerNumbersKey"/> so it is done only once. A shop that is not
    /// set up yet, or has already done it, is skipped.</summary>
    internal static async Task ResendCustomerNumbersOnceAsync(DbFactory dbs)
    {
        await using var db = dbs.Create();
        // A shop not set up yet has no parties and no installation id; it is skipped and the key
        // is left unwritten so the work can happen later.
        if (!await db.Stores.AnyAsync() || await db.Settings.AnyAsync(x => x.Key == CustomerNumbersKey)) return;
        await using var tx = await db.Database.BeginTransactionAsync();
        var store = await db.Stores.SingleAsync();
        var instId = Guid.Parse((await db.Settings.SingleAsync(x => x.Key == "installation.id")).Value);
        var epoch = await db.Installations.Where(i => i.Id == instId).Select(i => i.Epoch).SingleAsync();
        var now = DateTime.UtcNow;
        // The outbox sequence is read once inside the transaction and then numbered up locally,
        // one per party, with no gaps.
        var seq = await PostingScope.NextOutboxSeqAsync(db);
        foreach (var p in await db.Parties.Where(x => x.Phone != "").OrderBy(x => x.Id).ToListAsync())
        {
            // The version is raised so the sync target takes the resent snapshot as newer than the
            // one it holds.
            p.Version++;
            p.UpdatedAt = now;
            db.Outbox.Add(new OutboxEvent
            {
                Seq = seq++, EventId = Guid.CreateVersion7(), Epoch = epoch,
                StoreId = store.Id, InstallationId = instId,
                EntityType = "Party", EntityId = p.Id, EntityVersion = p.Version,
                EventType = "party.upserted", CreatedAt = now,
                PayloadJson = System.Text.Json.JsonSerializer.Serialize(
                    Snapshots.Party(p), Prilarex.Core.Json.Options)
            });
        }
        // The key is added in the same transaction as the events, so a failure leaves neither and
        // the resend runs again next time.
        db.Settings.Add(new Setting { Key = CustomerNumbersKey, Value = now.ToString("O") });
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    /// <summary>
    /// Deal with an update that was stopped part-way. A fresh file that was never finished is
    /// removed so it is made again; an update that had already gone in only loses its marker;
    /// otherwise the backup taken before the update is put back. Returns whether it was put
    /// back, so the caller does not take a second safety copy.
    /// </summary>
    static async Task<bool> ResumeStoppedUpgradeAsync(DbFactory dbs, BackupService backup, Action<string>? log)
    {
        var marker = backup.ReadUpgradeMarker();
        if (marker == null) return false;
        if (marker.Fresh)
        {
            // A fresh marker means the file never finished being made; the file is deleted and
            // false is returned so MigrateAsync treats it as fresh again.
            backup.DeleteUnfinishedFreshDatabase();
            log?.Invoke("The first start stopped while making the shop data file: it is made again");
            return false;
        }
        bool finished;
        await using (var check = dbs.Create())
        {
            // No pending migrations means the update went in before the stop, and only its marker
            // and lock are left.
            finished = !(await check.Database.GetPendingMigrationsAsync()).Any();
            if (finished)
            {
                await ClearStaleMigrationLockAsync(check, log);
            }
        }
        if (finished)
        {
            backup.DeleteUpgradeMarker();
            log?.Invoke($"Update to {marker.Target} had finished before the last stop; its marker is removed");
            return false;
        }
        log?.Invoke($"Update to {marker.Target} stopped part-way: putting back {marker.Backup}, then updating again");
        // Returning true tells MigrateAsync not to take a new pre-upgrade backup of the restored
        // file.
        await backup.PutBackBeforeUpgradeAsync(marker);
        return true;
    }

    /// <summary>
    /// A stop during a migration can leave the migrations lock taken with nothing to release it.
    /// After a stop nothing is writing this file, so the lock table is emptied.
    /// </summary>
    static async Task ClearStaleMigrationLockAsync(PrilarexDb db, Action<string>? log)
    {
        // The lock table is looked up first because deleting from a table that is missing would
        // fail.
        var stale = await db.Database.SqlQueryRaw<int>(
            "SELECT COUNT(*) AS \"Value\" FROM sqlite_master WHERE type = 'table' AND name = '__EFMigrationsLock'")
            .SingleAsync();
        if (stale == 0) return; // a file that is only being made has no table yet
        // Deleting every row is acceptable only because the file is held and no other copy is
        // migrating it.
        if (await db.Database.ExecuteSqlRawAsync("DELETE FROM \"__EFMigrationsLock\"") > 0)
            log?.Invoke("Removed the migration lock a stopped update left");
    }

    /// <summary>Whether this computer already has a shop in it, so the first-run setup screen
    /// or the sign-in screen is shown.</summary>
    public virtual async Task<bool> IsInitialisedAsync()
    {
        await using var db = Dbs.Create();
        return await db.Stores.AnyAsync();
    }

    /// <summary>Check the first-run form before the shop is made. <exception cref="PrilarexException"></exception></summary>
    public static void Check(StoreSetupRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Name))
            throw new PrilarexException("Enter the shop name.", "Name");
        // The same rule as creating a user, so the owner's passphrase can be a phrase.
        var problem = CredentialPolicy.Problem(UserRole.Owner, r.OwnerPin, r.OwnerUsername);
        if (problem != null) throw new PrilarexException(problem, "Pin");
        // An empty GSTIN is allowed; otherwise only the length is checked here.
        if (r.Gstin != "" && r.Gstin.Length != 15)
            throw new PrilarexException("GSTIN must have 15 characters.", "Gstin");
    }

    /// <summary>Create the shop, this installation and its owner. <exception cref="PrilarexException"></exception></summary>
    public virtual async Task<Session> InitialiseAsync(StoreSetupRequest r)
    {
        Check(r);
        await using var db = Dbs.Create();
        // The check and all inserts are one transaction.
        await using var tx = await db.Database.BeginTransactionAsync();
        try
        {
            // Checked inside the transaction so two setups cannot both find an empty database and
            // both create a shop.
            if (await db.Stores.AnyAsync())
                throw new PrilarexException("This computer is already set up.");

            var now = Clock.UtcNow;
            // With no state code given, it comes from the GSTIN's first two characters; neither
            // given leaves it empty.
            var store = new Store
            {
                Id = r.StoreId ?? Guid.CreateVersion7(), Code = r.Code.Trim().ToUpperInvariant(),
                Name = r.Name.Trim(), Address = r.Address, Phone = r.Phone,
                Gstin = r.Gstin.ToUpperInvariant(),
                StateCode = r.StateCode != "" ? r.StateCode
                          : (r.Gstin.Length >= 2 ? r.Gstin[..2] : ""),
                Regime = r.Regime,
                PriceMode = r.PriceMode,
                IsDemo = r.IsDemo,
                CreatedAt = now
            };
            var inst = new Installation
            {
                Id = r.InstallationId ?? Guid.CreateVersion7(), StoreId = store.Id,
                DeviceName = r.DeviceName,
                Epoch = 1, CreatedAt = now
            };
            var owner = new User
            {
                Id = Guid.CreateVersion7(), StoreId = store.Id, Name = r.OwnerName,
                Username = r.OwnerUsername.Trim().ToLowerInvariant(),
                Role = UserRole.Owner,
                SecretHash = Secrets.Hash(r.OwnerPin), CreatedAt = now
            };
            db.Stores.Add(store);
            db.Installations.Add(inst);
            db.Users.Add(owner);

            // The system accounts
            foreach (var (code, name, type) in Acc.All)
                db.Accounts.Add(new Account
                {
                    Id = Guid.CreateVersion7(),
                    Code = code,
                    Name = name,
                    Type = type,
                    IsSystem = true
                });

            // The installation id setting is what ResendCustomerNumbersOnceAsync and other readers
            // use to find this installation.
            db.Settings.Add(new Setting { Key = "installation.id", Value = inst.Id.ToString() });
            // A new shop has no parties to send again.
            db.Settings.Add(new Setting { Key = CustomerNumbersKey, Value = now.ToString("O") });
            // Policy is stored as JSON in the settings
            db.Settings.Add(new Setting
            {
                Key = "policy",
                Value = System.Text.Json.JsonSerializer.Serialize(
                    SettingsStore.NewShop(), Prilarex.Core.Json.Options)
            });

            db.AuditLogs.Add(new AuditLog
            {
                StoreId = store.Id, At = now, UserId = owner.Id,
                Action = "store.setup", EntityType = "Store", EntityId = store.Id,
                Details = store.Name
            });
            var seq = await PostingScope.NextOutboxSeqAsync(db);
            // The store's first event carries version 1, matching the single store.setup audit row
            // that StoreVersionAsync counts.
            db.Outbox.Add(new OutboxEvent
            {
                Seq = seq, EventId = Guid.CreateVersion7(), Epoch = 1,
                StoreId = store.Id, InstallationId = inst.Id,
                EntityType = "Store", EntityId = store.Id, EntityVersion = 1,
                EventType = "store.updated", CreatedAt = now,
                PayloadJson = System.Text.Json.JsonSerializer.Serialize(
                    Snapshots.Store(store), Prilarex.Core.Json.Options)
            });

            await db.SaveChangesAsync();
            // The chart seed runs after the first save so it finds the system accounts just added,
            // and it is still inside the transaction so a failure also undoes it.
            await ChartSeed.EnsureAsync(db);
            await tx.CommitAsync();
            return new Session
            {
                StoreId = store.Id, InstallationId = inst.Id, UserId = owner.Id,
                Role = UserRole.Owner, UserName = owner.Username
            };
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>The store and installation for this computer.</summary>
    public virtual async Task<(Store Store, Installation Installation)> ContextAsync()
    {
        await using var db = Dbs.Create();
        // SingleAsync throws when the store is missing or there are two of them, which keeps to
        // one installation per database.
        var store = await db.Stores.AsNoTracking().SingleAsync();
        var inst = await db.Installations.AsNoTracking().SingleAsync();
        return (store, inst);
    }

    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(5);

    /// <summary>Sign in. <exception cref="PrilarexException"></exception></summary>
    public virtual Task<Session> SignInAsync(string username, string pin) =>
        SignInCoreAsync(username, pin, "signin", OperatorLog.ThisPc);

    /// <summary>Check a user name and PIN the same way sign-in does (lockout and all) without signing
    /// anyone in. <exception cref="PrilarexException">A wrong name or PIN.</exception></summary>
    async Task<(User, Installation)> CheckSecretAsync(
        PrilarexDb db, string username, string pin, string computer = "",
        string failed = "signin.failed")
    {
        // Missing user and wrong PIN give the same message, so nothing is learned about
        // whether the name exists.
        var u = await db.Users.FirstOrDefaultAsync(x => x.Username == username.Trim().ToLower() && x.Active);
        var now = Clock.UtcNow;
        if (u == null)
            throw new PrilarexException("User or PIN is wrong. Try again.");
        // A locked account is refused before the PIN is checked, so guesses during the lock
        // neither count nor unlock it.
        if (u.LockedUntil is { } until && until > now)
            throw new PrilarexException($"Too many wrong PINs. Try again after {Counts.Of((long)Math.Ceiling((until - now).TotalMinutes), "minute")}, or ask the owner.");

        if (!Secrets.Verify(pin, u.SecretHash))
        {
            u.FailedAttempts++;
            // On the fifth wrong PIN the lock is set and the count goes back to zero, so after the
            // lock ends five more tries are allowed.
            if (u.FailedAttempts >= MaxFailedAttempts)
            {
                u.LockedUntil = now + LockoutDuration;
                u.FailedAttempts = 0;
            }
            db.AuditLogs.Add(new AuditLog
            {
                StoreId = u.StoreId, At = now, UserId = u.Id,
                Action = failed, EntityType = "User", EntityId = u.Id,
                Details = OperatorLog.Computer(computer)
            });
            // Saved before throwing, since the caller never reaches its own save on failure.
            await db.SaveChangesAsync();
            throw new PrilarexException("User or PIN is wrong. Try again.");
        }

        // These changes are only tracked; the caller's SaveChangesAsync stores them together with
        // its own audit row.
        u.FailedAttempts = 0;
        u.LockedUntil = null;
        // A hash made with older settings is remade with the secret the person just proved.
        if (Secrets.NeedsRehash(u.SecretHash)) u.SecretHash = Secrets.Hash(pin);
        var inst = await db.Installations.AsNoTracking().SingleAsync();
        return (u, inst);
    }

    /// <summary>Prove an owner's password for a named action, without signing anyone in.
    /// A wrong password is counted and locks the account like any other; every attempt is
    /// written to the record.</summary>
    public virtual async Task<Session> VerifyOwnerAsync(string username, string secret, string action)
    {
        await using var db = Dbs.Create();
        var (u, inst) = await CheckSecretAsync(db, username, secret);
        // The role check comes after the save below, so a non-owner's correct password is still
        // recorded before it is refused.
        var session = SessionFor(u, inst, secret);
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = u.StoreId, At = Clock.UtcNow, UserId = u.Id,
            Action = "owner.verify", EntityType = "User", EntityId = u.Id,
            Details = action
        });
        await db.SaveChangesAsync();
        RequireRole(session, UserRole.Owner, action);
        return session;
    }

    /// <summary>Create a user: owner only. <exception cref="PrilarexException"></exception></summary>
    public virtual async Task<Guid> AddUserAsync(Session s, string name, string username,
        string pin, UserRole role)
    {
        RequireRole(s, UserRole.Owner, "Managing users");
        if (username.Trim() == "") throw new PrilarexException("Type the user name: the name this person signs in with.", "Username");
        // The same policy everywhere a passphrase is set.
        var problem = CredentialPolicy.Problem(role, pin, username);
        if (problem != null) throw new PrilarexException(problem, "Pin");
        await using var db = Dbs.Create();
        var uname = username.Trim().ToLowerInvariant();
        // Names are compared after trim and lower-casing, the same form sign-in looks them up
        // with; inactive users also keep their names.
        if (await db.Users.AnyAsync(u => u.Username == uname))
            throw new PrilarexException("That user name is taken.");
        var u = new User
        {
            Id = Guid.CreateVersion7(),
            StoreId = s.StoreId,
            Name = name,
            Username = uname,
            Role = role,
            SecretHash = Secrets.Hash(pin),
            CreatedAt = Clock.UtcNow
        };
        db.Users.Add(u);
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = s.StoreId, At = Clock.UtcNow, UserId = s.UserId,
            Action = "user.add", EntityType = "User", EntityId = u.Id,
            Details = $"{uname} role={role}"
        });
        await db.SaveChangesAsync();
        return u.Id;
    }

    /// <summary>Owner sets a new PIN for a different user; the owner's own goes through <see cref="ChangeOwnSecretAsync"/>. <exception cref="PrilarexException"></exception></summary>
    public virtual async Task ChangePinAsync(Session s, Guid userId, string newPin)
    {
        // Checked before the role so owners are sent to the path that needs their current secret.
        if (s.UserId == userId)
            throw new PrilarexException("To change your own PIN or passphrase, enter the current one (Change my passphrase).");
        RequireRole(s, UserRole.Owner, "Changing another user's PIN");
        await using var db = Dbs.Create();
        var u = await db.Users.FindAsync(userId) ?? throw new PrilarexException("User not found.");
        // A new PIN meets the same rule as any other.
        var problem = CredentialPolicy.Problem(u.Role, newPin, u.Username);
        if (problem != null) throw new PrilarexException(problem, "Pin");
        u.SecretHash = Secrets.Hash(newPin);
        // A new PIN set by the owner also lifts any lockout.
        u.FailedAttempts = 0; u.LockedUntil = null;
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = s.StoreId, At = Clock.UtcNow, UserId = s.UserId,
            Action = "user.pin", EntityType = "User", EntityId = userId
        });
        await db.SaveChangesAsync();
    }

    /// <summary>Every user must prove the current PIN to change it and may not pick the
    /// current one again.</summary>
    public virtual async Task<Session> ChangeOwnSecretAsync(Session s, string current, string newSecret)
    {
        await using var db = Dbs.Create();
        var who = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == s.UserId)
            ?? throw new PrilarexException("User not found.");
        // Proving the current secret goes through the sign-in check, so wrong guesses here count
        // toward lockout.
        var (u, inst) = await CheckSecretAsync(db, who.Username, current);
        var weak = CredentialPolicy.Problem(u.Role, newSecret, u.Username);
        // Saved before throwing so the reset counter and any rehash from the successful check are
        // kept.
        if (weak != null) { await db.SaveChangesAsync(); throw new PrilarexException(weak, "Pin"); }
        if (newSecret == current)
        {
            await db.SaveChangesAsync();
            throw new PrilarexException("Choose a new passphrase, different from the current one.", "Pin");
        }
        u.SecretHash = Secrets.Hash(newSecret);
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = u.StoreId, At = Clock.UtcNow, UserId = u.Id,
            Action = "user.pin.self", EntityType = "User", EntityId = u.Id
        });
        await db.SaveChangesAsync();
        return SessionFor(u, inst, newSecret);
    }

    /// <summary>Reset from the local Windows admin group, bypassing the role checks: the Windows
    /// account holding the shop's file is the stronger access. Returns the throwaway code to read
    /// to the person.</summary>
    public virtual async Task<string> AdminResetAsync(string username, string windowsAccount)
    {
        await using var db = Dbs.Create();
        var u = await db.Users.FirstOrDefaultAsync(x => x.Username == username.Trim().ToLower() && x.Active)
            ?? throw new PrilarexException("No active user with that name.");
        // Eight decimal digits from the cryptographic generator, with leading zeros kept.
        var code = new string(Enumerable.Range(0, 8).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))).ToArray());
        u.SecretHash = Secrets.Hash(code);
        u.FailedAttempts = 0; u.LockedUntil = null;
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = u.StoreId, At = Clock.UtcNow, UserId = u.Id,
            Action = "user.reset-by-admin", EntityType = "User", EntityId = u.Id,
            Details = $"by Windows account {windowsAccount}"
        });
        await db.SaveChangesAsync();
        return code;
    }

    /// <summary>
    /// Users are deactivated and never deleted, so audit rows and documents keep their user ids.
    /// </summary>
    public virtual async Task DeactivateUserAsync(Session s, Guid userId)
    {
        RequireRole(s, UserRole.Owner, "Removing a user");
        if (userId == s.UserId)
            throw new PrilarexException("You cannot remove yourself. Another owner must do it.");
        await using var db = Dbs.Create();
        var u = await db.Users.FindAsync(userId) ?? throw new PrilarexException("User not found.");
        // Counts active owners including this one, so the last active owner cannot be removed.
        if (u.Role == UserRole.Owner &&
            await db.Users.CountAsync(x => x.Role == UserRole.Owner && x.Active) <= 1)
            throw new PrilarexException("The shop must keep at least one owner.");
        u.Active = false;
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = s.StoreId, At = Clock.UtcNow, UserId = s.UserId,
            Action = "user.remove", EntityType = "User", EntityId = userId, Details = u.Username
        });
        await db.SaveChangesAsync();
    }

    // This shop's change count: how many times the store record has been set up or changed.
    internal static Task<long> StoreVersionAsync(PrilarexDb db) =>
        db.AuditLogs.LongCountAsync(a => a.EntityType == "Store"
            && (a.Action == "store.setup" || a.Action == "store.update"));

    /// <summary>Change the store's own details. Owner only. Records what changed and sends
    /// the store to sync; nothing is written when nothing changed.</summary>
    /// <exception cref="PrilarexException"></exception>
    public virtual async Task<Store> UpdateShopAsync(Session s, ShopDetails e)
    {
        RequireRole(s, UserRole.Owner, "Changing the shop's details");
        var name = e.Name.Trim();
        if (name == "") throw new PrilarexException("Enter the shop name.", "Name");
        var gstin = e.Gstin.Trim().ToUpperInvariant();
        var state = e.StateCode.Trim();
        if (Gst.Problem(e.Regime, gstin, state) is (var bad, var field))
            throw new PrilarexException(bad, field);
        // The state is the GSTIN's first two characters when there is one, so the two cannot
        // disagree.
        if (gstin != "") state = gstin[..2];

        await using var db = Dbs.Create();
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var store = await db.Stores.SingleAsync();
        var changes = new List<string>();
        if (store.Name != name) changes.Add($"name: {store.Name} → {name}");
        if (store.Address != e.Address.Trim()) changes.Add("address");
        if (store.Phone != e.Phone.Trim()) changes.Add("phone");
        if (store.Regime != e.Regime) changes.Add($"GST registration: {store.Regime} → {e.Regime}");
        if (store.Gstin != gstin) changes.Add($"GSTIN: {(store.Gstin == "" ? "none" : store.Gstin)} → {(gstin == "" ? "none" : gstin)}");
        if (store.StateCode != state) changes.Add($"state code: {store.StateCode} → {state}");
        // Returning before the version is read keeps the store version equal to the number of real
        // changes.
        if (changes.Count == 0) return store; // Save with nothing changed writes no rows.

        // The version is read before the audit row below is added, so it is the count of earlier
        // setups and updates plus one.
        var version = await StoreVersionAsync(db) + 1;
        store.Name = name; store.Address = e.Address.Trim(); store.Phone = e.Phone.Trim();
        store.Regime = e.Regime; store.Gstin = gstin; store.StateCode = state;
        scope.Audit("store.update", "Store", store.Id, string.Join("; ", changes));
        scope.Emit("Store", store.Id, version, "store.updated", Snapshots.Store(store));
        await scope.CommitAsync();
        return store;
    }

    /// <summary>The date postings are frozen up to, or nothing when nothing is frozen.</summary>
    public virtual async Task<DateOnly?> FrozenUpToAsync()
    {
        await using var db = Dbs.Create();
        return await FreezeData.UpToAsync(db);
    }

    /// <summary>Set or clear the date postings are frozen up to. Owner only. Moving it is
    /// recorded; an unchanged date writes nothing.</summary>
    /// <exception cref="PrilarexException"></exception>
    public virtual async Task FreezeDataAsync(Session s, DateOnly? upTo)
    {
        RequireRole(s, UserRole.Owner, "Freeze Data");
        await using var db = Dbs.Create();
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var store = await ServiceBase.StoreAsync(db, s.StoreId);
        // The frozen range must end before today, so that today's bills can still be made.
        var today = FinancialYear.Today(Clock, store.TimeZone);
        // With no date given, clearing is always allowed; a date must be at most yesterday in the
        // shop's time zone.
        if (upTo is { } end && end >= today)
            throw new PrilarexException($"Freeze Data must be before today ({FreezeData.Show(today)}), so that today's bills can be made. Choose {FreezeData.Show(today.AddDays(-1))} or earlier.", "UpTo");
        var was = await FreezeData.UpToAsync(db);
        // Equal dates, or both empty, write neither the setting nor an audit row.
        if (was == upTo) return;
        await SettingsStore.SetAsync(db, "freeze.upto",
            upTo is { } d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");
        scope.Audit("freeze.data", "Store", s.StoreId,
            $"Freeze Data: {FreezeData.Words(was)} → {FreezeData.Words(upTo)} by {s.UserName}");
        await scope.CommitAsync();
    }

    /// <summary>The shop's licence details, read from the stored policy.</summary>
    public virtual async Task<ShopLicences> ShopLicencesAsync()
    {
        await using var db = Dbs.Create();
        return ShopLicences.Of(await SettingsStore.LoadPolicyAsync(db));
    }

    /// <summary>Save the shop's licence details into the policy; the rest of the policy stays.
    /// One record naming what changed, none when nothing did.</summary>
    /// <exception cref="PrilarexException"></exception>
    public virtual async Task<ShopLicences> SaveShopLicencesAsync(Session s, ShopLicences l)
    {
        RequireRole(s, UserRole.Owner, "Changing the shop's details");
        var now = ShopLicences.Checked(l);
        await using var db = Dbs.Create();
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var p = await SettingsStore.LoadPolicyAsync(db);
        var was = ShopLicences.Of(p);
        // Compared after ShopLicences.Checked, so input that differs only in ways Checked removes
        // counts as no change.
        if (was == now) return now;
        now.ApplyTo(p);
        await SettingsStore.SavePolicyAsync(db, p);
        scope.Audit("shop.licences", "Store", s.StoreId,
            ShopLicences.Changes(was, now) + " by " + s.UserName);
        await scope.CommitAsync();
        return now;
    }

    /// <summary>Save the shop policy. Owner only. Names what changed.
    /// <exception cref="PrilarexException"></exception></summary>
    public virtual async Task SavePolicyAsync(Session s, StorePolicy p)
    {
        RequireRole(s, UserRole.Owner, "Changing shop settings");
        BankDetails.Check(p);
        await using var db = Dbs.Create();
        var before = await SettingsStore.LoadPolicyAsync(db);
        // The licence details are kept as they were; they are saved on their own screen.
        ShopLicences.Of(before).ApplyTo(p);
        await SettingsStore.SavePolicyAsync(db, p);
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = s.StoreId, At = Clock.UtcNow, UserId = s.UserId,
            Action = "settings.change", EntityType = "Store", EntityId = s.StoreId,
            Details = AuditWords.PolicyChanges(before, p)
        });
        await db.SaveChangesAsync();
    }
}
