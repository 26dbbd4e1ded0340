/*
 * Turns tracked rows into the wire records that sync sends. DocumentAsync collects a document's
 * stock movements, journal entries, allocations and loyalty entries from the context's Local
 * collections rather than by querying, so it must run on the same context that added or loaded
 * those rows, typically before it is disposed. Its batch list joins the batches named on lines and
 * movements with the further lots that LotsCarriedAsync picks out. Header, Store, Product and
 * Party each map one entity to its payload, writing enums as their names.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

/// <summary>
/// Translates rows into wire records for sync.
/// </summary>
public static class Snapshots
{
    // Journal lines travel with account codes rather than ids, so the branch
    // can rebuild the entry from this snapshot alone.
    public static async Task<DocumentPayload> DocumentAsync(PrilarexDb db, Document d)
    {
        // Local holds only entities this context tracks, so rows of the document saved elsewhere
        // and never loaded here are not included.
        var movements = db.StockMovements.Local.Where(m => m.DocumentId == d.Id).ToList();
        var entries = db.JournalEntries.Local.Where(j => j.DocumentId == d.Id).ToList();
        // Every account's code is loaded once; codes[l.AccountId] throws if a journal line points
        // to an account that is not yet in the database, since this query does not see the
        // context's unsaved accounts.
        var codes = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Code);
        var allocations = db.Allocations.Local.Where(a => a.SourceDocId == d.Id).ToList();
        var loyalty = db.LoyaltyEntries.Local.Where(l => l.DocumentId == d.Id).ToList();
        // A HashSet keeps each batch once, even when a line and its movement name the same batch.
        var batchIds = d.Lines.Where(l => l.BatchId.HasValue).Select(l => l.BatchId!.Value)
            .Concat(movements.Where(m => m.BatchId.HasValue).Select(m => m.BatchId!.Value)).ToHashSet();
        batchIds.UnionWith(await LotsCarriedAsync(db, d, movements));
        var batches = new List<Batch>();
        // FindAsync looks in the tracked entities first, then in the database; an id that is found
        // in neither is skipped.
        foreach (var id in batchIds)
            if (await db.Batches.FindAsync(id) is { } b) batches.Add(b);
        // Journal lines are flattened with their entry id on each line, while the entries travel
        // separately with their narration and reversal link.
        return new DocumentPayload(
            Header(d),
            d.Lines.OrderBy(l => l.LineNo).Select(l => new DocLine(l.Id, l.LineNo, l.ProductId,
                l.ProductName, l.BatchId, l.BatchNo, l.Expiry, l.Unit, l.UnitFactor, l.Qty, l.FreeQty,
                l.BaseQty, l.UnitPrice, l.Mrp, l.ItemDiscount, l.SchemeDiscount, l.BillDiscount,
                l.Gross, l.Taxable, l.TaxRate, l.Cgst, l.Sgst, l.Igst, l.Cess, l.LineTotal,
                l.UnitCost, l.CostAmount, l.OriginalLineId, l.Disposition.ToString(), l.Reason, l.Hsn,
                l.DiscountPercent, l.CessRate, l.PriceOverridden,
                l.TypedFreeQty, l.Discount2Percent, l.MfgDate)).ToList(),
            d.Tenders.Select(t => new DocTender(t.Id, t.Mode.ToString(), t.Amount, t.Tendered,
                t.Change, t.Reference, t.Verification.ToString())).ToList(),
            movements.Select(m => new DocMovement(m.Id, m.ProductId, m.BatchId, m.DocumentLineId,
                m.Location.ToString(), m.Qty, m.UnitCost, m.Value, m.BusinessDate, m.Reason,
                m.ReversalOfId)).ToList(),
            entries.SelectMany(e => e.Lines.Select(l => new DocJournalLine(l.Id, e.Id, codes[l.AccountId],
                l.PartyId, l.Debit, l.Credit))).ToList(),
            allocations.Select(a => new DocAllocation(a.Id, a.SourceDocId, a.TargetDocId, a.Amount)).ToList(),
            loyalty.Select(l => new DocLoyalty(l.Id, l.PartyId, l.Kind.ToString(), l.Points, l.Value,
                l.BusinessDate, l.ExpiresOn)).ToList(),
            batches.Select(b => new DocBatch(b.Id, b.ProductId, b.BatchNo, b.Expiry, b.Mrp, b.SalePrice, b.MfgDate)).ToList(),
            entries.Select(e => new DocJournalEntry(e.Id, e.Narration, e.ReversalOfId)).ToList());
    }

    // Further batches the snapshot carries: those whose sale price changed in
    // this context, and the lots without a batch number of every item the
    // document touches, both stored ones and ones added in this context.
    private static async Task<IReadOnlyList<Guid>> LotsCarriedAsync(PrilarexDb db, Document d,
        List<StockMovement> movements)
    {
        // This is not limited to the document's items: a batch of any product whose SalePrice was
        // edited in this context is carried.
        var frozen = db.ChangeTracker.Entries<Batch>()
            .Where(e => e.State == EntityState.Modified &&
                        e.Property(b => b.SalePrice).IsModified)
            .Select(e => e.Entity.Id).ToList();
        var items = d.Lines.Select(l => l.ProductId)
            .Concat(movements.Select(m => m.ProductId)).Distinct().ToList();
        // An extra item from MrpLots.RecordItem is added only when it is not listed already.
        if (MrpLots.RecordItem(d) is { } item && !items.Contains(item)) items.Add(item);
        // With no items the query is skipped and only the price-changed batches are returned.
        if (items.Count == 0) return frozen;
        var existing = await db.Batches.AsNoTracking()
            .Where(b => items.Contains(b.ProductId) && b.BatchNo == "")
            .Select(b => b.Id).ToListAsync();
        // The list can repeat an id, for example a price-changed lot without a batch number, or a
        // stored lot that is also tracked; the caller's HashSet removes the repeats.
        var all = new List<Guid>(frozen);
        all.AddRange(existing);
        all.AddRange(db.Batches.Local
            .Where(b => items.Contains(b.ProductId) && b.BatchNo == "")
            .Select(b => b.Id));
        return all;
    }

    /// <summary>
    /// Enums go as ToString names, so renaming an enum member changes the value the branch
    /// receives.
    /// </summary>
    public static DocHeader Header(Document d) => new(d.Id, d.Type.ToString(), d.Series,
        d.Fy, d.Number, d.DocNo, d.BusinessDate, d.PostedAt, d.UserId, d.PartyId, d.PartyName, d.RefNo,
        d.Status.ToString(), d.OriginalDocId, d.Gross, d.ItemDiscount, d.SchemeDiscount, d.BillDiscount,
        d.Taxable, d.Cgst, d.Sgst, d.Igst, d.Cess, d.OtherCharges, d.RoundOff, d.Total, d.CostTotal,
        d.LoyaltyEarned, d.LoyaltyRedeemed, d.ExpenseHead, d.Narration, d.Revision, d.PartyGstin,
        d.RefDate, d.Regime.ToString(), d.PriceMode.ToString(), d.Supply.ToString(),
        d.IdempotencyKey, d.WalkInAddress, d.WalkInStateCode, d.ExchangeLinkId);

    public static StorePayload Store(Store s) => new(s.Id,
        s.Code, s.Name, s.StateCode, s.Gstin, s.Regime.ToString(), s.TimeZone, s.IsDemo);

    /// <summary>
    /// The product's category is passed in as text.
    /// </summary>
    public static ProductPayload Product(Product p, string category) => new(p.Id,
        p.Sku, p.Name, category, p.Brand, p.Rack, p.BaseUnit, p.IsLoose, p.SalePrice,
        p.Mrp, p.LastPurchaseCost, p.TaxRate, p.CessRate, p.Hsn, p.ReorderLevel, p.Active, p.Version, p.UpdatedAt,
        p.Barcodes.Select(b => b.Code).ToList(), p.TrackBatches,
        p.Units.Select(u => new UnitPayload(u.Unit, u.Factor, u.SalePrice)).ToList(),
        p.DiscountPercent,
        new ProductMasterPayload(p.Discontinued, p.Hidden, p.FastCode, p.GstSupply.ToString(),
            p.RateA, p.RateB, p.RateC, p.BuyInPack, p.DefaultSaleQty, p.NegativeStock.ToString(),
            p.MaxQty, p.ReorderQty, p.ReorderDays, p.MaxDiscountPercent,
            p.MinMarginPercent, p.PurchaseDiscountPercent));

    /// <summary>
    /// Phone is sent as stored; IsMasked below tells a masked number by its stars.
    /// </summary>
    public static PartyPayload Party(Party p) => new(p.Id,
        p.Kind.ToString(), p.Name, p.Phone, p.Gstin, p.StateCode, p.CreditLimit, p.Active, p.Version,
        p.UpdatedAt, p.RegType.ToString(), p.Area, p.Route, p.CreditDays, p.RateLevel.ToString(),
        p.Address, p.Phone2, p.Email);

    /// <summary>
    /// A phone number containing stars is a mask, not the real number.
    /// </summary>
    public static bool IsMasked(string phone) => phone.Contains('*');
}
