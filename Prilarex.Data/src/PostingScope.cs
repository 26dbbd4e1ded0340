using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;

namespace Prilarex.Data;

/// <summary>The single place that writes stock, money, counters and the outbox — together,
/// or not at all. Handlers build a scope, touch rows, emit events, CommitAsync.</summary>
public sealed class PostingScope : IAsyncDisposable
{
    /// <summary>The setting that marks this store's data as moved to the server. Once it is
    /// present, the single-PC store posts nothing.</summary>
    public const string MovedKey = "migration.state";
    public const string MovedMessage = "This shop's data has moved to the Melrotro Prilarex server. Use this computer as a counter of the server; nothing can be saved in the old single-PC data.";

    readonly IDbContextTransaction _tx;
    readonly Dictionary<string, Guid> _accounts;
    // Staged until CommitAsync, so an operation that later fails posts nothing.
    readonly List<(string Type, Guid Id, long Version, string Event, object Payload)> _events = [];
    // Lots of each product as this operation sees them — the ones this context added are not
    // queryable until after SaveChangesAsync.
    readonly Dictionary<Guid, List<Batch>> _mrpLots = [];

    public PrilarexDb Db { get; }
    public Session Session { get; }
    public IClock Clock { get; }
    public DateTime Now { get; }

    PostingScope(PrilarexDb db, Session s, IClock clock, IDbContextTransaction tx, Dictionary<string, Guid> accounts)
    {
        Db = db; Session = s; Clock = clock; _tx = tx; _accounts = accounts;
        Now = clock.UtcNow;
    }

    public static async Task<PostingScope> BeginAsync(PrilarexDb db, Session s, IClock clock)
    {
        // The SQLite store is checked before the transaction opens, so a moved store fails without
        // taking a write transaction; WriteLockAsync checks again inside it.
        if (!db.IsPostgres && await db.Settings.AsNoTracking().AnyAsync(x => x.Key == MovedKey))
            throw new PrilarexException(MovedMessage);
        var tx = await db.Database.BeginTransactionAsync();
        // No two posts may interleave.
        await WriteLockAsync(db);
        // The chart of accounts, read fresh for this operation.
        var accounts = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Code, a => a.Id);
        return new PostingScope(db, s, clock, tx, accounts);
    }

    /// <summary>Serialises postings: on PostgreSQL a transaction-scoped advisory lock; on the
    /// single-PC store, a refusal once its data has moved.</summary>
    public static async Task WriteLockAsync(PrilarexDb db)
    {
        // The advisory lock is transaction-scoped, so it is released on commit or rollback and
        // never has to be freed by hand.
        if (db.IsPostgres)
            await db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock(7312001)");
        else if (await db.Settings.AsNoTracking().AnyAsync(x => x.Key == MovedKey))
            throw new PrilarexException(MovedMessage);
    }

    /// <summary>The next outbox sequence: one past the highest written, 1 for an empty outbox.</summary>
    public static async Task<long> NextOutboxSeqAsync(PrilarexDb db)
        => (await db.Outbox.MaxAsync(o => (long?)o.Seq)) + 1 ?? 1;

    /// <summary>The migration marker stored in a SQLite file, or null when there is none —
    /// also for a missing, empty or unreadable file.</summary>
    public static string? MovedState(string sqlitePath)
    {
        // Nothing has ever been here.
        if (!File.Exists(sqlitePath) || new FileInfo(sqlitePath).Length == 0) return null;
        try
        {
            var cs = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                { DataSource = sqlitePath, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly, Pooling = false };
            using var c = new Microsoft.Data.Sqlite.SqliteConnection(cs.ToString());
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT Value FROM Settings WHERE Key = $k";
            cmd.Parameters.AddWithValue("$k", MovedKey);
            // This returns null when the Settings table has no marker row. A file without that
            // table throws a SqliteException, which is caught below.
            return cmd.ExecuteScalar() as string;
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { return null; }
    }

    public Guid Account(string code)
        => _accounts.TryGetValue(code, out var id) ? id : throw new InvalidOperationException($"Account {code} missing");

    /// <summary>A chart account that wasn't here when this scope loaded the chart. Recording it
    /// keeps Account() from throwing.</summary>
    internal void Know(string code, Guid id) => _accounts[code] = id;

    /// <summary>The store's policy, read through the same context that will post.</summary>
    public async Task<StorePolicy> PolicyAsync() => await SettingsStore.LoadPolicyAsync(Db);

    public async Task<(int Number, string DocNo, string Series)> NextNumberAsync(string series, string fy)
    {
        var epoch = await Db.Installations.Where(i => i.Id == Session.InstallationId)
            .Select(i => i.Epoch).SingleAsync();
        series = SeriesFor(series, epoch);
        var key = $"{series}|{fy}";
        var c = await Db.Counters.FindAsync(key);
        if (c == null)
        {
            c = new Counter { Key = key, Next = 1 };
            Db.Counters.Add(c);
        }
        // The counter is tracked by this context, so the incremented Next is saved with the rest
        // of the operation; a failed commit hands the same number out again. Numbers start at 1
        // per series and financial year.
        var n = c.Next++;
        return (n, DocNo(series, fy, n), series);
    }

    /// <summary>Each installation epoch past the first numbers in its own series, so documents
    /// from different epochs never share a number.</summary>
    public static string SeriesFor(string series, int epoch)
        => epoch <= 1 ? series : $"{series}-E{epoch}";

    /// <summary>Document numbering: <c>SI/1920/00041</c>.</summary>
    public static string DocNo(string series, string fy, int n)
        => $"{series}/{fy[2..4]}{fy[5..7]}/{n:D5}";

    /// <summary>The journal engine. Lines with neither debit nor credit are skipped; the rest
    /// must balance. Each line is netted to one side.</summary>
    public JournalEntry Journal(Document doc, string narration, IEnumerable<(string Account, Guid? PartyId, decimal Dr, decimal Cr)> lines, Guid? reversalOf = null)
    {
        var e = new JournalEntry
        {
            Id = Guid.CreateVersion7(),
            StoreId = doc.StoreId, DocumentId = doc.Id,
            BusinessDate = doc.BusinessDate, PostedAt = Now,
            Narration = narration, ReversalOfId = reversalOf,
        };
        foreach (var (account, party, dr, cr) in lines)
        {
            if (dr == 0 && cr == 0) continue;
            // Netting puts a line given as Dr 5 and Cr 2 on the books as Dr 3, and one given as Dr
            // 2 and Cr 5 as Cr 3, so no line carries both sides.
            var d = dr - cr;   // normalise to one side per leg
            e.Lines.Add(new JournalLine
            {
                Id = Guid.CreateVersion7(), EntryId = e.Id,
                AccountId = Account(account), PartyId = party,
                Debit = d < 0 ? 0 : d, Credit = d < 0 ? -d : 0,
            });
        }
        var debits = e.Lines.Sum(l => l.Debit);
        var credits = e.Lines.Sum(l => l.Credit);
        if (debits != credits)
            throw new InvalidOperationException($"Unbalanced journal for {doc.DocNo}: Dr {debits} Cr {credits}");
        // The balance check runs first, so an entry with no lines passes as 0 = 0 and is returned
        // without being added to the context.
        if (e.Lines.Count == 0) return e;   // nothing moved — no orphan header
        Db.JournalEntries.Add(e);
        return e;
    }

    /// <summary>Remove stock at cost. Without a named batch, a product that keeps MRP lots has
    /// the issue split across its lots; otherwise a named batch, if any, moves with it.</summary>
    public async Task<Core.IssueResult> IssueAsync(
        Product p, decimal baseQty, Document doc, DocumentLine? line, string reason, Batch? batch,
        bool allowNegative)
    {
        Core.IssueResult res;
        try
        {
            res = Core.Costing.Issue(
                new Core.StockPosition(p.OnHand, p.StockValue), baseQty, p.LastPurchaseCost,
                allowNegative);
        }
        catch (Core.NegativeStockException)
        {
            throw new PrilarexException($"{p.Name}: only {p.OnHand:0.###} {p.BaseUnit} in stock. Check the quantity, or enter the purchase first.");
        }
        ApplyPosition(p, res.After);

        // The MRP lots are consulted only when no batch is named; a named batch always takes the
        // single-movement path below.
        var pieces = batch == null ? await LotPiecesAsync(p, doc, line, baseQty) : null;
        if (pieces != null)
        {
            // The product position has already been updated with the full quantity; the lot pieces
            // only split the stock movements and batch balances.
            MoveLots(p, pieces, doc, line, res.UnitCost, res.CostAmount, reason);
            return res;
        }
        if (batch != null) await MoveBatchAsync(batch, -baseQty, allowNegative);
        AddMovement(p, batch, doc, line, StockLocation.Saleable, -baseQty,
            res.UnitCost, -res.CostAmount, reason);
        return res;
    }

    /// <summary>Add stock. Without a named batch, a product that keeps MRP lots receives into
    /// the lot of the line's MRP.</summary>
    public async Task<Core.ReceiptResult> ReceiveAsync(
        Product p, decimal baseQty, decimal totalCost, Document doc, DocumentLine line, string reason, Batch? batch)
    {
        // Whatever batch or lot is resolved here is credited even when it ends up negative,
        // because a receipt never needs a stock check.
        batch ??= await LotForOtherReceiptAsync(p, doc, line);
        var res = Core.Costing.Receive(new Core.StockPosition(p.OnHand, p.StockValue), baseQty, totalCost);
        ApplyPosition(p, res.After);
        if (batch != null) await MoveBatchAsync(batch, baseQty, allowNegative: true);
        AddMovement(p, batch, doc, line, StockLocation.Saleable, baseQty,
            Core.Rounding.UnitPrice(totalCost / baseQty),
            totalCost - res.Variance, reason);
        return res;
    }

    /// <summary>Remove stock when its value is already known, with the same lot and batch
    /// handling as an issue.</summary>
    public async Task<Core.ReceiptResult> RemoveAtCostAsync(
        Product p, decimal baseQty, decimal totalCost, Document doc, DocumentLine line, string reason, Batch? batch,
        bool allowNegative)
    {
        // This check covers only the product total; a named batch is checked separately in
        // MoveBatchAsync.
        if (!allowNegative && baseQty > p.OnHand)
            throw new PrilarexException($"{p.Name}: only {p.OnHand:0.###} {p.BaseUnit} in stock.");
        var res = Core.Costing.RemoveAtCost(
            new Core.StockPosition(p.OnHand, p.StockValue), baseQty, totalCost);
        ApplyPosition(p, res.After);
        var pieces = batch == null ? await LotPiecesAsync(p, doc, line, baseQty) : null;
        if (pieces != null)
        {
            MoveLots(p, pieces, doc, line, Core.Rounding.UnitPrice(totalCost / baseQty),
                totalCost + res.Variance, reason);
            return res;
        }
        if (batch != null) await MoveBatchAsync(batch, -baseQty, allowNegative);
        AddMovement(p, batch, doc, line, StockLocation.Saleable, -baseQty,
            Core.Rounding.UnitPrice(totalCost / baseQty),
            -(totalCost + res.Variance), reason);
        return res;
    }

    /// <summary>Record units in the damaged location — a quantity movement only, with no cost
    /// or value.</summary>
    public void MoveDamaged(Product p, decimal baseQty, Document doc, DocumentLine line, string reason)
        => AddMovement(p, null, doc, line, StockLocation.Damaged, baseQty, 0, 0, reason);

    static void ApplyPosition(Product p, Core.StockPosition pos)
    {
        p.OnHand = pos.Qty; p.StockValue = pos.Value;
        // When the new position has no average (for example, once the quantity reaches zero), the
        // previous average cost is kept.
        p.AvgCost = pos.Average ?? p.AvgCost;
    }

    /// <summary>The pieces an issue takes from the product's MRP lots — null when the product
    /// keeps none. A line's MRP, when it has one, picks the lot.</summary>
    async System.Threading.Tasks.Task<IReadOnlyList<(Batch Batch, decimal Qty)>?> LotPiecesAsync(
        Product p, Document doc, DocumentLine? line, decimal qty)
    {
        var lots = await MrpLotsAsync(p);
        if (lots.Count == 0) return null;
        var mrp = line == null ? 0 : MrpLots.LineMrp(doc.Type, line);
        return MrpLots.Pieces(lots, mrp > 0 ? mrp : null, qty);
    }

    /// <summary>Take the pieces off their lots, one movement per lot. The value is allocated
    /// across the pieces by quantity and the last piece absorbs any rounding difference, so
    /// the legs sum to the whole. A single piece also names its lot on the document line when
    /// the line has no batch yet.</summary>
    void MoveLots(Product p, IReadOnlyList<(Batch Batch, decimal Qty)> pieces,
        Document doc, DocumentLine? line, decimal unitCost, decimal value, string reason)
    {
        var values = Core.Rounding.Allocate(value, [.. pieces.Select(x => x.Qty)]);
        // Allocate may round each share, so the last share is recomputed as the remainder. With
        // value 10.00 over three equal pieces, the shares come out as 3.33, 3.33 and 3.34, summing
        // to exactly 10.00.
        values[^1] = value - values.Take(values.Length - 1).Sum();
        for (var i = 0; i < pieces.Count; i++)
        {
            pieces[i].Batch.OnHand -= pieces[i].Qty;
            AddMovement(p, pieces[i].Batch, doc, line, StockLocation.Saleable, -pieces[i].Qty,
                unitCost, -values[i], reason);
        }
        if (line != null && line.BatchId == null && pieces.Count == 1)
            line.BatchId = pieces[0].Batch.Id;
    }

    Task MoveBatchAsync(Batch b, decimal delta, bool allowNegative)
    {
        if (!allowNegative && b.OnHand + delta < 0)
            throw new PrilarexException(MrpLots.IsLot(b)
                ? MrpLots.ShortWords(b.Mrp, b.OnHand)
                : $"Batch {b.BatchNo}: only {b.OnHand:0.###} left.");
        b.OnHand += delta;
        return Task.CompletedTask;
    }

    void AddMovement(Product p, Batch? b, Document doc, DocumentLine? line,
        StockLocation loc, decimal qty, decimal unitCost, decimal value, string reason)
    {
        Db.StockMovements.Add(new StockMovement
        {
            Id = Guid.CreateVersion7(), StoreId = doc.StoreId, ProductId = p.Id,
            BatchId = b?.Id, DocumentId = doc.Id, DocumentLineId = line?.Id,
            Location = loc, Qty = qty, UnitCost = unitCost, Value = value,
            BusinessDate = doc.BusinessDate, PostedAt = Now, Reason = reason,
        });
    }

    /// <summary>Add an audit log entry for this operation; details are cut to 2000 characters.</summary>
    public void Audit(string action, string entityType, Guid? entityId, string details = "")
        => Db.AuditLogs.Add(new AuditLog
        {
            StoreId = Session.StoreId, At = Now, UserId = Session.UserId,
            Action = action, EntityType = entityType, EntityId = entityId,
            Details = details.Length > 2000 ? details[..2000] : details,
        });

    /// <summary>Stage a sync event for this mutation. Written in the same transaction.</summary>
    public void Emit(string entityType, Guid entityId, long version, string eventType, object payload)
        => _events.Add((entityType, entityId, version, eventType, payload));

    public async Task CommitAsync()
    {
        // Staged events get consecutive outbox sequences after the highest already written.
        var epoch = await Db.Installations.Where(i => i.Id == Session.InstallationId)
            .Select(i => i.Epoch).SingleAsync();
        // The sequence is read inside the transaction. On PostgreSQL the advisory lock stops two
        // commits from taking the same sequence.
        var seq = await NextOutboxSeqAsync(Db);
        foreach (var (type, id, ver, ev, payload) in _events)
            Db.Outbox.Add(new OutboxEvent
            {
                Seq = seq++, EventId = Guid.CreateVersion7(), Epoch = epoch,
                StoreId = Session.StoreId, InstallationId = Session.InstallationId,
                EntityType = type, EntityId = id, EntityVersion = ver, EventType = ev,
                PayloadJson = System.Text.Json.JsonSerializer.Serialize(payload, Core.Json.Options),
                CreatedAt = Now,
            });
        // Documents this operation creates carry its request hash, so a replay of the same
        // key can be checked against it.
        if (OperationContext.Current is { } op)
            foreach (var d in Db.ChangeTracker.Entries<Document>()
                .Where(e => e.State == EntityState.Added && e.Entity.IdempotencyKey == op.Key))
                d.Entity.RequestHash = op.RequestHash;
        // These are fault-injection points around the save and the commit, so failures at each
        // stage can be exercised.
        Faults.Hit("posting.before-save");
        await Db.SaveChangesAsync();
        Faults.Hit("posting.before-commit");
        // Everything staged (rows, counters and outbox events) becomes visible together here; if
        // the scope is disposed before this line, the transaction rolls back.
        await _tx.CommitAsync();
        Faults.Hit("posting.after-commit");
    }

    public async ValueTask DisposeAsync() => await _tx.DisposeAsync();

    // ── MRP lots of one product ──────────────────────────────────────────────────────
    /// <summary>Every MRP lot of a product (the batches with an empty BatchNo), this
    /// operation's own included; empty when the product keeps no MRP lots.</summary>
    public async Task<List<Batch>> MrpLotsAsync(Product p)
    {
        if (!MrpLots.Kept(p)) return [];
        // The cached list is shared with OpenLot, which appends to it, so later calls see lots
        // opened during this operation.
        if (_mrpLots.TryGetValue(p.Id, out var cached)) return cached;
        var lots = await Db.Batches.Where(b => b.ProductId == p.Id && b.BatchNo == "").ToListAsync();
        // Batches added earlier in this operation are not returned by the database query until
        // they are saved, so they are taken from the local set. The Contains check keeps a tracked
        // row from being listed twice.
        lots.AddRange(Db.Batches.Local.Where(b => b.ProductId == p.Id && b.BatchNo == "" && !lots.Contains(b)));
        _mrpLots[p.Id] = lots;
        return lots;
    }

    /// <summary>The lot a receipt at a given MRP lands on: the existing lot of that MRP, or a
    /// new one. When the product has no lots yet and the MRP differs from the product's, the
    /// stock already on hand is first kept apart on a lot at the product's MRP. A new lot at
    /// the product's MRP, or one that sets the item's MRP, opens without its own sale price;
    /// any other opens at the line's rate, capped at the MRP. A lot takes the line's dates only
    /// where it has none.</summary>
    public async Task<Batch?> LotForReceiptAsync(Product p, Document doc,
        decimal mrp, bool setsItemMrp, decimal rate, DateOnly? mfg, DateOnly? expiry)
    {
        if (!MrpLots.Kept(p)) return null;
        var lots = await MrpLotsAsync(p);
        if (lots.Count == 0)
        {
            // A first lot is opened only when both MRPs are positive and they differ. Otherwise
            // the receipt posts on the product with no lot.
            if (mrp == p.Mrp || p.Mrp <= 0 || mrp <= 0) return null;
            // When the new MRP becomes the item's MRP and nothing is on hand, there is no old
            // stock to separate, so no lot is needed.
            if (setsItemMrp && p.OnHand <= 0) return null;
            if (p.OnHand != 0) await KeepApartAsync(p, doc, p.OnHand,
                setsItemMrp ? p.SalePrice : 0);
        }
        // This has to happen before the item's MRP changes, so lots at the old MRP keep the sale
        // price that was current.
        if (setsItemMrp && mrp != p.Mrp) FreezeLots(p, lots, mrp);
        // A lot at the item's MRP takes its sale price from the product (a price of 0 means none
        // of its own); any other lot keeps the line's rate, capped at the MRP.
        var openingField = setsItemMrp || mrp == p.Mrp;
        var lot = lots.FirstOrDefault(b => b.Mrp == mrp) ?? OpenLot(p, lots, mrp,
            openingField ? 0 : Math.Min(rate, mrp), mfg, expiry);
        // A pack with no dates yet takes the line's; one that already has them is never changed.
        lot.MfgDate ??= mfg;
        lot.Expiry ??= expiry;
        return lot;
    }

    /// <summary>Before the item's MRP changes, lots at other MRPs that have no sale price of
    /// their own keep the product's current sale price.</summary>
    public static void FreezeLots(Product p, IEnumerable<Batch> lots, decimal newMrp)
    {
        foreach (var c in lots.Where(b => b.SalePrice == 0 && b.Mrp != newMrp))
            c.SalePrice = p.SalePrice;
    }

    Batch OpenLot(Product p, List<Batch> lots, decimal mrp, decimal rate,
        DateOnly? mfg, DateOnly? expiry)
    {
        var lot = new Batch
        {
            Id = MrpLots.NewLotId(lots), ProductId = p.Id, BatchNo = "",
            Mrp = mrp, SalePrice = rate, MfgDate = mfg, Expiry = expiry,
        };
        Db.Batches.Add(lot);
        lots.Add(lot);
        return lot;
    }

    /// <summary>The lot a receipt without a named batch lands on, for a product that keeps MRP
    /// lots: the lot of the line's MRP (the product's MRP when the line has none), opened if
    /// missing. The document line is linked to it when it has no batch yet.</summary>
    async Task<Batch?> LotForOtherReceiptAsync(Product p, Document doc, DocumentLine? line)
    {
        var lots = await MrpLotsAsync(p);
        if (lots.Count == 0) return null;
        var b = line == null ? 0 : MrpLots.LineMrp(doc.Type, line);
        var mrp = b > 0 ? b : p.Mrp;
        var lot = lots.FirstOrDefault(x => x.Mrp == mrp) ?? OpenLot(p, lots, mrp,
            mrp == p.Mrp ? 0 : Math.Min(p.SalePrice, mrp), null, null);
        if (line != null && line.BatchId == null) line.BatchId = lot.Id;
        return lot;
    }

    public async Task<Batch?> KeepApartAsync(Product p, Document doc, decimal qty, decimal rate)
    {
        var lots = await MrpLotsAsync(p);
        var lot = lots.FirstOrDefault(b => b.Mrp == p.Mrp) ?? OpenLot(p, lots, p.Mrp, rate, null, null);
        // The units move at their average value.
        var value = (decimal?)(qty == p.OnHand ? p.StockValue : Core.Rounding.Money(qty * p.AvgCost)) ?? 0;
        var unit = qty == 0 ? 0 : Core.Rounding.UnitPrice(value / qty);
        // This is a pair of movements that net to zero: stock leaves the product's unbatched
        // position and enters the lot, so OnHand and StockValue do not change.
        AddMovement(p, null, doc, null, StockLocation.Saleable, -qty, unit, -value, "kept-apart");
        lot.OnHand += qty;
        AddMovement(p, lot, doc, null, StockLocation.Saleable, qty, unit, value, "kept-apart");
        return lot;
    }

}
