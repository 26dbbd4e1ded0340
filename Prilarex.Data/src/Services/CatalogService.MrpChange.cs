/*
 * When a product that keeps MRP lots gets a new MRP, this records a stock-adjustment document
 * describing the change. InHand works out how much stock sits at the current MRP and its sale
 * rate. KeepApartForMrpChangeAsync uses that to choose the record name and narration, numbers the
 * document in the store's financial year, then freezes the lots, adds, audits and emits it. p.Mrp
 * must still hold the old MRP when called, otherwise it returns early.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

public partial class CatalogService : ServiceBase
{
    /// <summary>
    /// A null b never matches, because a.Trim() is never null.
    /// </summary>
    internal static bool same(string a, string? b) => string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A schedule counts only while still pending and once its start date has been reached.
    /// </summary>
    internal static bool current(GstSchedule g, DateOnly today) =>
        g.Status == GstScheduleStatus.Pending && g.EffectiveFrom <= today;

    // --- Products: MRP change ---

    /// <summary>The stock held at the current MRP and the rate it sells at, or null
    /// when the MRP is not really changing or nothing is in hand.</summary>
    private static (decimal Qty, decimal Rate)? InHand(Product p, IReadOnlyList<Batch> lots, decimal newMrp)
    {
        if (!MrpLots.Kept(p) || p.Mrp <= 0 || newMrp <= 0 || newMrp == p.Mrp) return null;
        Batch? atMrp = lots.FirstOrDefault(b => b.Mrp == p.Mrp);
        (decimal qty, decimal rate) = lots.Count != 0
            ? (atMrp?.OnHand ?? 0m, atMrp is null ? p.SalePrice : MrpLots.Rate(atMrp, p.SalePrice))
            : (p.OnHand, p.SalePrice);
        return qty > 0 ? (qty, rate) : null;
    }

    private async Task KeepApartForMrpChangeAsync(PrilarexDb db, PostingScope scope, Session s, Product p, bool kept, decimal newMrp)
    {
        if (!kept || !MrpLots.Kept(p) || newMrp == p.Mrp) return;
        List<Batch> lots = await scope.MrpLotsAsync(p);
        (decimal Qty, decimal Rate)? held = InHand(p, lots, newMrp);
        // With no stock held and no lots there is nothing to record.
        if (held is null && lots.Count == 0) return;

        string name, words, stock;
        if (held is { } h)
        {
            name = MrpLots.RecordName(p.Mrp);
            words = MrpLots.MrpChangeWords(newMrp, h.Qty, p.Mrp, h.Rate);
            stock = Inv.S(h.Qty) + " in stock kept at MRP " + Inv.S(p.Mrp);
        }
        else
        {
            name = MrpLots.RecordChangedName(p.Mrp, newMrp);
            words = MrpLots.MrpChangedWords(p.Mrp, newMrp);
            stock = "no stock moved";
        }

        Store store = await StoreAsync(db, s.StoreId);
        DateOnly date = FinancialYear.Today(Clock, store.TimeZone);
        string fy = FinancialYear.For(date, store.FyStartMonth);
        var (number, docNo, series) = await scope.NextNumberAsync("ADJ", fy);
        Document doc = new()
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId, Type = DocType.StockAdjustment, Series = series, Fy = fy,
            Number = number, DocNo = docNo, BusinessDate = date, PostedAt = scope.Now, UserId = s.UserId,
            PartyName = name, Narration = p.Name + ": " + words, IdempotencyKey = MrpLots.RecordKey(p.Id), Version = 1
        };
        // Stock is set apart into a new holding only when no lots exist yet.
        if (held.HasValue && lots.Count == 0)
            await scope.KeepApartAsync(p, doc, held.Value.Qty, p.SalePrice);
        // Freezing runs in both branches, even when no stock moved.
        PostingScope.FreezeLots(p, lots, newMrp);
        db.Documents.Add(doc);
        scope.Audit("mrp.change", "Document", doc.Id, $"{p.Name}: MRP {Inv.S(p.Mrp)} -> {Inv.S(newMrp)}, {stock} ({docNo})");
        scope.Emit("Document", doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
    }
}
