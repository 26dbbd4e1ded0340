/*
 * Replays encrypted online backup increments into a local shop database file and then brings its
 * sidecar manifest up to date. OpenAsync opens one increment with the recovery key and checks it
 * against its own manifest. ApplyAsync takes the opened increments in ascending sequence order,
 * and each must start right after the local outbox's highest sequence or the previous increment.
 * For each increment it writes reference tables, hands the events to RecoveryApplier, then writes
 * the remaining tables and the outbox rows. Finally it leaves WAL mode, verifies the file, and
 * rewrites the manifest with the new hash, size and last sequence.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.Sqlite;
using Prilarex.Core;
using Prilarex.Data.Services;
using Prilarex.Core.Sync;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;

namespace Prilarex.Data.Sync;

public static class OnlineReplay
{
    /// <summary>
    /// Message thrown by every identity, sequence and verification check below, so callers see one
    /// text whatever the cause.
    /// </summary>
    public const string Damaged = "This online backup is damaged. Choose an older one, or ask Melrotro support.";

    public static async Task<OnlineIncrement> OpenAsync(string file, string recoveryKey)
    {
        var (manifest, payload) = await BackupCrypto.OpenIncrementAsync(file, recoveryKey);
        OnlineIncrement inc;
        try
        {
            inc = JsonSerializer.Deserialize<OnlineIncrement>(payload, Json.Options);
        }
        catch (JsonException)
        {
            inc = null;
        }
        // The increment must match its manifest's store, epoch and last sequence, and its events
        // must be non-empty with endpoints equal to FromSeq and ToSeq; e.g. manifest LastOutboxSeq
        // 120, FromSeq 101, events 101…120 passes, but a last event of 119 fails.
        if (inc is null || inc.Tables is null
            || inc.Events is null || inc.Events.Count == 0
            || inc.StoreId != manifest.StoreId
            || inc.Epoch != manifest.Epoch
            || inc.ToSeq != manifest.LastOutboxSeq
            || inc.FromSeq > inc.ToSeq
            || inc.Events[0].Seq != inc.FromSeq
            || inc.Events[^1].Seq != inc.ToSeq)
        {
            throw new PrilarexException(Damaged);
        }
        return inc;
    }

    /// <summary>
    /// An empty list returns before the database or manifest is opened.
    /// </summary>
    public static async Task ApplyAsync(
        string shopFile, IReadOnlyList<OnlineIncrement> increments,
        CancellationToken ct = default)
    {
        if (increments.Count == 0) return;
        DbFactory dbs = new(shopFile);
        Guid storeId, instId;
        long beforeMax;
        await using (PrilarexDb d = dbs.Create())
        {
            // Migrations compiled into this build; any applied migration outside this set means a
            // newer build wrote the file, so the method refuses before any write.
            HashSet<string> known = d.Database.GetMigrations().ToHashSet(); // the build
            string newer = (await d.Database.GetAppliedMigrationsAsync(ct))
                .FirstOrDefault(m => !known.Contains(m));
            if (newer != null)
                throw new PrilarexException("This shop's data was saved by a " +
                    "newer version of Melrotro Prilarex (" + newer + "). Install that " +
                    "version or newer; nothing has been changed.");
            if ((await d.Database.GetPendingMigrationsAsync(ct)).Any())
                await d.Database.MigrateAsync(ct);
            // SingleAsync throws unless exactly one Installation row exists.
            Installation inst = await d.Installations.AsNoTracking().SingleAsync(ct);
            storeId = inst.StoreId;
            instId = inst.Id;
            // Highest local outbox sequence, or 0 when the outbox is empty; the first increment
            // must continue from it.
            beforeMax = await d.Outbox.MaxAsync(o => (long?)o.Seq, ct) ?? 0;
            // Store and epoch are checked for every increment before any of them is applied.
            if (increments.Any(i => i.StoreId != storeId
                    || i.Epoch != inst.Epoch))
                throw new PrilarexException(Damaged);
        }

        foreach (OnlineIncrement inc in increments)
        {
            // Example: local max 100 means the first increment needs FromSeq 101; if it ends at
            // 150, the next must start at 151. Increments already processed in this loop are not
            // rolled back when a later one fails here.
            if (inc.FromSeq != beforeMax + 1) throw new PrilarexException(Damaged);
            // Reference tables go in before the events, and the other tables after, because
            // schemes and deliveries are skipped unless their product or document already exists
            // locally.
            await TablesBeforeAsync(dbs, storeId, inc.Tables, ct);
            // Only events whose payload is a JSON object are replayed, but TablesAfterAsync still
            // records every event in the outbox.
            await RecoveryApplier.ApplyAsync(
                dbs,
                [
                    .. inc.Events
                        .Where(e => e.Payload.ValueKind == JsonValueKind.Object)
                        .Select(e => new RecoveredEvent(e.Epoch, e.Seq, e.EventId,
                            e.EventType, e.EntityId, e.CreatedAt, e.Payload))
                ],
                replayed: true, ct);
            await TablesAfterAsync(dbs, storeId, instId, inc, ct);
            beforeMax = inc.ToSeq;
        }

        // Pools are cleared so no pooled connection keeps the file open. Switching journal_mode to
        // DELETE on a fresh unpooled connection moves any WAL content into the main file before it
        // is verified and hashed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        using (SqliteConnection c = new(new SqliteConnectionStringBuilder {
            DataSource = shopFile, Pooling = false }.ToString()))
        {
            c.Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=DELETE;";
            cmd.ExecuteNonQuery();
        }
        // On failure the manifest is left as it was.
        if (!BackupService.Verify(shopFile))
            throw new PrilarexException(Damaged);

        // The manifest sits beside the shop file as "<shopFile>.json". A JSON null deserializes to
        // null and is reported as Damaged.
        string manifestFile = shopFile + ".json";
        string text = await File.ReadAllTextAsync(manifestFile, ct);
        BackupManifest current =
            JsonSerializer.Deserialize<BackupManifest>(text, Json.Options)
            ?? throw new PrilarexException(Damaged);
        string shaHex;
        // Hashing runs after the journal switch, so the digest covers the bytes actually on disk.
        await using (FileStream s = File.OpenRead(shopFile))
            shaHex = Convert.ToHexString(await SHA256.HashDataAsync(s, ct));
        // `with` keeps every other manifest field and replaces only the time of the last
        // increment, the final sequence, the uppercase hex hash and the file size.
        BackupManifest advanced = current with {
            TakenAt = increments[^1].TakenAt,
            LastOutboxSeq = beforeMax,
            Sha256 = shaHex,
            Bytes = new FileInfo(shopFile).Length };
        await File.WriteAllTextAsync(manifestFile,
            JsonSerializer.Serialize(advanced, Json.Options), ct);
    }

    /// <summary>
    /// Everything runs in one transaction. SaveChanges after each row lets the later uniqueness
    /// queries see rows added earlier in the same pass.
    /// </summary>
    private static async Task TablesBeforeAsync(DbFactory dbs, Guid storeId,
        IncrementTables t, CancellationToken ct)
    {
        await using PrilarexDb db = dbs.Create();
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
        foreach (IncrementCategory c in t.Categories)
        {
            // taken means another id already holds this name. An existing row then keeps its old
            // name, and a new row is not added; e.g. local "Snacks" under id A blocks incoming
            // "Snacks" under id B.
            bool taken = await db.Categories.AnyAsync(
                e => e.Name == c.Name && e.Id != c.Id, ct);
            Category row = await db.Categories.FindAsync([c.Id], ct);
            if (row is not null) { if (!taken) row.Name = c.Name; }
            else if (!taken) db.Categories.Add(new Category { Id = c.Id,
                StoreId = storeId, Name = c.Name });
            await db.SaveChangesAsync(ct);
        }
        await LedgersAsync(db, t, ct);
        foreach (IncrementUser u in t.Users)
        {
            // Users with an unrecognised role string are skipped entirely.
            if (!Enum.TryParse(u.Role, out UserRole role)) continue;
            bool taken = await db.Users.AnyAsync(
                e => e.Username == u.Username && e.Id != u.Id, ct);
            User user = await db.Users.FindAsync([u.Id], ct);
            // A new user whose username clashes is skipped. An existing user still gets every
            // other field but keeps its current username.
            if (user is null && taken) continue;
            user ??= db.Users.Add(new User { Id = u.Id, StoreId = storeId }).Entity;
            if (!taken) user.Username = u.Username;
            user.Name = u.Name;
            user.Role = role;
            // The password hash and lockout state are copied verbatim from the increment.
            user.SecretHash = u.SecretHash;
            user.Active = u.Active;
            user.FailedAttempts = u.FailedAttempts;
            user.LockedUntil = u.LockedUntil;
            user.CreatedAt = u.CreatedAt;
            await db.SaveChangesAsync(ct);
        }
        await BackupCoverage.ApplyRowsAsync(db, t.Rows ?? [], before: true, ct);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    // Chart of accounts: the shop's own groups and ledgers, matched by natural
    // key. System rows already exist locally; a shop's own carry their Guid, so
    // an entry's FK lands on the same row everywhere. Groups go in passes so a
    // child waits for its parent.
    private static async Task LedgersAsync(PrilarexDb db, IncrementTables t, CancellationToken ct)
    {
        // Does nothing when neither groups nor ledgers are present.
        if (t.Groups is { Count: > 0 } || t.Ledgers is { Count: > 0 })
        {
            List<AccountGroup> have = await db.AccountGroups.ToListAsync(ct);
            Dictionary<Guid, Guid> ids = new();
            // ids maps an incoming group Guid to the local one and starts with the identity for
            // local groups, so parents that already exist resolve directly.
            foreach (AccountGroup e in have) ids[e.Id] = e.Id;
            // System groups are only mapped to the local row with the same Code; they are never
            // inserted or changed.
            foreach (IncrementGroup g in (t.Groups ?? []).Where(e => e.IsSystem))
            {
                AccountGroup row = have.FirstOrDefault(e => e.Code == g.Code);
                if (row is not null) ids[g.Id] = row.Id;
            }
            List<IncrementGroup> pending =
                [.. (t.Groups ?? []).Where(e => !e.IsSystem)];
            int pass = 0;
            // Each pass places the groups whose parent has resolved, for at most 16 passes. Groups
            // listed grandchild, child, parent need three passes. Groups whose parent never
            // resolves are dropped silently.
            while (pending.Count > 0 && pass++ < 16)
                foreach (IncrementGroup g in pending.ToList())
                {
                    if (g.ParentId is { } p && !ids.ContainsKey(p))
                        continue;
                    // A group is removed before its nature is parsed, so an unparseable group is
                    // dropped rather than retried. Its id never enters ids, so its children are
                    // dropped too.
                    pending.Remove(g);
                    if (!Enum.TryParse(g.Nature, out AccountType nature)) continue;
                    // Matched first by Id, then by Code.
                    AccountGroup row = have.FirstOrDefault(e => e.Id == g.Id)
                        ?? have.FirstOrDefault(e => e.Code == g.Code);
                    // With no Id or Code match, a name already used case-insensitively skips the
                    // group, and its children are dropped with it.
                    if (row is null && have.Any(e =>
                            string.Equals(e.Name, g.Name, StringComparison.OrdinalIgnoreCase)))
                        continue; // same name reached as a different code: keep, say nothing
                    if (row is null)
                    {
                        row = new AccountGroup { Id = g.Id, Code = g.Code };
                        db.AccountGroups.Add(row);
                        have.Add(row);
                    }
                    // A rename happens only when no other group uses that name, ignoring case.
                    if (!have.Any(e => e.Id != row.Id && string.Equals(e.Name, g.Name,
                            StringComparison.OrdinalIgnoreCase)))
                        row.Name = g.Name;
                    // The indexer cannot miss, because the parent check above let this group
                    // through only once its parent was in ids.
                    row.ParentId = g.ParentId is { } gp ? ids[gp] : null;
                    row.Nature = nature;
                    row.Direct = g.Direct;
                    row.Sort = g.Sort;
                    ids[g.Id] = row.Id;
                    await db.SaveChangesAsync(ct);
                }
            foreach (IncrementLedger l in t.Ledgers ?? [])
            {
                // Ledgers are matched by Id, then by Code. A new row is created only for a
                // non-system ledger with a parseable type, and existing system rows keep their
                // type.
                Account row = await db.Accounts.FirstOrDefaultAsync(e => e.Id == l.Id, ct)
                    ?? await db.Accounts.FirstOrDefaultAsync(e => e.Code == l.Code, ct);
                if (row is null)
                {
                    if (l.IsSystem || !Enum.TryParse(l.Type, out AccountType type)) continue;
                    row = db.Accounts.Add(new Account { Id = l.Id, Code = l.Code, Type = type }).Entity;
                }
                else if (!row.IsSystem && Enum.TryParse(l.Type, out AccountType t2))
                    row.Type = t2;
                row.Name = l.Name;
                row.Alias = l.Alias;
                row.BankAccountNo = l.BankAccountNo;
                row.Ifsc = l.Ifsc;
                row.BankBranch = l.BankBranch;
                // The group changes only when the incoming group was mapped; otherwise the row
                // keeps its current group.
                if (l.GroupId is { } gid && ids.TryGetValue(gid, out Guid g2))
                    row.GroupId = g2;
                await db.SaveChangesAsync(ct);
            }
        }
    }

    /// <summary>
    /// All writes here, including the outbox rows, commit together in one transaction.
    /// </summary>
    private static async Task TablesAfterAsync(DbFactory dbs,
        Guid storeId, Guid instId, OnlineIncrement inc, CancellationToken ct)
    {
        IncrementTables t = inc.Tables;
        await using PrilarexDb db = dbs.Create();
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
        // Only keys accepted by SyncClient.Carried are upserted or deleted; other settings stay
        // local.
        foreach (IncrementSetting s in t.Settings.Where(e => SyncClient.Carried(e.Key)))
        {
            Setting row = await db.Settings.FindAsync([s.Key], ct);
            if (row is not null) row.Value = s.Value;
            else db.Settings.Add(new Setting { Key = s.Key, Value = s.Value });
        }
        List<string> removed = (t.RemovedSettings ?? []).Where(SyncClient.Carried).ToList();
        if (removed.Count > 0)
            await db.Settings.Where(e => removed.Contains(e.Key)).ExecuteDeleteAsync(ct);
        foreach (IncrementScheme s in t.Schemes)
        {
            // A scheme whose product is not local is skipped.
            if (!await db.Products.AnyAsync(e => e.Id == s.ProductId, ct)) continue;
            Scheme row = await db.Schemes.FindAsync([s.Id], ct)
                ?? db.Schemes.Add(new Scheme { Id = s.Id, StoreId = storeId }).Entity;
            row.ProductId = s.ProductId;
            row.BuyQty = s.BuyQty;
            row.FreeQty = s.FreeQty;
            row.From = s.From;
            row.To = s.To;
            row.Active = s.Active;
        }
        // Audit and drawer entries are insert-only by Id; existing rows are never updated.
        foreach (IncrementAudit a in t.Audit)
            if (!await db.AuditLogs.AnyAsync(e => e.Id == a.Id, ct))
                db.AuditLogs.Add(new AuditLog { Id = a.Id, StoreId = storeId,
                    At = a.At, UserId = a.UserId, Action = a.Action,
                    EntityType = a.EntityType, EntityId = a.EntityId, Details = a.Details });
        foreach (IncrementDrawer d in t.Drawer)
            if (!await db.DrawerEvents.AnyAsync(e => e.Id == d.Id, ct))
                db.DrawerEvents.Add(new DrawerEvent { Id = d.Id, At = d.At,
                    UserId = d.UserId, Reason = d.Reason,
                    DocumentId = d.DocumentId, Succeeded = d.Succeeded });
        foreach (IncrementDelivery d in t.Deliveries ?? [])
        {
            // A delivery is skipped when its status is unrecognised or its document is missing. A
            // new delivery is also skipped when its document already has one under another id.
            if (!Enum.TryParse(d.Status, out DeliveryStatus status)) continue;
            if (!await db.Documents.AnyAsync(e => e.Id == d.DocumentId, ct)) continue;
            DeliveryOrder row = await db.DeliveryOrders.FindAsync([d.Id], ct);
            if (row is null)
            {
                if (await db.DeliveryOrders.AnyAsync(
                        e => e.DocumentId == d.DocumentId, ct)) continue;
                row = db.DeliveryOrders.Add(new DeliveryOrder {
                    Id = d.Id, DocumentId = d.DocumentId }).Entity;
            }
            row.Address = d.Address;
            row.Phone = d.Phone;
            row.Status = status;
            row.AssignedTo = d.AssignedTo;
            row.Notes = d.Notes;
            row.UpdatedAt = d.UpdatedAt;
        }
        // Shop details are optional. An unparseable regime leaves the current one in place.
        if (t.Shop is { } shop)
        {
            Store row = await db.Stores.SingleAsync(ct);
            row.Name = shop.Name;
            row.Address = shop.Address;
            row.Phone = shop.Phone;
            row.Gstin = shop.Gstin;
            row.StateCode = shop.StateCode;
            if (Enum.TryParse(shop.Regime, out TaxRegime regime)) row.Regime = regime;
        }
        // Pending changes are saved before the coverage rows are applied.
        await db.SaveChangesAsync(ct);
        await BackupCoverage.ApplyRowsAsync(db, t.Rows ?? [], before: false, ct);
        await db.SaveChangesAsync(ct);
        foreach (IncrementEvent ev in inc.Events)
        {
            // An event already present by sequence or event id is skipped, so reapplying an
            // increment adds no duplicates. New rows take the local installation id and start as
            // Pending.
            if (await db.Outbox.AnyAsync(o => o.Seq == ev.Seq || o.EventId == ev.EventId, ct))
                continue;
            db.Outbox.Add(new OutboxEvent
            {
                Seq = ev.Seq,
                EventId = ev.EventId,
                Epoch = ev.Epoch,
                StoreId = storeId,
                InstallationId = instId,
                EntityType = ev.EntityType,
                EntityId = ev.EntityId,
                EntityVersion = ev.EntityVersion,
                EventType = ev.EventType,
                PayloadJson = ev.Payload.GetRawText(),
                CreatedAt = ev.CreatedAt,
                Status = OutboxStatus.Pending
            });
        }
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }
}
