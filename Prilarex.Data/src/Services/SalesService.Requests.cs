using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// POS sales engine: POST a Document (type 2 ใบขาย) with its lines, update stock &
/// costing, and returns/voids — all inside one transaction.
/// </summary>
public partial class SalesService : ServiceBase
{
    private static async Task<Dictionary<Guid, List<Document>>> TakenAsync(
        PrilarexDb db, IReadOnlyCollection<Document> bills)
    {
        var chains = new Dictionary<Guid, List<Document>>();
        // Only sale bills (type 2) get chains; other documents are ignored.
        var roots = bills.Where(b => b.Type == DocType.Sale).ToList();

        // First recover same-store claims through their explicit exchange foreign keys.
        var notes = new Dictionary<Guid, Document>();
        var cursor = roots.Select(b => b.Id).Distinct().ToList();
        var scannedLevels = 0;
        // Each pass loads one more level of links, so at most MaxExchangeLinks round trips run;
        // ids already loaded are not queued again, which stops cycles early.
        while (scannedLevels++ < MaxExchangeLinks && cursor.Count > 0)
        {
            // The first pass reads the bills themselves; later passes read the returns their links
            // name.
            var loaded = await db.Documents.AsNoTracking()
                .Include(d => d.Tenders)
                .Where(d => cursor.Contains(d.Id) && (d.Type == DocType.Sale || d.Type == DocType.SaleReturn))
                .ToListAsync();
            foreach (var note in loaded) notes[note.Id] = note;
            cursor = loaded
                .Where(note => note.ExchangeLinkId.HasValue && !notes.ContainsKey(note.ExchangeLinkId.Value))
                .Select(note => note.ExchangeLinkId!.Value)
                .Distinct()
                .ToList();
        }

        foreach (var root in roots)
        {
            var chain = new List<Document>();
            var valid = true;
            var pointer = root.ExchangeLinkId;
            while (pointer.HasValue)
            {
                // A link is dropped when its target is missing, belongs to another store, was
                // posted after the root, repeats a bill already in the chain, or would exceed
                // MaxExchangeLinks; one bad link discards the whole chain.
                if (!notes.TryGetValue(pointer.Value, out var target) ||
                    target.StoreId != root.StoreId || target.PostedAt > root.PostedAt ||
                    chain.Contains(target) || chain.Count >= MaxExchangeLinks)
                {
                    valid = false;
                    break;
                }
                chain.Add(target);
                pointer = chain[^1].ExchangeLinkId;
            }
            // The walk collects newest first, so reversing stores the chain oldest first.
            if (valid) { chain.Reverse(); chains[root.Id] = chain; }
        }

        // Fill in mirrors that predate the exchange FK columns from their receipt references.
        var unresolved = roots.Select(b => (bill: b, nos: ReturnsAdjusted(b.Narration)))
            .Where(x => x.nos.Count > 0)
            .ToList();
        if (unresolved.Count == 0) return chains;

        var nos = unresolved.SelectMany(x => x.nos).Distinct().ToList();
        var byNo = await db.Documents.AsNoTracking()
            .Include(d => d.Tenders)
            .Where(d => d.Type == DocType.SaleReturn && nos.Contains(d.DocNo))
            .ToListAsync();
        // Entries found here overwrite chains rebuilt from links for the same bill.
        foreach (var (bill, refs) in unresolved)
        {
            // When several bills share a number, the first match in the loaded list for the same
            // store and not posted later is taken.
            var targets = refs.Select(no => byNo.FirstOrDefault(d => d.DocNo == no &&
                    d.StoreId == bill.StoreId && d.PostedAt <= bill.PostedAt))
                .ToList();
            // A receipt-number chain is kept only when every reference resolves; any miss leaves
            // the bill's earlier entry, if any, in place.
            if (targets.All(d => d is not null))
                chains[bill.Id] = targets.Select(d => d!).ToList();
        }
        return chains;
    }
}

/// <summary>
/// One sale line as cashier UI sends it. <see cref="UnitPrice"/> null = resolve from
/// the price list (wholesale price order #2 when the customer qualifies, else retail
/// order #1). An explicit price is the cashier's override and must travel through
/// <see cref="SaleContext.SalePriceOverrideReason"/>.
/// <see cref="KeptLineId"/> — the held receipt line this emergency scan adds to
/// (no cashier pick); null means no such line was carried in.
/// </summary>
public sealed record SaleLineRequest
{
    public required Guid ProductId { get; init; }
    /// <summary>
    /// Unit defaults to empty rather than null.
    /// </summary>
    public string Unit { get; init; } = "";
    public required decimal Qty { get; init; }
    public decimal? UnitPrice { get; init; }
    public decimal DiscountPercent { get; init; }
    public decimal DiscountAmount { get; init; }
    public Guid? BatchId { get; init; }
    public decimal TypedFreeQty { get; init; }
    public Guid? KeptLineId { get; init; }
}

public sealed record TenderRequest(
    TenderMode Mode,
    decimal Amount,
    string Reference = "",
    PaymentVerification Verification = PaymentVerification.CashierConfirmed);

/// <summary>
/// Delivery rider captured at payment for delivery-flagged bills (<see cref="SaleContext.Delivery"/>).
/// </summary>
public sealed record DeliveryRequest(string Address, string Phone, string Notes);
