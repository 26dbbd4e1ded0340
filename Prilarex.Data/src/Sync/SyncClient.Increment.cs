/*
 * Builds the next online-backup increment from the local database, covering every outbox move
 * after the last sent sequence in the given state. Each move becomes an event with its JSON
 * payload, and a posted bill with no stored payload is read back from its document. Alongside the
 * events it gathers side tables: the full user, scheme, category, group and ledger lists, settings
 * changes, audit and drawer rows past the last sent ids, and delivery orders tied to this batch.
 * The new audit and drawer marks and the setting values come back beside the increment for the
 * caller to record.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Sync;

public sealed partial class SyncClient
{
    /// <summary>Packs every move made after <paramref name="state"/> into one
    /// increment measured at <paramref name="now"/>, with the tables that ride
    /// along with it. Null when this computer has changed nothing since.</summary>
    static async Task<IncrementMade?> IncrementOfAsync(DbFactory dbs, OnlineBackupState state, DateTime now, CancellationToken ct)
    {
        await using var db = dbs.Create();

        var shop = await db.Stores.AsNoTracking().SingleAsync(ct);       // one row: the GSTIN the file is kept under
        // SingleAsync throws unless the table holds exactly one row; the installation supplies the
        // id and epoch stamped on the increment.
        var inst = await db.Installations.AsNoTracking().SingleAsync(ct);
        // Strictly after state.Seq and sorted, so log[^1] holds the highest sequence in the batch.
        var log = await db.Outbox.AsNoTracking()
            .Where(o => o.Seq > state.Seq)
            .OrderBy(o => o.Seq).ToListAsync(ct);

        // Nothing to send when this computer has changed nothing.
        if (log.Count == 0)
            return null;

        var events = new List<IncrementEvent>(log.Count);
        // Any move whose payload cannot be rebuilt throws, so the whole increment fails rather
        // than going out with a gap.
        foreach (var o in log)
        {
            // A move stored without its payload can only be a posted bill,
            // whose body is read back from the document itself.
            var payload = o.PayloadJson != ""
                ? o.PayloadJson
                : o.EventType == "document.posted" && await DocumentPayloadAsync(dbs, o.EntityId, ct) is { } body
                    ? body
                    : throw new PrilarexException($"Change #{o.Seq} is no longer on this computer in full. Call Melrotro support.");

            // An invalid stored payload makes Deserialize throw and stops the increment.
            events.Add(new IncrementEvent(o.Seq, o.Epoch, o.EventId, o.EntityType, o.EntityId,
                o.EntityVersion, o.EventType, Utc(o.CreatedAt), JsonSerializer.Deserialize<JsonElement>(payload)));
        }

        // Settings are judged against the state from the whole table; values travels outside the
        // tables, in IncrementMade.
        var (values, settings, dropped) = SettingsSince(await db.Settings.AsNoTracking().ToListAsync(ct), state);

        // Only ids past the last sent marks, in order, so the last row of each list is the new
        // mark.
        var audit = await db.AuditLogs.AsNoTracking().Where(a => a.Id > state.AuditId).OrderBy(a => a.Id).ToListAsync(ct);
        var puts  = await db.DrawerEvents.AsNoTracking().Where(d => d.Id > state.DrawerId).OrderBy(d => d.Id).ToListAsync(ct);
        var docIds      = log.Where(o => o.EventType == "document.posted").Select(o => o.EntityId).ToList();
        var deliveryIds = log.Where(o => o.EventType == "delivery.updated").Select(o => o.EntityId).ToList();
        // Posted documents that point to an original add the original's id, so deliveries attached
        // to the original also ride along; the query is skipped when no bill was posted.
        var originalIds = docIds.Count == 0
            ? new List<Guid>()
            : await db.Documents.AsNoTracking().Where(d => docIds.Contains(d.Id) && d.OriginalDocId != null)
                .Select(d => d.OriginalDocId!.Value).ToListAsync(ct);
        // Orders matching a posted document, its original or an updated delivery; skipped when the
        // batch has neither kind of move.
        var settled = docIds.Count + deliveryIds.Count == 0
            ? new List<DeliveryOrder>()
            : await db.DeliveryOrders.AsNoTracking().Where(d => docIds.Contains(d.DocumentId) || originalIds.Contains(d.DocumentId) || deliveryIds.Contains(d.Id)).ToListAsync(ct);
        // Users go in full every time, with secret hash and lockout state, not only the changed
        // ones.
        IReadOnlyList<IncrementUser> who = [.. (await db.Users.AsNoTracking().ToListAsync(ct)).Select(u => new IncrementUser(u.Id, u.Name, u.Username, u.Role.ToString(), u.SecretHash, u.Active, u.FailedAttempts, u.LockedUntil, u.CreatedAt))];
        IReadOnlyList<IncrementScheme> schemes = [.. (await db.Schemes.AsNoTracking().ToListAsync(ct)).Select(x => new IncrementScheme(x.Id, x.ProductId, x.BuyQty, x.FreeQty, x.From, x.To, x.Active))];
        IReadOnlyList<IncrementCategory> cat = [.. (await db.Categories.AsNoTracking().ToListAsync(ct)).Select(x => new IncrementCategory(x.Id, x.Name))];
        IReadOnlyList<IncrementAudit> audits = [.. audit.Select(a => new IncrementAudit(a.Id, a.At, a.UserId, a.Action, a.EntityType, a.EntityId, a.Details))];
        IReadOnlyList<IncrementDrawer> drawer = [.. puts.Select(d => new IncrementDrawer(d.Id, d.At, d.UserId, d.Reason, d.DocumentId, d.Succeeded))];
        IReadOnlyList<IncrementDelivery> deliveries = [.. settled.Select(d => new IncrementDelivery(d.Id, d.DocumentId, d.Address, d.Phone, d.Status.ToString(), d.AssignedTo, d.Notes, d.UpdatedAt))];
        // With no new rows the previous mark is kept, so it never moves backwards.
        var lastAuditId = audit.Count > 0 ? audit[^1].Id : state.AuditId;
        var lastDrawerId = puts.Count > 0 ? puts[^1].Id : state.DrawerId;
        // The shop's own row rides only when its profile was changed.
        IncrementShop? store = log.Any(o => o.EventType == "store.updated")
            ? new IncrementShop(shop.Name, shop.Address, shop.Phone, shop.Gstin, shop.StateCode, shop.Regime.ToString())
            : null;
        // The whole chart of groups and ledgers is sent with every increment.
        IReadOnlyList<IncrementGroup> coa = [.. (await db.AccountGroups.AsNoTracking().ToListAsync(ct)).Select(g => new IncrementGroup(g.Id, g.Code, g.Name, g.ParentId, g.Nature.ToString(), g.Direct, g.IsSystem, g.Sort))];
        IReadOnlyList<IncrementLedger> led = [.. (await db.Accounts.AsNoTracking().ToListAsync(ct)).Select(a => new IncrementLedger(a.Id, a.Code, a.Name, a.Type.ToString(), a.IsSystem, a.GroupId, a.Alias, a.BankAccountNo, a.Ifsc, a.BankBranch))];
        var rows = await BackupCoverage.RowsAsync(db, RowScope.Of(state.AuditId, log), ct);
        var tables = new IncrementTables(who, settings, schemes, cat, audits, drawer, dropped, deliveries, store, coa, led, rows);

        // The range runs from state.Seq + 1 to the last logged sequence, e.g. state.Seq 40 with
        // moves 41 to 45 gives 41 to 45.
        return new IncrementMade(
            new OnlineIncrement(shop.Id, state.VersionId.Value, inst.Epoch, state.Seq + 1, log[^1].Seq, now, events, tables),
            inst.Id, lastAuditId, lastDrawerId, values);
    }
}
