/*
 * Replays recovered events into the local cache inside a single transaction. Events are sorted by
 * epoch and then sequence, and each payload is deserialized according to its event type. A
 * per-kind handler then adds or updates tracked entities, and the changes are saved after every
 * event. Product and party handlers skip payloads whose version is not newer. A document handler
 * skips ids already stored; otherwise it brings batches, lines, tenders, stock movements, journal
 * entries, allocations and loyalty entries with it. Once all events are saved, RecomputeAsync
 * derives stock, batch, balance and loyalty figures from the stored rows, and only then does the
 * transaction commit.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;
using Prilarex.Data.Services;

namespace Prilarex.Data.Sync;

/// <summary>
/// Replays recovered event-log records into the local read cache. Products, parties, documents and
/// day-closes are rebuilt from the events; stock, batch, balance and loyalty figures are then recomputed.
/// </summary>
/// <remarks>
/// A ledger code that a document references but the chart lacks is created under the suspense group,
/// so the document still replays.
/// </remarks>
public static class RecoveryApplier
{
    /// <summary>Applies ordered events once. Idempotent at the event level; returns rows applied.</summary>
    public static Task<int> ApplyAsync(DbFactory dbs,
        IReadOnlyList<RecoveredEvent> events, CancellationToken ct = default)
        => ApplyAsync(dbs, events, false, ct);

    /// <summary>Applies ordered events once. When <paramref name="replayed"/> is set, each document keeps
    /// its own idempotency key instead of the recovery marker.</summary>
    public static async Task<int> ApplyAsync(DbFactory dbs,
        IReadOnlyList<RecoveredEvent> events, bool replayed, CancellationToken ct = default)
    {
        // One context and one transaction cover the whole batch, so an exception from any handler
        // or from the recompute leaves nothing from this batch committed.
        await using var db = dbs.Create();
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // This runs before the code-to-id map is built, so any account it creates is already in
        // the map.
        await SystemChart.EnsureAccountsAsync(db, ct);
        // The map is shared with AccountAsync. That method adds any ledger it creates, so a later
        // journal line with the same code in this batch reuses that account instead of creating
        // another.
        var accounts = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Code, a => a.Id, ct);
        // SingleAsync throws unless exactly one store row exists. The store supplies the id for
        // new rows and the fallback regime and price mode for documents.
        var store = await db.Stores.AsNoTracking().SingleAsync(ct);
        var storeId = store.Id;

        var applied = 0;
        // Replay order matters. A lower product version arriving after a higher one is skipped, a
        // reopen finds its close only if the close came first, and a cancellation marks its
        // original only once that original exists. For example, (epoch 1, seq 9) runs before
        // (epoch 2, seq 1).
        foreach (var e in events.OrderBy(x => x.Epoch).ThenBy(x => x.Seq))
        {
            // An unrecognised event type matches no case and adds nothing to the count, but the
            // save below still runs.
            switch (e.EventType)
            {
                case "product.upserted":
                    // A payload that fails to deserialize throws here and aborts the entire batch.
                    applied += await ProductAsync(db, storeId, JsonSerializer.Deserialize<ProductPayload>(e.Payload, Json.Options)!, ct);
                    break;
                case "party.upserted":
                    applied += await PartyAsync(db, storeId, JsonSerializer.Deserialize<PartyPayload>(e.Payload, Json.Options)!, ct);
                    break;
                case "document.posted":
                    applied += await DocumentAsync(db, store, accounts,
                        JsonSerializer.Deserialize<DocumentPayload>(e.Payload, Json.Options)!, replayed, ct);
                    break;
                case "day.closed":
                {
                    var dc = JsonSerializer.Deserialize<DayClosePayload>(e.Payload, Json.Options)!;
                    // A close with the same id is rewritten only when it is reopened or its time
                    // or cash figures differ. Rewriting clears Reopened, and only a real change
                    // counts as applied.
                    var existing = await db.DayCloses.FirstOrDefaultAsync(x => x.Id == dc.Id, ct);
                    if (existing is not null)
                    {
                        if (existing.Reopened || existing.ClosedAt != dc.ClosedAt
                            || existing.ExpectedCash != dc.ExpectedCash || existing.CountedCash != dc.CountedCash)
                        {
                            existing.ExpectedCash = dc.ExpectedCash;
                            existing.CountedCash = dc.CountedCash;
                            existing.Difference = dc.Difference;
                            existing.TenderTotalsJson = dc.TenderTotalsJson;
                            existing.ClosedAt = dc.ClosedAt;
                            existing.Reopened = false;
                            applied++;
                        }
                        break;
                    }
                    // A close with a different id for an already closed business date is dropped
                    // without counting, which keeps one close per date.
                    if (await db.DayCloses.AnyAsync(x => x.BusinessDate == dc.BusinessDate, ct)) break;
                    db.DayCloses.Add(new DayClose
                    {
                        Id = dc.Id, StoreId = storeId, BusinessDate = dc.BusinessDate,
                        ExpectedCash = dc.ExpectedCash, CountedCash = dc.CountedCash,
                        Difference = dc.Difference, TenderTotalsJson = dc.TenderTotalsJson,
                        ClosedAt = dc.ClosedAt,
                    });
                    applied++;
                    break;
                }
                case "day.reopened":
                {
                    var dr = JsonSerializer.Deserialize<DayReopenPayload>(e.Payload, Json.Options)!;
                    // A reopen for an unknown close, or for one already reopened, changes nothing
                    // and is not counted.
                    var close = await db.DayCloses.FirstOrDefaultAsync(x => x.Id == dr.Id, ct);
                    if (close is not null && !close.Reopened)
                    {
                        close.Reopened = true;
                        applied++;
                    }
                    break;
                }
            }

            // Flush per event so a later duplicate (same key) is seen as existing.
            await db.SaveChangesAsync(ct);
        }

        // The recompute queries the database with no-tracking reads, so it must follow the
        // per-event saves and stay inside the same transaction.
        await RecomputeAsync(db, ct);
        await tx.CommitAsync(ct);
        return applied;
    }

    /// <summary>
    /// The method returns 1 when it writes and 0 when the stored version is equal or newer. For
    /// example, with stored version 5, a payload at version 5 gives 0 and a payload at version 6
    /// overwrites every mapped field.
    /// </summary>
    private static async Task<int> ProductAsync(PrilarexDb db, Guid storeId, ProductPayload p, CancellationToken ct)
    {
        var existing = await db.Products.Include(x => x.Units).Include(x => x.Barcodes)
            .FirstOrDefaultAsync(x => x.Id == p.Id, ct);
        if (existing is not null && existing.Version >= p.Version) return 0;

        var x = existing ?? db.Products.Add(new Product { Id = p.Id, StoreId = storeId }).Entity;
        Guid? cat = null;
        // Categories are matched by exact name and created on demand. A null or empty category
        // name sets CategoryId to null, clearing any previous category.
        if (p.Category is { Length: > 0 } cn)
        {
            var c = await db.Categories.FirstOrDefaultAsync(c => c.Name == cn, ct);
            if (c is null) c = db.Categories.Add(new Category { Id = Guid.CreateVersion7(), StoreId = storeId, Name = cn }).Entity;
            cat = c.Id;
        }
        x.Sku = p.Sku; x.Name = p.Name; x.NameLower = p.Name.ToLowerInvariant();
        x.CategoryId = cat; x.Brand = p.Brand; x.Rack = p.Rack;
        x.BaseUnit = p.BaseUnit; x.IsLoose = p.IsLoose;
        x.SalePrice = p.SalePrice; x.Mrp = p.Mrp; x.LastPurchaseCost = p.LastPurchaseCost;
        x.TaxRate = p.TaxRate; x.CessRate = p.CessRate; x.DiscountPercent = p.DiscountPercent;
        x.Hsn = p.Hsn; x.ReorderLevel = p.ReorderLevel; x.Active = p.Active;
        x.Version = p.Version; x.UpdatedAt = p.UpdatedAt;
        x.TrackBatches = p.TrackBatches;
        // Without a Master block, these fields keep their stored values (or their defaults on a
        // new product).
        if (p.Master is { } m)
        {
            x.Discontinued = m.Discontinued; x.Hidden = m.Hidden; x.FastCode = m.FastCode;
            // An unparseable or missing GstSupply value falls back to Taxable. Likewise
            // NegativeStock falls back to Shop.
            x.GstSupply = Enum.TryParse<GstSupply>(m.GstSupply, out var gs) ? gs : GstSupply.Taxable;
            x.RateA = m.RateA; x.RateB = m.RateB; x.RateC = m.RateC;
            x.BuyInPack = m.BuyInPack; x.DefaultSaleQty = m.DefaultSaleQty;
            x.NegativeStock = Enum.TryParse<NegativeStock>(m.NegativeStock, out var ns) ? ns : NegativeStock.Shop;
            x.MaxQty = m.MaxQty; x.ReorderQty = m.ReorderQty; x.ReorderDays = m.ReorderDays;
            x.MaxDiscountPercent = m.MaxDiscountPercent; x.MinMarginPercent = m.MinMarginPercent;
            x.PurchaseDiscountPercent = m.PurchaseDiscountPercent;
        }
        // Child sets are whole-set: the payload carries the product's entire barcode and pack set.
        db.Barcodes.RemoveRange(x.Barcodes.Where(b => !p.Barcodes.Contains(b.Code)).ToList());
        // Only codes not already on this product are added. The existence check queries the
        // database, so it sees codes saved by earlier events.
        foreach (var code in p.Barcodes.Where(code => x.Barcodes.All(b => b.Code != code)))
        {
            // A code now on another product is skipped, not a crash.
            if (await db.Barcodes.AnyAsync(b => b.Code == code, ct)) continue;
            ItemParts.AddBarcode(db, storeId, x.Id, code);
        }
        // Packs are matched by unit name. Units missing from the payload are removed, matching
        // ones get the new factor and price, and the rest are added.
        db.ProductUnits.RemoveRange(x.Units.Where(e => p.Units.All(u => u.Unit != e.Unit)).ToList());
        foreach (var u in p.Units)
        {
            if (x.Units.FirstOrDefault(e => e.Unit == u.Unit) is { } pack) { pack.Factor = u.Factor; pack.SalePrice = u.SalePrice; }
            else ItemParts.AddPack(db, x.Id, u.Unit, u.Factor, u.SalePrice);
        }
        return 1;
    }

    /// <summary>
    /// The version rule is the same as for products: the method returns 0 unless the payload
    /// version is newer than the stored one.
    /// </summary>
    private static async Task<int> PartyAsync(PrilarexDb db, Guid storeId, PartyPayload p, CancellationToken ct)
    {
        var existing = await db.Parties.FirstOrDefaultAsync(x => x.Id == p.Id, ct);
        if (existing is not null && existing.Version >= p.Version) return 0;

        var x = existing ?? db.Parties.Add(new Party { Id = p.Id, StoreId = storeId }).Entity;
        // A redacted bundle carries the mask in place of personal fields: keep what the device holds.
        if (!Snapshots.IsMasked(p.Phone) || existing is null) x.Phone = p.Phone;
        // A null Address, Phone2 or Email keeps the stored value, whereas an empty string
        // overwrites it.
        if (p.Address is not null) x.Address = p.Address;
        if (p.Phone2 is not null) x.Phone2 = p.Phone2;
        if (p.Email is not null) x.Email = p.Email;
        // An unknown Kind throws and aborts the batch. By contrast, an unparseable RateLevel or
        // RegType falls back to A or Registered.
        x.Kind = Enum.Parse<PartyKind>(p.Kind);
        x.Name = p.Name; x.Gstin = p.Gstin; x.StateCode = p.StateCode;
        x.CreditLimit = p.CreditLimit; x.Active = p.Active;
        x.RateLevel = Enum.TryParse<PriceLevel>(p.RateLevel, out var lv) ? lv : PriceLevel.A;
        x.RegType = Enum.TryParse<GstRegistration>(p.RegType, out var rg) ? rg : GstRegistration.Registered;
        x.Area = p.Area; x.Route = p.Route; x.CreditDays = p.CreditDays;
        x.Version = p.Version; x.UpdatedAt = p.UpdatedAt;
        return 1;
    }

    /// <summary>
    /// A stored document is never changed by replay: a known id returns 0 before anything, batches
    /// included, is touched.
    /// </summary>
    private static async Task<int> DocumentAsync(PrilarexDb db, Store store,
        Dictionary<string, Guid> accounts, DocumentPayload p, bool replayed, CancellationToken ct)
    {
        var h = p.Document;
        var storeId = store.Id;
        if (await db.Documents.AnyAsync(d => d.Id == h.Id, ct)) return 0;

        // Batches are upserted first so that the document's lines and movements can reference
        // them.
        foreach (var b in p.Batches)
        {
            // For an existing batch, only Expiry and SalePrice are replaced, and MfgDate changes
            // only when the payload supplies one. BatchNo and Mrp keep their stored values.
            var batch = await db.Batches.FindAsync([b.Id], ct);
            if (batch is not null)
            { // Rate or expiry changed on another device: the payload carries the truth.
                batch.Expiry = b.Expiry; batch.SalePrice = b.SalePrice;
                batch.MfgDate = b.MfgDate ?? batch.MfgDate;
            }
            else db.Batches.Add(new Batch
            { Id = b.Id, ProductId = b.ProductId, BatchNo = b.BatchNo, Expiry = b.Expiry, Mrp = b.Mrp, SalePrice = b.SalePrice, MfgDate = b.MfgDate });
        }

        // Status is always Posted. Revision comes from the header or else from NextRevisionAsync.
        // When the header gives no supply type, a nonzero IGST amount implies inter-state.
        var doc = new Document
        {
            Id = h.Id, StoreId = storeId, Type = Enum.Parse<DocType>(h.Type),
            Series = h.Series, Fy = h.Fy, Number = h.Number, DocNo = h.DocNo,
            Revision = h.Revision ?? await NextRevisionAsync(db, h, ct), BusinessDate = h.BusinessDate,
            PostedAt = h.PostedAt, UserId = h.UserId, PartyId = h.PartyId, PartyName = h.PartyName,
            PartyGstin = h.PartyGstin ?? "", RefNo = h.RefNo, RefDate = h.RefDate,
            Status = DocStatus.Posted, OriginalDocId = h.OriginalDocId,
            Regime = Parsed(h.Regime, store.Regime), PriceMode = Parsed(h.PriceMode, store.PriceMode),
            Supply = Parsed(h.Supply, h.Igst != 0 ? SupplyType.InterState : SupplyType.IntraState),
            Gross = h.Gross, ItemDiscount = h.ItemDiscount, SchemeDiscount = h.SchemeDiscount,
            BillDiscount = h.BillDiscount, Taxable = h.Taxable, Cgst = h.Cgst, Sgst = h.Sgst,
            Igst = h.Igst, Cess = h.Cess, OtherCharges = h.OtherCharges, RoundOff = h.RoundOff,
            Total = h.Total, CostTotal = h.CostTotal, LoyaltyEarned = h.LoyaltyEarned,
            LoyaltyRedeemed = h.LoyaltyRedeemed, ExpenseHead = h.ExpenseHead, Narration = h.Narration,
            // A replayed document keeps its own key; otherwise the recovery marker is used.
            IdempotencyKey = !replayed ? $"recovered:{h.Id}" : h.IdempotencyKey ?? "",
            Version = 1,
            WalkInAddress = h.WalkInAddress ?? "", WalkInStateCode = h.WalkInStateCode ?? "",
            ExchangeLinkId = h.ExchangeLinkId,
        };
        // Disposition is parsed strictly, so an unknown value throws and aborts the batch.
        foreach (var l in p.Lines)
            doc.Lines.Add(new DocumentLine
            {
                Id = l.Id, DocumentId = doc.Id, LineNo = l.LineNo, ProductId = l.ProductId,
                ProductName = l.ProductName, BatchId = l.BatchId, BatchNo = l.BatchNo, Expiry = l.Expiry,
                Unit = l.Unit, UnitFactor = l.UnitFactor, Qty = l.Qty, FreeQty = l.FreeQty,
                TypedFreeQty = l.TypedFreeQty, BaseQty = l.BaseQty,
                UnitPrice = l.UnitPrice, Mrp = l.Mrp, Hsn = l.Hsn ?? "",
                ItemDiscount = l.ItemDiscount, DiscountPercent = l.DiscountPercent ?? 0,
                SchemeDiscount = l.SchemeDiscount, BillDiscount = l.BillDiscount,
                Discount2Percent = l.Discount2Percent,
                Gross = l.Gross, Taxable = l.Taxable, TaxRate = l.TaxRate, CessRate = l.CessRate ?? 0,
                Cgst = l.Cgst, Sgst = l.Sgst, Igst = l.Igst, Cess = l.Cess, LineTotal = l.LineTotal,
                UnitCost = l.UnitCost, CostAmount = l.CostAmount, OriginalLineId = l.OriginalLineId,
                Disposition = Enum.Parse<ReturnDisposition>(l.Disposition), Reason = l.Reason,
                PriceOverridden = l.PriceOverridden ?? false, MfgDate = l.MfgDate,
            });
        foreach (var t in p.Tenders)
            doc.Tenders.Add(new Tender
            {
                Id = t.Id, DocumentId = doc.Id, Mode = Enum.Parse<TenderMode>(t.Mode), Amount = t.Amount,
                Tendered = t.Tendered, Change = t.Change, Reference = t.Reference,
                Verification = Enum.Parse<PaymentVerification>(t.Verification),
            });
        db.Documents.Add(doc);

        // Each movement takes the document's PostedAt but keeps its own BusinessDate.
        foreach (var mv in p.Movements)
            db.StockMovements.Add(new StockMovement
            {
                Id = mv.Id, StoreId = storeId, ProductId = mv.ProductId, BatchId = mv.BatchId,
                DocumentId = doc.Id, DocumentLineId = mv.LineId,
                Location = Enum.Parse<StockLocation>(mv.Location), Qty = mv.Qty,
                UnitCost = mv.UnitCost, Value = mv.Value, BusinessDate = mv.BusinessDate,
                PostedAt = h.PostedAt, Reason = mv.Reason, ReversalOfId = mv.ReversalOfId,
            });

        // Journal lines are grouped by EntryId, giving one entry per group. Its reversal link and
        // narration come from a matching Entries item when one exists. Otherwise the header
        // narration is used, or "Type DocNo" when that narration is empty.
        foreach (var g in p.Journal.GroupBy(j => j.EntryId))
        {
            var entry = p.Entries?.FirstOrDefault(x => x.Id == g.Key);
            var je = new JournalEntry
            {
                Id = g.Key, StoreId = storeId, DocumentId = doc.Id,
                BusinessDate = h.BusinessDate, PostedAt = h.PostedAt,
                ReversalOfId = entry?.ReversalOfId,
                Narration = entry?.Narration
                    ?? (h.Narration == "" ? $"{h.Type} {h.DocNo}" : h.Narration),
            };
            foreach (var l in g)
                je.Lines.Add(new JournalLine
                {
                    Id = l.Id, EntryId = je.Id, AccountId = await AccountAsync(db, accounts, l.AccountCode, ct),
                    PartyId = l.PartyId, Debit = l.Debit, Credit = l.Credit,
                });
            // Each entry must balance on its own; for example, debits of 118 against credits of
            // 118 pass. An unbalanced entry throws and aborts the whole batch.
            if (je.Lines.Sum(l => l.Debit) != je.Lines.Sum(l => l.Credit))
                throw new SyncProtocolException($"Recovered journal for {h.DocNo} does not balance.");
            db.JournalEntries.Add(je);
        }

        foreach (var a in p.Allocations)
            db.Allocations.Add(new Allocation { Id = a.Id, SourceDocId = a.SourceDocId, TargetDocId = a.TargetDocId, Amount = a.Amount });

        // Remaining is set provisionally (points for earnings, zero for redemptions), because
        // RecomputeAsync reassigns it from all lots.
        foreach (var ev in p.Loyalty)
            db.LoyaltyEntries.Add(new LoyaltyEntry
            {
                Id = ev.Id, PartyId = ev.PartyId, DocumentId = doc.Id,
                Kind = Enum.Parse<LoyaltyKind>(ev.Kind), Points = ev.Points, Value = ev.Value,
                BusinessDate = ev.BusinessDate,
                ExpiresOn = ev.ExpiresOn,
                Remaining = ev.Points > 0 ? ev.Points : 0m,
            });

        Document? original = null;
        // The original is marked cancelled only if it is found, meaning it is tracked or already
        // saved by an earlier event.
        if (doc.Type == DocType.Cancellation && doc.OriginalDocId is { } orig)
            original = await db.Documents.FindAsync([orig], ct);
        if (original is not null)
        {
            original.Status = DocStatus.Cancelled;
            original.CancelledByDocId = doc.Id;
        }

        // The counter for series and FY only moves forward. If Next is 8, number 5 leaves it at 8,
        // while number 12 raises it to 13.
        var key = $"{doc.Series}|{doc.Fy}";
        var counter = await db.Counters.FindAsync([key], ct)
            ?? db.Counters.Add(new Counter { Key = key, Next = 1 }).Entity;
        counter.Next = Math.Max(counter.Next, doc.Number + 1);
        return 1;
    }

    /// <summary>
    /// A code missing from the chart gets a new liability ledger under the suspense group, or with
    /// no group if that group is absent. It is recorded in the map so later lines reuse it.
    /// </summary>
    private static async Task<Guid> AccountAsync(PrilarexDb db, Dictionary<string, Guid> accounts, string code, CancellationToken ct)
    {
        if (accounts.TryGetValue(code, out var id)) return id;
        var suspense = await db.AccountGroups.AsNoTracking()
            .Where(g => g.Code == "G-SUSPENSE").Select(g => (Guid?)g.Id).FirstOrDefaultAsync(ct);
        var acc = new Account
        {
            Id = Guid.CreateVersion7(), Code = code, Name = "Restored ledger " + code,
            Type = AccountType.Liability, GroupId = suspense,
        };
        db.Accounts.Add(acc);
        accounts[code] = acc.Id;
        return acc.Id;
    }

    /// <summary>Next revision for a document's series/FY/number, based on the revisions already stored.</summary>
    private static async Task<int> NextRevisionAsync(PrilarexDb db, DocHeader h, CancellationToken ct)
        => await db.Documents
               .Where(d => d.Series == h.Series && d.Fy == h.Fy && d.Number == h.Number)
               .MaxAsync(d => (int?)d.Revision, ct) is { } top ? top + 1 : 0;

    /// <summary>
    /// A null value uses the fallback, but any non-null text, including an empty string, is parsed
    /// strictly and throws if it is not a defined name.
    /// </summary>
    private static T Parsed<T>(string? value, T absent) where T : struct, Enum
        => value is null ? absent : Enum.Parse<T>(value);

    /// <summary>Rebuilds stock, batch, party balance and loyalty caches from the replayed rows.</summary>
    public static async Task RecomputeAsync(PrilarexDb db, CancellationToken ct = default)
    {
        // Only movements at the Saleable location count toward on-hand quantity and stock value.
        var sale = await db.StockMovements.AsNoTracking()
            .Where(m => m.Location == StockLocation.Saleable)
            .Select(m => new { m.ProductId, m.BatchId, m.Qty, m.Value })
            .ToListAsync(ct);
        var byProduct = sale.GroupBy(m => m.ProductId)
            .ToDictionary(g => g.Key, g => (Qty: g.Sum(x => x.Qty), Value: g.Sum(x => x.Value)));

        foreach (var p in await db.Products.ToListAsync(ct))
        {
            // Products with no movements get the default tuple, so OnHand and StockValue reset to
            // zero.
            var (qty, value) = byProduct.GetValueOrDefault(p.Id);
            p.OnHand = qty;
            p.StockValue = value;
            // AvgCost is updated only for positive stock and otherwise keeps its previous value.
            // For example, 4 units worth 50 give 12.5 before rounding.
            if (qty > 0) p.AvgCost = Rounding.UnitPrice(value / qty);
        }

        // Batches with no saleable movements reset to zero on hand.
        var byBatch = sale.Where(m => m.BatchId != null)
            .GroupBy(m => m.BatchId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));
        foreach (var b in await db.Batches.ToListAsync(ct))
            b.OnHand = byBatch.GetValueOrDefault(b.Id);

        // SingleAsync throws unless exactly one account carries each of these codes.
        var recv = await db.Accounts.Where(a => a.Code == "1100").Select(a => a.Id).SingleAsync(ct);
        var pay = await db.Accounts.Where(a => a.Code == "2000").Select(a => a.Id).SingleAsync(ct);
        var legs = await db.JournalLines.AsNoTracking()
            .Where(l => l.PartyId != null && (l.AccountId == recv || l.AccountId == pay))
            .ToListAsync(ct);
        var points = await db.LoyaltyEntries.ToListAsync(ct);
        foreach (var p in await db.Parties.ToListAsync(ct))
        {
            // Customers take receivable debits minus credits, and every other kind takes payable
            // credits minus debits. For example, a customer debited 500 and credited 200 owes 300.
            p.Balance = p.Kind == PartyKind.Customer
                ? legs.Where(l => l.PartyId == p.Id && l.AccountId == recv).Sum(l => l.Debit - l.Credit)
                : legs.Where(l => l.PartyId == p.Id && l.AccountId == pay).Sum(l => l.Credit - l.Debit);

            // Loyalty balance is the point sum; earned lots are consumed oldest-first by redemptions.
            var mine = points.Where(l => l.PartyId == p.Id).ToList();
            p.LoyaltyPoints = mine.Sum(l => l.Points);
            var earned = mine.Where(l => l.Points > 0)
                .OrderBy(l => l.BusinessDate).ThenBy(l => l.Id).ToList();
            // All earned lots are refilled before redemptions are applied again, so running the
            // recompute twice gives the same result.
            foreach (var lot in earned) lot.Remaining = lot.Points;
            // For example, earned lots of 100 (day 1) and 50 (day 2) with 120 redeemed leave 0 and
            // 30. Any redemption beyond the total earned simply exhausts every lot.
            var redeemed = -mine.Where(l => l.Points < 0).Sum(l => l.Points);
            foreach (var lot in earned)
            {
                var take = Math.Min(redeemed, lot.Remaining);
                lot.Remaining -= take;
                redeemed -= take;
            }
        }

        // A single save persists every recomputed field. When called from ApplyAsync, this save
        // falls within its open transaction.
        await db.SaveChangesAsync(ct);
    }
}
