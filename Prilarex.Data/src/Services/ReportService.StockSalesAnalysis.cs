/*
 * Builds the stock-and-sales report by reading products and every stock move from From onward. It
 * derives opening and closing positions, sorts the period's moves into purchase, sale, return and
 * adjustment columns by the type of their document, and adds the sale value of the bills booked in
 * the period. It then prices closing stock by the chosen rate and lists each product, either alone
 * or summed by category or brand. Alongside sit the definitions of the named entry books and small
 * helpers for gross profit, quantity-weighted figures, splitting a value over quantities and
 * tender-mode tests.
 */
namespace Prilarex.Data.Services;

using Microsoft.EntityFrameworkCore;

using Prilarex.Core;

/// <summary>The books, read from the ledger.</summary>
public partial class ReportService
{
    /// <summary>Stock and sales per product over a date range, priced by the chosen <paramref name="rate" /> and grouped by the chosen level for display.</summary>
    public virtual async Task<StockSalesReport> StockSalesAnalysisAsync(DateOnly from, DateOnly to,
        StockRate rate = StockRate.Cost, StockBy by = StockBy.Item, string? group = null, string? company = null, bool all = false)
    {
        // Equal dates pass and give a one-day report.
        if (to < from) throw new PrilarexException("The From date is after the To date.", "Date");

        // The context is disposed when the method returns, so every query below must finish inside
        // it.
        await using var db = Dbs.Create();

        // The chosen options travel with the report and with each grouped row built by
        // StockDrills.Rows.
        var args = new StockArgs { Rate = rate, By = by, Group = group, Company = company, All = all };
        // Category is loaded because grouping by Group reads Category.Name.
        var products = await db.Products.AsNoTracking().Include(p => p.Category).ToListAsync();
        var moves = await MovesAsync(db, from);
        // Every move read is on or after From, so the period's own moves are those up to To; the
        // ones after To set today's stock back to the closing.
        var inPeriod = moves.Where(m => m.Date <= to).ToList();
        var after = moves.Where(m => m.Date > to).ToList();

        // Opening comes from all moves read, and closing only from those after To. Moves on
        // Opening documents inside the period are added to the opening quantity later, from the
        // flow.
        var opening = Positions(products, moves);
        var closing = Positions(products, after);
        var (batches, laterByBatch) = await BatchesAsync(db, rate, after);
        var docs = await PeriodDocsAsync(db, from, to);
        // Moves on the documents in this set are skipped entirely when the flows are built.
        var leaveOut = await LeftOutAsync(db, docs);
        var origs = await DocsByIdAsync(db, docs.Values.Where(d => d.OriginalDocId != null).Select(d => d.OriginalDocId!.Value).Distinct().ToList());

        // What did the period do to each product
        var flows = new Dictionary<Guid, Flow>();
        // Creates a product's flow on first use, so only products with activity have an entry.
        Flow FlowOf(Guid productId)
        {
            if (!flows.TryGetValue(productId, out var flow)) flows[productId] = flow = new Flow();
            return flow;
        }

        // A move whose document is not among the period documents has a null type and falls to
        // Adjust.
        foreach (var m in inPeriod.Where(m => !leaveOut.Contains(m.DocumentId)))
        {
            var f = FlowOf(m.ProductId);
            switch (docs.GetValueOrDefault(m.DocumentId)?.Type)
            {
                // An opening document dated inside the period adds to the opening figure, not to a
                // movement column.
                case DocType.Opening: f.Opening += m.Qty; break;
                case DocType.Purchase: f.Purchase += m.Qty; break;
                // Return and sale columns negate the move, so a move of -5 records 5.
                case DocType.PurchaseReturn: f.PurchaseReturn -= m.Qty; break;
                case DocType.Sale: f.Sale -= m.Qty; break;
                case DocType.SaleReturn: f.SaleReturn += m.Qty; break;
                default: f.Adjust += m.Qty; break;
            }
        }

        // Its sale value: the taxable of the bills the period sold, less the goods a cancellation restores — the numbers the books cite
        foreach (var sale in await BookSalesAsync(db, from, to))
        {
            // Only sales whose entry, meaning the cancellation if there is one or else the bill,
            // is among the period documents count.
            if (!docs.ContainsKey(sale.EntryId)) continue;

            // With Sign, a sale of taxable 100 adds 100, a return takes 100 off, and cancelling
            // either reverses that.
            foreach (var l in sale.Bill.Lines) FlowOf(l.ProductId).SaleValue += sale.Sign * l.Taxable;
        }

        // A product with nothing to say for itself stays out
        var hidden = 0;
        var hiddenValue = 0m;
        var rows = new List<(Product Product, StockSalesRow Row)>();
        foreach (var p in products.OrderBy(x => x.NameLower, StringComparer.Ordinal))
        {
            // Products outside the group or company filter never count, not even toward the hidden
            // totals.
            if (!InScope(p, group, company)) continue;

            var f = flows.GetValueOrDefault(p.Id) ?? new Flow();
            var open = opening[p.Id].Qty + f.Opening;
            var close = closing[p.Id];
            // The product is dropped only when every quantity and the sale value are zero.
            if (open == 0m && close.Qty == 0m && f.Purchase == 0m && f.PurchaseReturn == 0m && f.Sale == 0m && f.SaleReturn == 0m && f.Adjust == 0m && f.SaleValue == 0m) continue;

            // Closing value is worked out before the listing test so that unlisted products still
            // add to hiddenValue.
            var closingValue = ValueAt(p, close.Qty, close.Value, rate, batches, laterByBatch);
            if (!Listed(p, all, true))
            {
                hidden++;
                hiddenValue += closingValue;
                continue;
            }

            rows.Add((p, new StockSalesRow(p.Name, p.BaseUnit, open, f.Purchase, f.PurchaseReturn, f.Sale, f.SaleReturn, f.Adjust, close.Qty, f.SaleValue, closingValue, 1, p.Id, StockDrills.ItemLedger(p.Id, from, to))));
        }

        // A product with no category or no brand gets the empty key; that group sorts last, since
        // false orders before true, and the rest sort by name ignoring case.
        IReadOnlyList<StockSalesRow> list = by == StockBy.Item
            ? rows.Select(x => x.Row).ToList()
            : rows.GroupBy(x => by == StockBy.Group ? x.Product.Category?.Name ?? "" : x.Product.Brand ?? "").OrderBy(g => g.Key == "").ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase).Select(g => StockDrills.Rows(g, args, from, to)).ToList();
        return new StockSalesReport(from, to, args, list, hidden, hiddenValue);
    }

    private sealed record LedgerEntry(DateOnly Date, DateTime PostedAt, Guid DocId, string Type, string Narration, decimal Debit, decimal Credit, string Note);

    /// <summary>
    /// When a cancellation is present, its date, number and id stand for the entry; otherwise the
    /// bill's do.
    /// </summary>
    internal sealed record BookSale(Document Bill, Document? Cancellation)
    {
        // A sale counts up and a return down; a cancellation turns either round
        public decimal Sign => (Bill.Type == DocType.Sale ? 1m : -1m) * (Cancellation == null ? 1m : -1m);
        public DateOnly Date => Cancellation?.BusinessDate ?? Bill.BusinessDate;
        public string DocNo => Cancellation is { } c ? $"{c.DocNo} · Cancels {Bill.DocNo}" : Bill.DocNo;
        public Guid EntryId => Cancellation?.Id ?? Bill.Id;
    }

    // ---------- Day book ----------

    /// <summary>The entry types the Day book leaves out, each with the reason.</summary>
    public static readonly IReadOnlyDictionary<DocType, string> DayBookLeavesOut = new Dictionary<DocType, string>
    {
        [DocType.Opening] = "an opening balance or opening stock is where the books begin, not a voucher of the day",
        [DocType.SaleChallan] = "a challan moves goods only; it enters the Day book as the sale bill made from it",
        [DocType.CounterChallan] = "a challan moves goods only; it enters the Day book as the sale bill made from it",
    };

    /// <summary>Every entry type the Day book shows: all but those it leaves out.</summary>
    public static readonly DocType[] DayBookTypes = Enum.GetValues<DocType>().Where(t => !DayBookLeavesOut.ContainsKey(t)).ToArray();

    /// <summary>Every named book and the entry types it covers, in book order.</summary>
    public static readonly IReadOnlyDictionary<string, (string Title, DocType[] Types)> EntryBooks = new Dictionary<string, (string Title, DocType[] Types)>
    {
        // The Day book reuses DayBookTypes, so it covers every type except the ones left out
        // above.
        ["day"] = ("Day book", DayBookTypes),
        ["sale"] = ("Sale book", [DocType.Sale]),
        ["sales"] = ("Sales and returns", [DocType.Sale, DocType.SaleReturn]),
        ["purchase"] = ("Purchase book", [DocType.Purchase]),
        ["receipt"] = ("Receipt book", [DocType.Receipt]),
        ["payment"] = ("Payment book", [DocType.Payment, DocType.Expense]),
        ["contra"] = ("Contra book", [DocType.Contra]),
        ["cn"] = ("Credit notes (sale returns)", [DocType.SaleReturn]),
        ["dn"] = ("Debit notes (purchase returns)", [DocType.PurchaseReturn]),
        ["journal"] = ("Journal book", [DocType.Journal]),
        ["notes"] = ("Debit / Credit note book", [DocType.DebitNote, DocType.CreditNote]),
    };
    private static readonly DocType[] SalesTypes = [DocType.Sale, DocType.SaleReturn];
    private static readonly string[] CashBankCodes = ["1000", "1020", "1030", "1010"];
    private static readonly DocType[] DealingTypes = [DocType.Sale, DocType.SaleReturn, DocType.Purchase, DocType.PurchaseReturn, DocType.Receipt, DocType.Payment, DocType.Expense];

    // ---------- Helpers ----------

    private static decimal LineSum(Func<DocumentLine, decimal> f, IEnumerable<(decimal Qty, DocumentLine Line)> g) => g.Sum(x => x.Qty * f.Invoke(x.Line));

    /// <summary>
    /// Both age bounds are inclusive.
    /// </summary>
    private static decimal AgedOutstanding(int min, int max, IEnumerable<OutstandingBill> bills) => bills.Where(b => b.AgeDays >= min && b.AgeDays <= max).Sum(b => b.Outstanding);

    /// <summary>
    /// Each line's figures are scaled by its paired quantity: two lines' worth at taxable 50 and
    /// cost 30 give taxable 100, cost 60 and profit 40.
    /// </summary>
    internal static GrossProfitRow GrossRow(DateOnly? date, string docNo, string party, string item, IEnumerable<(decimal Qty, DocumentLine Line)> ls, Guid? doc, Guid? product, DrillTo below)
    {
        var g = ls.ToList();
        var taxable = g.Sum(x => x.Qty * x.Line.Taxable);
        var cost = g.Sum(x => x.Qty * x.Line.CostAmount);
        return new GrossProfitRow(date, docNo, party, item, g.Sum(x => x.Qty * x.Line.BaseQty), taxable, cost, taxable - cost, ProfitPercent(taxable, cost), doc, product, below);
    }

    /// <summary>
    /// Gives the quantity-weighted average of a figure. Parts of quantity 1 at 10 and 3 at 20 give
    /// 70/4 = 17.5. When the total quantity is zero, the first part's figure is used, so the list
    /// must not be empty.
    /// </summary>
    private static decimal Weighted(IReadOnlyList<MrpPart> parts, Func<MrpPart, decimal> figure)
    {
        var qty = parts.Sum(x => x.Qty);
        return qty == 0m
            ? figure(parts[0])
            : parts.Sum(x => x.Qty * figure(x)) / qty;
    }

    /// <summary>
    /// A single quantity takes the whole value. When every quantity is positive, Rounding.Allocate
    /// splits it. Otherwise each share but the last is its rounded quantity times average, and the
    /// last takes value minus the others, so the shares always sum to value.
    /// </summary>
    private static decimal[] Share(decimal value, IReadOnlyList<decimal> qtys, decimal average)
    {
        if (qtys.Count == 1) return [value];

        if (qtys.All(q => q > 0m)) return Rounding.Allocate(value, qtys);

        var shares = qtys.Select(q => Rounding.Money(q * average)).ToArray();
        shares[^1] = value - shares[..^1].Sum();
        return shares;
    }

    internal static bool IsCash(TenderMode m) => m == TenderMode.Cash;

    internal static bool IsUpi(TenderMode m) => m == TenderMode.Upi;

    /// <summary>
    /// True for any mode other than Cash and Upi.
    /// </summary>
    internal static bool IsNeitherCashNorUpi(TenderMode m) => m switch { TenderMode.Cash or TenderMode.Upi => false, _ => true };
}
