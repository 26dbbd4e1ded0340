using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// The business reports, read-only. Each one returns a <see cref="ReportTable"/>.
/// </summary>
public partial class ReportService(DbFactory dbs)
{
    private readonly DbFactory Dbs = dbs;

    /// <summary>
    /// This text is shared as the basis of product performance, the register's cost view and profit
    /// and loss, so changing it changes all three.
    /// </summary>
    public const string MarginBasis =
        "Gross margin = net sales (taxable value, after discounts and returns) − cost of goods sold at moving " +
        "weighted-average cost when each sale was posted. Tax is excluded from both.";
    public const string CancelledLaterNote = "A bill cancelled on a later day is taken off on that day.";
    public const string FreeNote = "Qty sold includes the free units given at the counter; Free shows them on their own.";
    private const string RegisterBasis = "Taxable value (before GST), as the account keeps it. Cancelled bills are left out; " +
        "a bill changed with Modify Bill stays, with its credit note.";

    private const string WalkIn = "Cash";

    /// <summary>Non-cancelled docs of the given types in a business-date range, with their lines and
    /// tenders, which the registers, the tax summary and the payment modes read.</summary>
    private async Task<List<Document>> DocsAsync(PrilarexDb db, DateOnly from, DateOnly to, params DocType[] types) =>
        await db.Documents.Include(d => d.Lines).Include(d => d.Tenders)
            .Where(d => types.Contains(d.Type) && d.BusinessDate >= from && d.BusinessDate <= to
            && d.Status != DocStatus.Cancelled).ToListAsync();

    /// <summary>Day-wise: bills, taxable sales, discount given, returns, taxable net, GST, average bill.</summary>
    public virtual async Task<ReportTable> DailySalesAsync(DateOnly from, DateOnly to)
    {
        await using var db = Dbs.Create();
        var docs = await DocsAsync(db, from, to, SalesTypes);
        // leaveOut holds the ids to skip. modified counts, per business date, the changed-bill
        // pairs reported in the last column.
        var (leaveOut, modified) = await SalesService.ModifyPairsAsync(db, docs);

        var t = new ReportTable
        {
            Title = $"Daily sales {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns = new List<ReportColumn>
            {
                new("Date", ColKind.Date, false), new("Bills", ColKind.Int, false), new("Sales", ColKind.Money, false),
                new("Discount", ColKind.Money, false), new("Returns", ColKind.Money, false), new("Net sales", ColKind.Money, false),
                new("Taxable", ColKind.Money, false), new("GST", ColKind.Money, false), new("Avg bill", ColKind.Money, false),
                new("Modified bills", ColKind.Int, false),
            },
            // A bill and its Modify Bill replacement are one sale, not two: the register keeps both as separate
            // lines, but a sale counts once.
            Basis = "Amounts include GST unless labelled Taxable. Cancelled bills excluded. A bill changed with Modify Bill " +
                "the same day counts once, as its new bill (the Sale register keeps both, as GST needs).",
        };
        // Pairs from ModifyPairsAsync are dropped before grouping, so a bill changed the same day
        // is counted once, as its new bill.
        foreach (var g in docs.Where(d => !leaveOut.Contains(d.Id)).GroupBy(d => d.BusinessDate))
        {
            var sales = g.Where(d => d.Type == DocType.Sale).ToList();
            var rets = g.Where(d => d.Type == DocType.SaleReturn).ToList();
            // GST is net of return credits. Returns take off CGST, SGST, IGST and cess alike.
            decimal gst = sales.Sum(d => d.Cgst + d.Sgst + d.Igst + d.Cess) - rets.Sum(d => d.Cgst + d.Sgst + d.Igst + d.Cess);
            t.Rows.Add(new ReportRow(new object[]
            {
                g.Key,
                sales.Count,                                                // Bills
                sales.Sum(d => d.Total),                                    // Sales (incl. GST)
                sales.Sum(d => d.ItemDiscount + d.SchemeDiscount + d.BillDiscount), // Discount given
                rets.Sum(d => d.Total),                                     // Returns (incl. GST)
                sales.Sum(d => d.Total) - rets.Sum(d => d.Total),           // Net sales
                sales.Sum(d => d.Taxable) - rets.Sum(d => d.Taxable),       // Taxable, net of returns
                gst,                                                        // GST net of return credits
                sales.Count == 0 ? 0m : Rounding.Money(sales.Sum(d => d.Total) / sales.Count),
                modified.GetValueOrDefault(g.Key),                          // changed-bill pairs left out, counted once
            }));
        }
        // The Bills and Modified bills cells are always ints in this report, so the casts hold.
        // Avg bill has no total because adding up daily averages gives no meaningful figure.
        t.Totals = new object[] { "Total", t.Rows.Sum(r => (int)r.Cells[1]), Sum(t, 2), Sum(t, 3), Sum(t, 4), Sum(t, 5),
            Sum(t, 6), Sum(t, 7), null, t.Rows.Sum(r => (int)r.Cells[9]) };
        return t;
    }

    /// <summary>
    /// Adds one column over all rows, counting any cell that is not a decimal (null, text, a tag)
    /// as 0. Blank and cancelled cells therefore never break a total.
    /// </summary>
    private static decimal Sum(ReportTable t, int col) => t.Rows.Sum(r => r.Cells[col] is decimal d ? d : 0m);

    /// <summary>Documents in register order (date, then time posted, then series, then number) — the query side of
    /// <see cref="RegisterOrderExtensions.ForRegister"/>, for a register that builds its own query.</summary>
    public static IOrderedQueryable<Document> RegisterOrder(IQueryable<Document> docs) =>
        docs.OrderBy(d => d.BusinessDate).ThenBy(d => d.PostedAt).ThenBy(d => d.Series).ThenBy(d => d.Number);

#if false // Left out of the build: another version of the bill-wise register, RegisterBillsAsync (ReportService.Registers.cs), written against another data model (Document.Items, SalesReturn, Reversal, CostService, Tag, ReportStyle).
    /// <summary>A Sales Book: every bill of the chosen kinds in a period.</summary>
    public virtual async Task<ReportTable> RegisterAsync(DateOnly from, DateOnly to, params DocType[] types)
    {
        await using var db = Dbs.Create();
        var docs = await db.Documents.Where(d => types.Contains(d.Type) && d.BusinessDate >= from && d.BusinessDate <= to)
            .Include(d => d.Reversal)
            .ThenInclude(z => z!.SalesReturn)
            .AsNoTracking().ForRegister().ToListAsync();
        CostService.ForSales(docs);

        // A bill changed with Modify Bill stays as a line; the line carries "Replaced by …", and its Remarks tie the pair.
        var replacedBy = await ReplacedByAsync(db, docs, types.Single());

        // Only Owner and Manager get Cost and Profit in columns 8 and 9. Everyone else gets a
        // payment label and a return mode in the same slots, so the column count stays the same.
        bool showCost = Current.Role is Role.Owner or Role.Manager;
        bool sales = types.Single() == DocType.Sale;
        var t = new ReportTable
        {
            Title = types.Single() == DocType.Sale ? "Sales register" : "Sale returns register",
            Columns = new List<ReportColumn>
            {
                new("Date", ColKind.Date, false), new("No.", ColKind.Text, false), new("Customer", ColKind.Text, false),
                new("GSTIN", ColKind.Text, false), new("Taxable", ColKind.Money, false), new("CGST+SGST", ColKind.Money, false),
                new("IGST", ColKind.Money, false), new("Total", ColKind.Money, false),
                // Gross margin needs cost and profit: the owner's and the manager's view, and no one else's.
                showCost ? new("Cost", ColKind.Money, false) : new("Flag", ColKind.Text, false),
                showCost ? new("Profit", ColKind.Money, false) : new("Cash", ColKind.Text, false),
                new("Status", ColKind.Text, false), new("Remarks", ColKind.Text, false),
            },
            Basis = showCost
                ? "Cost and profit are taxable; profit at the cost posted with the bill. " + MarginBasis +
                  " Lines reversed by a later bill's return are eliminated when printed in the combined daily sale register."
                : RegisterBasis,
            Notes = { CancelledLaterNote },
        };
        bool hasReplaced = false;
        bool hasFree = false;
        foreach (var d in docs)
        {
            // An item written off on this return never rejoins stock.
            decimal cost = d.CostTotal;
            // The null-forgiving access assumes every sale return has its SalesReturn loaded. The
            // Include above loads it through Reversal.
            bool writtenOff = d.Type == DocType.SaleReturn && d.SalesReturn!.WriteOff;
            // Stock returned but not reused is written off, so its cost comes off this return's
            // cost. Example: 5 returned, 2 reused, cost price ₹40 gives (5 − 2) × 40 = ₹120 taken
            // off. Math.Max keeps the adjustment at zero or more, so a return with more reused
            // than returned never adds cost.
            if (writtenOff)
                cost -= Math.Max(0, Rounding.Money((decimal)(d.SalesReturn.QtyReturned - d.SalesReturn.QtyReused) * d.CostPrice));
            decimal split = d.Cgst + d.Sgst;
            // Status text is chosen in this order: a cancelled bill has none, then "Replaced by …"
            // from Modify Bill, then "Adjusted bill" for a bill that adjusts a cancelled bill in
            // this same list. Anything else reads "Active".
            string? replacement = d.Status == DocStatus.Cancelled ? null
                : replacedBy.TryGetValue(d.Id, out string? r) ? r : d.AdjustsId is { } orig
                && docs.Any(x => x.Id == orig && x.Status == DocStatus.Cancelled) ? "Adjusted bill" : null;
            hasReplaced |= replacement is not null;
            // A cancelled row's money is struck through: it sits in the register for the trail, but in no total.
            bool cancelled = d.Status == DocStatus.Cancelled;
            // Sum adds only cells that hold a decimal. Wrapping a cancelled row's amounts in a tag
            // keeps them visible, but they add nothing to any column total.
            object Money(decimal? v) => cancelled && v is decimal ? Tag.Cancelled(v.Value) : (object?)v;
            string Remarks() => Tag.Note(Tag.Remarks(
                d.Type == DocType.SaleReturn && d.SalesReturn!.Reason is { Length: > 0 } reason ? $"Return reason: {reason}" : null,
                writtenOff ? $"Write-off: {Inv.Inr(d.CostTotal - cost)} loss — {d.SalesReturn!.QtyReturned - d.SalesReturn.QtyReused} {d.Items.Where(i => i.Free <= 0).OrderByDescending(i => i.Qty).Select(i => i.Name).FirstOrDefault() ?? "item"}{(d.SalesReturn.QtyReturned - d.SalesReturn.QtyReused == 1 ? "" : "s")} discarded; shown in COGS." : null));
            t.Rows.Add(new ReportRow(new object[]
            {
                d.BusinessDate, d.DocNo, d.PartyName, d.PartyGstin, Money(d.Taxable), Money(split), Money(d.Igst), Money(d.Total),
                showCost ? Money(cost) : d.Type == DocType.Sale ? "Cash" : "Refund",
                showCost ? Money(Rounding.Money(d.Taxable - cost)) : ReturnMode(d),
                cancelled ? Tag.Cancelled("Cancelled").ToString() : replacement ?? "Active",
                Remarks()?.ToString() ?? "",
            }, default, default, d.Id)
            {
                Class = CancellationClasses.For(d),
                Marker = Tag.Note(cancelled ? Tag.Cancelled() : SalesService.InternalMarker(d)),
            });

            // Free items are not taxable sale value. Keep them visibly apart from paid items.
            var free = d.Items.Where(i => i.Free > 0).ToList();
            // Free units go on their own row with zero taxable, GST and total, so the bill's
            // taxable sale value is left as it was. Only their cost, shown to cost viewers as a
            // negative profit, affects margin.
            if (free.Count > 0)
            {
                hasFree = true;
                // Free cost and value are each qty × unit price, summed over the bill's free lines
                // and then rounded once. Example: 2 free at cost ₹15 and 1 free at cost ₹30 gives
                // ₹60.
                decimal freeCost = Rounding.Money(free.Sum(i => (decimal)i.Free * i.CostPrice));
                decimal freeValue = Rounding.Money(free.Sum(i => (decimal)i.Free * i.Price));
                t.Rows.Add(new ReportRow(new object[] {
                    d.BusinessDate, d.DocNo + "-FREE", "Free: " + d.PartyName, d.PartyGstin,
                    Money(0m), Money(0m), Money(0m), Money(0m), showCost ? Money(freeCost) : "Free replacement",
                    showCost ? Money(-freeCost) : FreeValueLabel(freeValue), cancelled ? Tag.Cancelled("Cancelled").ToString() : "Free item detail",
                    Tag.Note(cancelled ? Tag.Cancelled() : Tag.Remarks("Free side of the same counter return", $"Item value {Inv.Inr(freeValue)} · cost {Inv.Inr(freeCost)}"))?.ToString() ?? "" }, default, default, d.Id)
                { Class = cancelled ? "cancelled" : "free", Marker = Tag.Note(cancelled ? Tag.Cancelled() : Tag.Free()!) });
            }
        }
        t.Totals = new object[]
        {
            "Total", null, null, null, Sum(t, 4), Sum(t, 5), Sum(t, 6), Sum(t, 7),
            showCost ? Zero(Sum(t, 8)) : null, showCost ? Zero(Rounding.Money(Sum(t, 4) - Sum(t, 8))) : null, null, null,
        };
        t.MetricBasis = Tag.NonZero(null);
        if (t.Totals[8] is not null || t.Totals[9] is not null)
            t.Style.Add(new ReportStyle(null, 8, NonZeroStyle.State.Neutral, "Gross profit includes rounded per-line positives and negatives; exact totals are in the export (rule 9)."));
        foreach (var x in t.Rows.Where(x => x.Style.Any(s => s.Col == 7 && s.State != NonZeroStyle.State.Zero)))
            x.Note = Tag.Note((string?)x.Note, "Gross profit is positive (a gain at line level).");
        if (hasReplaced)
            t.Notes.Add(ReplacedBasis(sales));
        if (hasFree)
            t.Notes.Add("Free items are shown as separate rows or labels beside the paid bill: they had a value and sometimes a cost, but contribute nothing to taxable sales (gross margin already includes any cost lost).");
        t.Style.Add(new ReportStyle(null, -1, NonZeroStyle.State.Neutral, Tag.Note(t.Rows.Aggregate(ChangeTapeSummary.Zero, (s, r) => s.Add(r.Marker)).Advisory)!.ToString()));
        return t;
    }
#endif

    /// <summary>The replacement for each original bill, where a bill was changed with Modify Bill.</summary>
    private static async Task<Dictionary<Guid, string>> ReplacedByAsync(PrilarexDb db, IReadOnlyCollection<Document> docs, DocType kind)
    {
        // The link is kept on the new bill: its ExchangeLinkId names the bill it replaced (the
        // chain SalesService walks runs from the newer bill to the older). An empty list queries
        // nothing.
        Guid[] originals = docs.Select(d => d.Id).ToArray();
        if (originals.Length == 0)
            return new();
        // The replacement must be the same document kind as the register. Its number is fetched
        // even when that bill falls outside this period's list.
        var byOriginal = (await db.Documents.Where(d => d.Type == kind && d.ExchangeLinkId != null && originals.Contains(d.ExchangeLinkId.Value))
            .Select(d => new { Original = d.ExchangeLinkId!.Value, d.DocNo }).ToListAsync())
            .GroupBy(d => d.Original).ToDictionary(g => g.Key, g => g.First().DocNo);
        var result = new Dictionary<Guid, string>();
        foreach (var d in docs)
            if (byOriginal.TryGetValue(d.Id, out string? no))
                result[d.Id] = $"Replaced by {no}"
                               + (d.Status != DocStatus.Cancelled ? "" : $" (billed on {d.BusinessDate:dd-MM-yyyy})");
        return result;
    }

    /// <summary>The shared basis sentence for a register that keeps bills changed with Modify Bill.</summary>
    internal static string ReplacedBasis(bool creditNoteHere) => "A bill changed with Modify Bill stays in this register as \"Replaced by …\", " +
                                                                 "and in its total, as the GST record needs; " +
                                                                 (creditNoteHere ? "its credit note is in it too, under Debit. " : "its credit note is in the Sale return register. ") +
                                                                 "Daily sales counts a bill changed the same day once, as its new bill.";

    internal static string ReplacedTotal(int count, decimal amount) => $"incl. {count} replaced bill{(count == 1 ? "" : "s")} ₹{Inv.Inr(amount)}";

    private static async Task<string> ReplacedNoteAsync(PrilarexDb db, IReadOnlyCollection<Document> docs, DocType kind)
    {
        // Only the sales register carries the replaced-bill note; for any other kind this returns
        // an empty string.
        if (kind != DocType.Sale)
            return "";
        var replacedBy = await ReplacedByAsync(db, docs, kind);
        // Cancelled originals are left out, so only bills that still count are included in the
        // credit amount and its count.
        var stay = docs.Where(d => d.Status != DocStatus.Cancelled && replacedBy.ContainsKey(d.Id)).ToList();
        return stay.Count == 0 ? "" : $" {ReplacedBasis(creditNoteHere: true)} " +
            $"Credit {ReplacedTotal(stay.Count, stay.Sum(d => d.Taxable))}.";
    }

#if false // Left out of the build: another version of BookSalesAsync (ReportService.BookSales.cs): raw SQL on tables this database does not have (Gstn, GstService).
    private static async Task<List<BookSale>> BookSalesAsync(PrilarexDb db, DateOnly from, DateOnly to)
    {
        // The b2b and b2cs tables are rebuilt for the period first, so the query below reads
        // current figures.
        foreach (var table in new[] { "b2b", "b2cs" })
            await (await Gstn.Create(db)).RebuildAsync(from, to, table);
        string col = await GstService.TypeColumnAsync(db);
        // Seq is the bill's number inside its own type.
        string seqRow(string typeCol, string prefix) =>
            $"ROW_NUMBER() OVER (PARTITION BY `{typeCol}` ORDER BY `POSTING_DATE`, `INVOICE_SERIES`, "
            + $"CAST(`INVOICE_NUMBER` AS INTEGER))";
        return await db.Database.SqlQueryRaw<BookSale>(
            $"SELECT {seqRow(GstService.TypeColumn, "S")} AS Seq, `POSTING_DATE` AS Date, `INVOICE_SERIES` AS Series, " +
            "CAST(`INVOICE_NUMBER` AS INTEGER) AS Number, `PARTY_NAME` AS Party, `PARTY_GSTIN` AS Gstin, " +
            "`PLACE_OF_SUPPLY` AS State, `HSN_SAC` AS HsnSac, `CATEGORY` AS Category, `QTY.` AS Qty, " +
            "`TAXABLE_VALUE` AS Taxable, COALESCE(`CGST`,0)+COALESCE(`SGST`,0)+COALESCE(`CESS`,0) AS CgstSgst, COALESCE(`IGST`,0) AS Igst, " +
            "`TOTAL_INVOICE_VALUE` AS Total, 'S' AS ReturnType, NULL AS Reason, 0 AS Cancelled " +
            $"FROM `documents` WHERE `{GstService.TypeColumn}`='S' AND `POSTING_DATE`>=@p0 AND `POSTING_DATE`<=@p1 UNION ALL " +
            $"SELECT {seqRow(GstService.TypeColumn, "R")}, `POSTING_DATE`, `INVOICE_SERIES`, CAST(`INVOICE_NUMBER` AS INTEGER), `PARTY_NAME`, " +
            "`PARTY_GSTIN`, `PLACE_OF_SUPPLY`, `HSN_SAC`, `CATEGORY`, `QTY.`, `TAXABLE_VALUE`, COALESCE(`CGST`,0)+COALESCE(`SGST`,0)+COALESCE(`CESS`,0), COALESCE(`IGST`,0), `TOTAL_INVOICE_VALUE`, 'R', NULL, 0 " +
            $"FROM `sale_returns` WHERE `{GstService.TypeColumn}`='R' AND `POSTING_DATE`>=@p0 AND `POSTING_DATE`<=@p1 ORDER BY `POSTING_DATE`, `INVOICE_SERIES`, CAST(`INVOICE_NUMBER` AS INTEGER)",
            from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd")).AsNoTracking().ToListAsync();
    }
#endif

#if false // Left out of the build: another version of ItemPerformanceAsync (ReportService.ExpiryAndPerformance.cs), written against Document.Items.
    /// <summary>Product performance: qty sold, free units, net sales, cost and gross margin per item, or per
    /// category; returns are taken off.</summary>
    public virtual async Task<ReportTable> ProductPerformanceAsync(DateOnly from, DateOnly to, bool byCategory = false)
    {
        await using var db = Dbs.Create();
        var docs = await db.Documents.Where(d => SalesTypes.Contains(d.Type) && d.BusinessDate >= from
                && d.BusinessDate <= to && d.Status != DocStatus.Cancelled)
            .Include(d => d.Items).AsNoTracking().ToListAsync();
        var categories = byCategory
            ? await db.Products.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Category)
            : new Dictionary<Guid, string>();
        // A return line carries sign −1, so returns subtract from every qty and amount summed per
        // group. Example: 10 sold and 3 returned gives 7.
        var lines = docs.SelectMany(d => d.Items.Select(i => (Sign: d.Type == DocType.SaleReturn ? -1m : 1m, Item: i)));

        var t = new ReportTable
        {
            Title = (byCategory ? "Category performance" : "Product performance") + $" {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns = new List<ReportColumn>
            {
                new(byCategory ? "Category" : "Item", ColKind.Text, false), new("Qty sold", ColKind.Qty, false),
                new("Free", ColKind.Qty, false), new("Net sales", ColKind.Money, false), new("Cost", ColKind.Money, false),
                new("Gross margin", ColKind.Money, false),
            },
            Basis = MarginBasis,
            Notes = { FreeNote, CancelledLaterNote },
        };
        // With byCategory set, a product missing from Products, or one with a null category, falls
        // into the "" group. Groups sort by key ignoring case.
        foreach (var g in lines.GroupBy(x => byCategory ? categories.GetValueOrDefault(x.Item.ProductId) ?? "" : x.Item.Name)
                     .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Qty sold includes free units, as FreeNote says. Free repeats them on their own.
            decimal qty = g.Sum(x => x.Sign * ((decimal)x.Item.Qty + (decimal)x.Item.Free));
            decimal free = g.Sum(x => x.Sign * (decimal)x.Item.Free);
            decimal sales = g.Sum(x => x.Sign * x.Item.Taxable);
            // Cost covers paid and free units alike, at the line's cost price, with the return
            // sign applied. Example: 4 paid + 1 free at ₹50 gives ₹250.
            decimal cost = Rounding.Money(g.Sum(x => x.Sign * ((decimal)x.Item.Qty + (decimal)x.Item.Free) * x.Item.CostPrice));
            t.Rows.Add(new ReportRow(new object[] { g.Key, qty, free, sales, cost, Rounding.Money(sales - cost) }));
        }
        t.Totals = new object[] { "Total", null, null, Sum(t, 3), Sum(t, 4), Sum(t, 5) };
        return t;
    }
#endif

#if false // Left out of the build: another version of StockAsync (ReportService.StockAndTax.cs), written against another data model (Movements, ExpiryInfo, ReorderService, BatchCosts).
    /// <summary>Stock position: what is on the shelves today, valued at cost — and at selling price alongside.
    /// Qty here is the running balance of the stock movements.
    /// <paramref name="today"/> anchors expiry so the report reads the same a day later;
    /// unset, it is the current business date.</summary>
    public virtual async Task<ReportTable> StockPositionAsync(string? rack = null, bool lowOnly = false, DateOnly? today = null)
    {
        string rackPart = rack is { Length: > 0 } ? $" · rack {rack}" : "";
        string subject = lowOnly ? "Items low on stock" : "Stock position";
        await using var db = Dbs.Create();
        // Without an explicit date the current business date is used, so the expiry colours follow
        // the day the report is run.
        if (today is null)
        {
            var (co, now) = await SessionService.OpenContextAsync(db);
            today = SessionService.BusinessDate(co, now);
        }
        var expiry = await ExpiryInfo.BatchesPerProductAsync(db);
        var products = await db.Products.OrderBy(p => p.Name).ToListAsync();
        // Qty is total in minus total out across every movement of the product. A product with no
        // movements has no entry and reads as 0.
        var balances = await db.Movements.GroupBy(m => m.ProductId).Select(g => new { g.Key, Qty = g.Sum(m => m.QtyIn) - g.Sum(m => m.QtyOut) }).ToDictionaryAsync(x => x.Key, x => x.Qty);

        var t = new ReportTable
        {
            Title = subject + rackPart,
            Columns = new List<ReportColumn>
            {
                new("Item", ColKind.Text, false), new("Rack", ColKind.Text, false), new("Qty on hand", ColKind.Qty, false),
                new("Cost value", ColKind.Money, false), new("Retail value", ColKind.Money, false), new("Next to expire", ColKind.Date, false),
            },
            Basis = "Qty is the running stock balance, the same figure the Stock and Products screens show (a correction " +
                "line, not a sale, carries a failed credit note). Next-to-expire is the earliest expiry among this " +
                "product's batches on hand; expired stock counts nowhere (G2).",
        };
        // A product tracked by batch values the units on the shelves at the batches' cost and MRP; untracked
        // products keep their own prices on their whole running balance.
        var batches = await db.Batches.Select(b => new { b.ProductId, b.Cost, b.Mrp }).ToListAsync();
        foreach (var p in products)
        {
            if (rack is { Length: > 0 } && p.Rack != rack)
                continue;
            int onHand = balances.GetValueOrDefault(p.Id);
            // With lowOnly set, a product without a reorder level (0 or less) never appears, and
            // neither does one at or above its level. Example: reorder at 10 lists 9 on hand but
            // not 10.
            if (lowOnly && (p.ReorderAt <= 0 || onHand >= p.ReorderAt))
                continue;
            decimal cost = p.Cost, mrp = p.Mrp;
            // Batch-tracked products take cost and MRP from their batches for the units on hand;
            // other products use their own cost and MRP.
            if (p.TracksBatches)
                (cost, mrp) = BatchCosts.StockValueAndMrp(batches.Where(b => b.ProductId == p.Id), onHand);
            var exp = expiry.GetValueOrDefault(p.Id);
            // The reorder calculation loads each untracked product's stock ledger separately and
            // runs only for those products.
            var reorder = p.TracksBatches ? null : ReorderService.Compute(await db.StockLedger.Where(l => l.ProductId == p.Id).ToListAsync(), (DateOnly)today);
            t.Rows.Add(new ReportRow(new object[]
            {
                p.Name + (reorder?.Average is { } d ? $" {Tag.Note($"D̄ {d}/day over 90 days · lead {reorder.LeadTimeDays ?? 7}d · z {Math.Round(reorder.ServiceLevelZ, 2)}{(reorder.Seasonal is { } s ? $" ({Math.Round(s, 2)}x)" : "")} · D_L,99 {reorder.Cycle ?? 0} + SS {reorder.SafetyStock ?? 0} = {reorder.ReorderPoint}")}" : "") + (p.PendingItem ? " " + ProductPendingItemService.Marker : ""),
                p.Rack, onHand, Rounding.Money(onHand * cost), Rounding.Money(onHand * mrp),
                exp?.NextExpiry,
            }) { Class = exp is null ? null : exp.NextExpiry < (DateOnly)today ? "expired" : exp.NextExpiry <= ((DateOnly)today).AddDays(30) ? "expiring" : null, Note = p.PendingItem ? ProductPendingItemService.Marker : null });
        }
        t.Totals = new object[] { "Total", null, t.Rows.Sum(r => (int)r.Cells[2]), Sum(t, 3), Sum(t, 4), null };
        return t;
    }
#endif

#if false // Left out of the build: another version of ExpiringStockAsync (ReportService.ExpiryAndPerformance.cs), written against Movements and ExpiryInfo.
    /// <summary>Near expiry: stock whose next-to-expire batch falls within the coming window.</summary>
    public virtual async Task<ReportTable> NearExpiryAsync(DateOnly today, int days)
    {
        await using var db = Dbs.Create();
        var expiry = await ExpiryInfo.BatchesPerProductAsync(db);
        var balances = await db.Movements.GroupBy(m => m.ProductId).Select(g => new { g.Key, Qty = g.Sum(m => m.QtyIn) - g.Sum(m => m.QtyOut) }).ToDictionaryAsync(x => x.Key, x => x.Qty);
        // The cutoff is inclusive, so with days = 30 a batch expiring exactly 30 days from today
        // is listed.
        var cutoff = today.AddDays(days);

        var t = new ReportTable
        {
            Title = $"Stock expiring within {days} days",
            Columns = new List<ReportColumn>
            {
                new("Item", ColKind.Text, false), new("Rack", ColKind.Text, false), new("Qty on hand", ColKind.Qty, false),
                new("Expires", ColKind.Date, false), new("Days left", ColKind.Int, false),
            },
            Basis = "Qty is the running stock balance, the same figure the Stock and Products screens show (a correction " +
                "line, not a sale, carries a failed credit note). Next-to-expire is the earliest expiry among this " +
                "product's batches on hand; expired stock counts nowhere (G2).",
        };
        var products = await db.Products.OrderBy(p => p.Name).ToListAsync();
        foreach (var p in products)
        {
            var exp = expiry.GetValueOrDefault(p.Id);
            // Products with nothing on hand (balance 0 or less) are skipped. Stock already past
            // expiry is still listed, because its date is before the cutoff.
            if (exp is null || exp.NextExpiry > cutoff || balances.GetValueOrDefault(p.Id) <= 0)
                continue;
            // Days left counts calendar days from today and is negative for stock already expired.
            t.Rows.Add(new ReportRow(new object[] { p.Name + (p.PendingItem ? " " + ProductPendingItemService.Marker : ""), p.Rack, balances[p.Id], exp.NextExpiry, exp.NextExpiry.DayNumber - today.DayNumber })
            { Class = exp.NextExpiry < today ? "expired" : "expiring", Note = p.PendingItem ? ProductPendingItemService.Marker : null });
        }
        return t;
    }
#endif

    /// <summary>Slow-moving stock: items with stock and no sale for at least <paramref name="days"/> days.</summary>
    public virtual async Task<ReportTable> SlowMovingAsync(DateOnly today, int days)
    {
        await using var db = Dbs.Create();
        DocType[] saleTypes = { DocType.Sale };
        // Only Sale documents count as a sale here; a return does not reset an item's last-sold
        // time.
        var lastSale = await db.DocumentLines.Join(db.Documents, l => l.DocumentId, d => d.Id, (l, d) => new { l.ProductId, d.Type, d.PostedAt })
            .Where(l => saleTypes.Contains(l.Type))
            .GroupBy(l => l.ProductId).Select(g => new { g.Key, When = g.Max(l => l.PostedAt) }).ToDictionaryAsync(x => x.Key, x => x.When);
        // A stock movement carries a signed quantity, in positive and out negative, so its sum is the balance.
        var balances = await db.StockMovements.GroupBy(m => m.ProductId).Select(g => new { g.Key, Qty = g.Sum(m => m.Qty) }).ToDictionaryAsync(x => x.Key, x => x.Qty);

        var t = new ReportTable
        {
            Title = $"Slow moving stock · not sold in {days} days",
            Columns = new List<ReportColumn>
            {
                new("Item", ColKind.Text, false), new("Rack", ColKind.Text, false), new("Qty on hand", ColKind.Qty, false),
                new("Last sold", ColKind.Date, false),
            },
            Basis = "Qty is the running stock balance, the same figure the Stock and Products screens show (a correction " +
                "line, not a sale, carries a failed credit note). Next-to-expire is the earliest expiry among this " +
                "product's batches on hand; expired stock counts nowhere (G2).",
        };
        TimeSpan window = TimeSpan.FromDays(days);
        var products = await db.Products.OrderBy(p => p.Name).ToListAsync();
        foreach (var p in products)
        {
            decimal onHand = balances.GetValueOrDefault(p.Id);
            // Inactive products, and those with no stock on hand, are never listed as slow-moving.
            if (!p.Active || onHand <= 0)
                continue;
            // The window is measured back from the current UTC time against the last PostedAt; the
            // today argument plays no part in it. A product with stock that has never sold is
            // always listed, with no last-sold date.
            DateTime cutoff = DateTime.UtcNow - window;
            if (lastSale.TryGetValue(p.Id, out var when) && when > cutoff)
                continue;
            t.Rows.Add(new ReportRow(new object[] { p.Name + (p.PendingItem ? " " + ProductPendingItemService.Marker : ""), p.Rack, onHand,
                lastSale.TryGetValue(p.Id, out var last) ? SeasonalForecast.Day(last.ToLocalTime()) : null })
            { Note = p.PendingItem ? ProductPendingItemService.Marker : null });
        }
        return t;
    }

    /// <summary>Customer or supplier dues: one row per party with a balance, oldest unpaid bill and age.</summary>
    public virtual async Task<ReportTable> DuesAsync(PartyKind kind, DateOnly today)
    {
        await using var db = Dbs.Create();
        // Any non-zero balance is listed, negatives (advances) included. Sorting by balance
        // descending puts the largest dues first and advances last; equal balances sort by name,
        // ignoring case.
        var balances = await BalancesAsOfAsync(db, kind, today, null);
        var parties = (await db.Parties.AsNoTracking().Where(p => p.Kind == kind).ToListAsync())
            .Where(p => balances.GetValueOrDefault(p.Id) != 0)
            .OrderByDescending(p => balances[p.Id]).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

        var t = new ReportTable
        {
            Title = kind == PartyKind.Customer ? "Customer dues (udhaar)" : "Supplier dues",
            Columns = new List<ReportColumn>
            {
                new("Name", ColKind.Text, false), new("Mobile", ColKind.Text, false),
                new("Due", ColKind.Money, false), new("Oldest bill", ColKind.Date, false),
                new("Age (days)", ColKind.Int, false), new("Credit limit", ColKind.Money, false),
            },
            Basis = "Positive = receivable from customer / payable to supplier. Negative = advance. Enter opens the party's bills.",
        };
        foreach (var p in parties)
        {
            // The first bill returned is shown as the oldest. A party with a balance but no
            // outstanding bill shows no date or age.
            var oldest = (await AccountsService.OutstandingBillsAsync(db, p.Id, today, true)).FirstOrDefault();
            t.Rows.Add(new ReportRow(new object[] { p.Name, p.Phone, balances[p.Id], oldest?.Date, oldest?.AgeDays, p.CreditLimit },
                default, default, p.Id, PartyBills(p.Id, today)));
        }
        t.Totals = new object[] { "Total", $"{parties.Count}", Sum(t, 2), null, null, null };
        return t;
    }

#if false // Left out of the build: another version of TaxSummaryAsync (ReportService.StockAndTax.cs), the one Gstr1Service and ExportService read.
    /// <summary>Tax summary by document series: taxable value and CGST/SGST/IGST, net of returns.</summary>
    public virtual async Task<ReportTable> TaxSummaryAsync(DateOnly from, DateOnly to)
    {
        await using var db = Dbs.Create();
        var rows = await db.Documents.Where(d => SalesTypes.Contains(d.Type) && d.BusinessDate >= from
                && d.BusinessDate <= to && d.Status != DocStatus.Cancelled)
            .Include(d => d.Items).AsNoTracking().ToListAsync();

        var bySeries = rows.GroupBy(d => d.Series).OrderBy(g => g.Key);
        var t = new ReportTable
        {
            Title = $"Tax summary {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns = new List<ReportColumn>
            {
                new("Series", ColKind.Text, false), new("Gross sales", ColKind.Money, false), new("Returns", ColKind.Money, false),
                new("Net taxable", ColKind.Money, false), new("CGST", ColKind.Money, false), new("SGST", ColKind.Money, false),
                new("IGST", ColKind.Money, false), new("Total GST", ColKind.Money, false), new("Rates used", ColKind.Text, false),
                new("ITC eligible", ColKind.Money, false), new("Net GST liability", ColKind.Money, false),
            },
            Basis = "Reverse-charge inward supplies and itc_available=no purchases are not counted as input tax credit.",
        };
        foreach (var g in bySeries)
        {
            var sales = g.Where(d => d.Type == DocType.Sale).ToList();
            var rets = g.Where(d => d.Type == DocType.SaleReturn).ToList();
            decimal cgst = sales.Sum(d => d.Cgst) - rets.Sum(d => d.Cgst);
            decimal sgst = sales.Sum(d => d.Sgst) - rets.Sum(d => d.Sgst);
            decimal igst = sales.Sum(d => d.Igst) - rets.Sum(d => d.Igst);
            decimal stateCess = sales.Sum(d => d.Cess) - rets.Sum(d => d.Cess);
            // Rates are taken from sales and returns alike, zero-rated lines are left out, and
            // each rate is listed once, lowest first.
            var rates = g.SelectMany(d => d.Items).Where(i => i.Rate > 0).Select(i => i.Rate).Distinct()
                .OrderBy(r => r).Select(r => r + "%");
            var items = sales.SelectMany(d => d.Items).Concat(rets.SelectMany(d => d.Items)).ToList();
            t.Rows.Add(new ReportRow(new object[]
            {
                g.Key, sales.Sum(d => d.Total), rets.Sum(d => d.Total), sales.Sum(d => d.Taxable) - rets.Sum(d => d.Taxable),
                cgst, sgst, igst, (cgst + sgst) + igst + stateCess, string.Join(", ", rates),
                Rounding.Money(items.Where(i => i.ItcAvailable).Sum(i => Gst.Split(i.Taxable, i.Rate, i.SupplyState is var s && string.Equals(s, Current.Company?.StateCode, StringComparison.OrdinalIgnoreCase) ? Gst.Intra : Gst.Inter).Tax + i.Cess)), (cgst + sgst) + igst + stateCess - Rounding.Money(items.Where(i => i.ItcAvailable).Sum(i => Gst.Split(i.Taxable, i.Rate, i.SupplyState is var s && string.Equals(s, Current.Company?.StateCode, StringComparison.OrdinalIgnoreCase) ? Gst.Intra : Gst.Inter).Tax + i.Cess)),
            }));
        }
        t.Totals = new object[] { "Total", Sum(t, 1), Sum(t, 2), Sum(t, 3), Sum(t, 4), Sum(t, 5), Sum(t, 6), Sum(t, 7), null, Sum(t, 9), Sum(t, 10) };
        return t;
    }
#endif

    /// <summary>Payment-method totals: cash, UPI, card...</summary>
    public virtual async Task<ReportTable> PaymentModesAsync(DateOnly from, DateOnly to)
    {
        await using var db = Dbs.Create();
        var docs = await DocsAsync(db, from, to, DocType.Sale, DocType.SaleReturn, DocType.Receipt);
        // Each tender gets a share of the bill total in proportion to its amount, so tendered
        // change is not counted as takings. Example: a ₹1,000 bill paid with ₹700 cash and ₹500
        // UPI (₹1,200 tendered) books ₹583.33 to cash and ₹416.67 to UPI. A bill whose tenders add
        // to zero gives every tender a share of 0, which also avoids dividing by zero.
        var tenders = docs.SelectMany(d => d.Tenders.Select(t => (d.Type, t, Share: d.Tenders.Sum(t2 => t2.Amount) == 0
            ? 0m : Rounding.Money(d.Total * t.Amount / d.Tenders.Sum(t2 => t2.Amount))))).ToList();

        var t = new ReportTable
        {
            Title = $"Payment-method totals {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns = new List<ReportColumn>
            {
                new("Mode", ColKind.Text, false), new("Sales", ColKind.Money, false), new("Receipts", ColKind.Money, false),
                new("Refunds", ColKind.Money, false), new("Net", ColKind.Money, false), new("Count", ColKind.Int, false),
                new("Verification", ColKind.Text, false),
            },
            Basis = "UPI/card amounts are as confirmed by the cashier at the counter. Bank-verified money is shown in Bank reconciliation.",
        };
        // Refund value adjusted on returns is shown as a labelled row beside the tender table.
        var adjusted = await SalesService.AdjustmentsAmongAsync(db, docs);
        foreach (var g in tenders.GroupBy(x => x.t.Mode))
        {
            decimal sales = g.Where(x => x.Type == DocType.Sale).Sum(x => x.Share);
            decimal rcpt = g.Where(x => x.Type == DocType.Receipt).Sum(x => x.Share);
            decimal refunds = g.Where(x => x.Type == DocType.SaleReturn).Sum(x => x.Share);
            t.Rows.Add(new ReportRow(new object[]
            {
                TenderNames.Name(g.Key), sales, rcpt, refunds, sales + rcpt - refunds, g.Count(),
                g.Any(x => x.t.Verification == PaymentVerification.ProviderVerified) ? "some provider-verified"
                    : g.Key is TenderMode.Upi or TenderMode.Card ? "cashier-confirmed" : "",
            }));
        }
        // Returns settled by adjustment, rather than by a tender, are shown on a row of their own.
        // It appears only when the adjusted amount is above zero.
        decimal unplugged = adjusted.Sum(a => a.Amount);
        if (unplugged > 0)
        {
            t.Rows.Add(new ReportRow(new object[] { "Returns adjusted", unplugged, 0m, unplugged, 0m, adjusted.Count, "" }));
        }
        return t;
    }

#if false // Left out of the build: another version of DayBookAsync (ReportService.DeliveryAndDayBook.cs); it named the Desktop's BillingScreen.KindLabel.
    /// <summary>Day book: every document posted in the range, in time order.</summary>
    public virtual async Task<ReportTable> DayBookAsync(DateOnly from, DateOnly to)
    {
        await using var db = Dbs.Create();
        var docs = await db.Documents.Where(d => d.BusinessDate >= from && d.BusinessDate <= to)
            .AsNoTracking().ForRegister().ToListAsync();

        var t = new ReportTable
        {
            Title = $"Day book {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns = new List<ReportColumn>
            {
                new("Date", ColKind.Date, false), new("Time", ColKind.Text, false), new("Kind", ColKind.Text, false),
                new("No.", ColKind.Text, false), new("Who", ColKind.Text, false), new("Amount", ColKind.Money, false),
                new("By", ColKind.Text, false), new("Status", ColKind.Text, false),
            },
            Basis = "Amounts are as posted; the opening balance entry shows no amount.",
        };
        foreach (var d in docs)
        {
            // An opening entry with no party and a zero total and cost shows a blank amount rather
            // than 0.
            bool blank = NoTotal(d);
            t.Rows.Add(new ReportRow(new object[]
            {
                d.BusinessDate, d.PostedAt.ToLocalTime().ToString("HH:mm"), BillingScreen.KindLabel(d.Type),
                d.DocNo ?? d.BillNo ?? "", d.PartyName, blank ? "" : d.Total, d.UserName, d.Status.ToString(),
            }, default, default, d.Id));
        }
        return t;
    }
#endif

    private static bool NoTotal(Document d) => d.Type == DocType.Opening && d.PartyId is null && d.Total == 0 && d.CostTotal == 0;

    /// <summary>Whether this is an opening entry of a built-in account: a <see cref="DocType.Opening"/> with no party,
    /// no reference and the account's own entry as its party name.</summary>
    private static bool OpenedByCode(Document d) => d.Type == DocType.Opening && d.PartyId is null && d.RefNo == ""
        && Acc.All.Any(a => a.Item1 == d.PartyName);

    /// <summary>The opening entry of a built-in account reads "Opening balance"; every other ledger entry keeps its
    /// own narration.</summary>
    private static string EntryWords(string narration) => narration.StartsWith("Opening ", StringComparison.Ordinal)
            && Acc.All.Any(a => narration == "Opening " + a.Item1) ? "Opening balance" : narration;

#if false // Left out of the build: other versions of LedgerViewAsync (ReportService.LedgerView.cs), written against LedgerEntries, which this database does not have.
    /// <summary>One account's mini-ledger (by account code, or one party's lines in it).</summary>
    public virtual async Task<ReportTable> AccountBookAsync(string accountCode, DateOnly from, DateOnly to, Guid? partyId = null)
    {
        await using var db = Dbs.Create();
        // The opening balance covers every entry up to and including the day before from. Entries
        // from the from date onwards are listed below it.
        var on = from.AddDays(-1);
        // With a party, the balance follows that party's entries whatever their account code.
        // Without one, it follows the account code.
        decimal opening = partyId is { } pid
            ? await db.LedgerEntries.Where(e => e.PartyId == pid && e.EntryDate <= on).SumAsync(e => e.Debit - e.Credit)
            : await db.LedgerEntries.Where(e => e.AccountCode == accountCode && e.EntryDate <= on).SumAsync(e => e.Debit - e.Credit);
        var entries = await db.LedgerEntries
            .Where(e => (partyId == null ? e.AccountCode == accountCode : e.PartyId == partyId) && e.EntryDate >= from && e.EntryDate <= to)
            .OrderBy(e => e.EntryDate).ThenBy(e => e.Id).ToListAsync();

        decimal run = opening;
        var t = new ReportTable
        {
            Title = $"{Name(accountCode)} book {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns = new List<ReportColumn>
            {
                new("Date", ColKind.Date, false), new("Narration", ColKind.Text, false), new("No.", ColKind.Text, false),
                new("Debit (₹)", ColKind.Money, false), new("Credit (₹)", ColKind.Money, false),
                new("Balance (₹)", ColKind.Money, false),
            },
        };
        // The opening row's debit and credit cells are null, so it adds nothing to those totals;
        // its balance seeds the running balance.
        t.Rows.Add(new ReportRow(new object[] { null, "Opening balance", null, null, null, opening }));
        foreach (var e in entries)
        {
            run += e.Debit - e.Credit;
            t.Rows.Add(new ReportRow(new object[]
            {
                e.EntryDate, EntryWords(e.Narration), e.RefNo,
                e.Debit == 0 ? null : e.Debit, e.Credit == 0 ? null : e.Credit, run,
            }));
        }
        // The balance total is the closing running balance, not a column sum.
        t.Totals = new object[] { null, null, null, Sum(t, 3), Sum(t, 4), run };
        return t;
    }

    public virtual Task<ReportTable> CashBookAsync(DateOnly from, DateOnly to) => AccountBookAsync("1000", from, to);
    /// <summary>
    /// A customer's ledger reads account 1100 and a supplier's reads 2000, filtered to that party.
    /// </summary>
    public virtual Task<ReportTable> PartyLedgerAsync(Party p, DateOnly from, DateOnly to) =>
        AccountBookAsync(p.Kind == PartyKind.Customer ? "1100" : "2000", from, to, p.Id);
#endif

#if false // Left out of the build: another version of TrialBalanceAsync (ReportService.TrialBalance.cs), written against LedgerEntries.
    /// <summary>Trial balance as at a date: debit/credit account totals from the ledger.</summary>
    public virtual async Task<ReportTable> TrialBalanceAsync(DateOnly asOf)
    {
        await using var db = Dbs.Create();
        var balances = await db.LedgerEntries.Where(e => e.EntryDate <= asOf).GroupBy(e => e.AccountCode)
            .Select(g => new { Code = g.Key, Bal = g.Sum(e => e.Debit - e.Credit) }).ToDictionaryAsync(x => x.Code, x => x.Bal);

        var t = new ReportTable
        {
            Title = $"Trial balance as at {asOf:dd-MM-yyyy}",
            Columns = new List<ReportColumn>
            {
                new("Account", ColKind.Text, false), new("Type", ColKind.Text, false), new("Debit (₹)", ColKind.Money, false),
                new("Credit (₹)", ColKind.Money, false),
            },
            Basis = "Debits minus credits, as posted to each account up to the date.",
        };
        foreach (var a in Acc.All.OrderBy(a => a.Code))
        {
            decimal b = balances.GetValueOrDefault(a.Code);
            // Accounts with a zero balance are left out. Codes with entries but not in Acc.All
            // never appear.
            if (b == 0)
            {
                continue;
            }
            // A positive balance shows as a debit. A negative one shows as a credit with its sign
            // flipped, so both columns hold amounts of zero or more.
            t.Rows.Add(new ReportRow(new object[] { a.Name, a.Type.ToString(), b > 0 ? b : null, b < 0 ? -b : null }));
        }
        t.Totals = new object[] { null, null, Sum(t, 2), Sum(t, 3) };
        return t;
    }
#endif

#if false // Left out of the build: another version of ProfitAndLossAsync (ReportService.Accounts.cs), which reads the journal.
    /// <summary>P&L from posted lines: taxable sales less returns, cost at posted cost, and the gross margin.
    /// Cost is shown to Owner/Manager only; a restricted cashier sees the sale totals alone.</summary>
    public virtual async Task<ReportTable> ProfitAndLossAsync(DateOnly from, DateOnly to)
    {
        await using var db = Dbs.Create();
        // Owner/Manager alone see cost; nothing else reaches past the guard.
        bool see = AccessGuard.CanViewCosts();
        var t = new ReportTable
        {
            Title = $"Profit & loss {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns = new List<ReportColumn>
            {
                new("Particular", ColKind.Text, false), new("Taxable value (₹)", ColKind.Money, false),
                new("Cost of goods (₹)", ColKind.Money, false), new("Gross margin", ColKind.Money, false),
            },
            Basis = MarginBasis + (see ? "" : " Cost is hidden: this view is limited to your sales."),
            Notes = { CancelledLaterNote },
        };
        // A limited cashier gets the sales-only view before any documents are loaded.
        if (Current.Role == Role.Cashier)
        {
            bool limited = await FinancePrivacyService.IsLimitedAsync();
            if (limited)
            {
                // A restricted role sees sale totals only.
                return DailySummaryService.ShopperRow(t, from, to, false);
            }
        }
        var docs = await DocsAsync(db, from, to, SalesTypes);
        var sales = docs.Where(d => d.Type == DocType.Sale).ToList();
        var rets = docs.Where(d => d.Type == DocType.SaleReturn).ToList();
        decimal saleT = sales.Sum(d => d.Taxable), retT = rets.Sum(d => d.Taxable);
        decimal saleCost = sales.Sum(d => d.CostTotal), retCost = rets.Sum(d => d.CostTotal);
        t.Rows.Add(new ReportRow(new object[] { "Sales", saleT, see ? saleCost : null, see ? Rounding.Money(saleT - saleCost) : null }));
        // Returns are entered as negatives. Their margin, retCost − retT, is the sale margin
        // reversed, so the total gives net gross profit. Example: a return of ₹100 taxable at ₹70
        // cost gives −₹30.
        t.Rows.Add(new ReportRow(new object[] { "Sale returns", -retT, see ? -retCost : null, see ? Rounding.Money(retCost - retT) : null }));
        t.Totals = new object[] { "Gross profit", Sum(t, 1), Sum(t, 2), Sum(t, 3) };
        return t;
    }
#endif

#if false // Left out of the build: another version of StockLedgerAsync (ReportService.StockLedger.cs), written against Movements.
    /// <summary>All posted lines for one product, oldest first, with a running quantity balance.</summary>
    public virtual async Task<ReportTable> StockLedgerAsync(Guid productId, DateOnly from, DateOnly to)
    {
        await using var db = Dbs.Create();
        var product = await db.Products.FindAsync(productId);
        // The opening is everything strictly before from; the listed entries run from from to to,
        // both included.
        decimal opening = await db.Movements.Where(p => p.ProductId == productId && p.EntryDate < from).SumAsync(p => p.QtyIn - p.QtyOut);

        var entries = await db.Movements.Where(p => p.ProductId == productId && p.EntryDate >= from && p.EntryDate <= to)
            .OrderBy(p => p.EntryDate).ThenBy(p => p.PostedAt)
            .Select(p => new { p.EntryDate, p.Doc.Type, p.Doc.DocNo, DocId = p.Doc.Id, Party = p.Party.Name, p.QtyIn, p.QtyOut })
            .ToListAsync();
        var t = new ReportTable
        {
            Title = $"Stock ledger · {product?.Name}",
            Columns = new List<ReportColumn>
            {
                new("Date", ColKind.Date, false), new("Type", ColKind.Text, false), new("Doc", ColKind.Text, false),
                new("Particulars", ColKind.Text, false), new("In", ColKind.Qty, false), new("Out", ColKind.Qty, false),
                new("Balance", ColKind.Qty, false),
            },
        };
        // Balance after each line is the opening plus the running in − out. Example: opening 10,
        // in 5, out 3 gives 12.
        decimal run = opening;
        t.Rows.Add(new ReportRow(new object[] { from, "Opening", null, null, null, null, opening }));
        foreach (var m in entries)
        {
            run += m.QtyIn - m.QtyOut;
            t.Rows.Add(new ReportRow(new object[]
            {
                m.EntryDate, m.Type.ToString(), m.DocNo, m.Party ?? "", m.QtyIn, m.QtyOut, run,
            }, default, default, m.DocId));
        }
        // The In and Out totals cover listed entries only; the Balance total is the closing
        // figure, opening included.
        t.Totals = new object[] { "Total", null, null, null, entries.Sum(m => m.QtyIn), entries.Sum(m => m.QtyOut), run };
        t.Banner = entries.Count == 0 ? $"No stock movements for {product?.Name}." : t.Banner;
        return t;
    }
#endif

#if false // Left out of the build: another version of the delivery report, Delivery (ReportService.DeliveryAndDayBook.cs), written against Deliveries, which this database does not have.
    /// <summary>Delivery challans: the goods-outward register — challan number, lines, value, status and the bill
    /// it became. Value is taxable; delivered challans are net of returns of those goods; open and cancelled
    /// challans have issued no goods note, so they are worth nothing.</summary>
    public virtual async Task<ReportTable> DeliveriesAsync(DeliveryStatus? status)
    {
        await using var db = Dbs.Create();
        var docs = await db.Deliveries.AsNoTracking()
            .Include(d => d.Items)
            .Include(d => d.Converted)
            .Where(d => status == null || d.Status == status)
            .OrderByDescending(d => d.BusinessDate).ThenByDescending(d => d.Id)
            .ToListAsync();

        var t = new ReportTable
        {
            Title = status == null ? "Deliveries" : $"Deliveries · {status}",
            Subject = ReportSubject.Of(status == DeliveryStatus.Cancelled ? DocType.DeliveryCancelled : DocType.Delivery),
            Columns = new List<ReportColumn>
            {
                new("Date", ColKind.Date, false), new("No.", ColKind.Text, false), new("Party", ColKind.Text, false),
                new("Transporter", ColKind.Text, false), new("Lines", ColKind.Int, false),
                new("Value", ColKind.Money, false), new("Status", ColKind.Text, false),
                new("Became", ColKind.Text, true),
            },
            Basis = "Value is taxable. A delivered challan is net of returns of those goods; a challan the stock " +
                "hasn't left — unloaded, still open, or cancelled — is worth nothing, since no goods note was issued.",
        };
        // A return of delivered goods can name the challan the goods left under: sum the value each delivery
        // handed back.
        var delivered = docs.Where(d => d.Status == DeliveryStatus.Delivered).Select(d => d.Id).ToArray();
        // The returns lookup is skipped when no challan in the list is delivered.
        var returned = delivered.Length == 0 ? new Dictionary<Guid, decimal>() : await DeliveryReturnsReconcilerService.ValueByDeliveryAsync(db, delivered);
        foreach (var d in docs)
        {
            // Only delivered challans carry value: their taxable amount less the value of returns
            // that name them. Example: ₹5,000 delivered with ₹800 returned gives ₹4,200. Open and
            // cancelled challans show 0.
            decimal value = d.Status == DeliveryStatus.Delivered ? Rounding.Money(d.Taxable - returned.GetValueOrDefault(d.Id)) : 0m;
            t.Rows.Add(new ReportRow(new object[]
            {
                d.BusinessDate, d.DocNo, d.PartyName, d.Transporter, d.Items.Count, value, d.Status.ToString(),
                d.Converted?.Series + d.Converted?.Number,
            }, default, default, d.Id));
        }
        return t;
    }
#endif
}
