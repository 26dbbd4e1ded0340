/*
 * Builds GST summary tables and a check of the registers against the returns, all as ReportTable
 * objects. The tables cover bills grouped by party, party summaries, sale and purchase per GST
 * rate, and trading margin per rate. Each table's rows are built first, then its Totals row is
 * derived from those rows by SumCells. The async reports open a database context, load the
 * documents of each GST side for the dates and aggregate them in memory. ReconcileAsync closes its
 * context before asking the return services for their figures, and MatchTable turns its result
 * into a table.
 */
using System.Text.RegularExpressions;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class GstRegisterService : ServiceBase
{
    const decimal LineTaxSlack = 0.02m;

    public static readonly decimal[] CompositionRates = [1m, 5m, 6m];

    static readonly Regex EmailShape = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    /// <summary>
    /// Fixes the order of the five money columns placed after Bills in Grouped and PartySummary;
    /// the spread Cells in those rows land at the same positions.
    /// </summary>
    static readonly string[] Heads = ["Taxable", "CGST", "SGST", "IGST", "Cess"];

    /// <summary>
    /// Makes one row per group with the key, the IsBill count, the head amounts and the document
    /// total; the party id rides on the row so Enter can open that row's bills.
    /// </summary>
    static ReportTable Grouped(string title, string basis, ReportColumn first, IEnumerable<(object Key, Guid? PartyId, List<Document> Docs)> groups)
    {
        var t = new ReportTable
        {
            Title = title,
            Basis = basis + " Enter opens the bills of the row.",
            Columns =
            [
                first,
                new ReportColumn("Bills", ColKind.Int, false),
                .. Heads.Select(h => new ReportColumn(h, ColKind.Money, false)),
                new ReportColumn("Total", ColKind.Money, false),
            ],
        };
        foreach (var (key, partyId, docs) in groups)
        {
            t.Rows.Add(new ReportRow(
                [key, docs.Count(IsBill), .. Amt.Sum(docs.Select(Amt.Of)).Cells, docs.Sum(d => S(d, d.Total))],
                null, null, partyId));
        }
        // With label column 0, "Total" replaces whatever SumCells put in the first column, even a
        // sum when that column is Money or Int.
        t.Totals = SumCells(t, t.Rows, 0, "Total");
        return t;
    }

    /// <summary>
    /// Ordering by !HasValue puts every group that has a party before the single null-party group;
    /// named parties are then sorted case-insensitively by the name on each group's last document.
    /// </summary>
    static IEnumerable<IGrouping<Guid?, Document>> ByParty(List<Document> docs) =>
        docs.GroupBy(d => d.PartyId)
            .OrderBy(g => !g.Key.HasValue)
            .ThenBy(g => g.Last().PartyName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Groups with no party get a fixed name that depends on the side, since they have no document
    /// PartyName to show.
    /// </summary>
    static string PartyLabel(bool sales, IGrouping<Guid?, Document> g)
    {
        if (g.Key.HasValue) return g.Last().PartyName;
        return sales ? "Cash and walk-in" : "No supplier";
    }

    /// <summary>
    /// Lists each party's bills followed by a subtotal row for that party, in ByParty order.
    /// </summary>
    static ReportTable PartyWise(string title, string basis, bool sales, List<Document> docs)
    {
        var t = new ReportTable
        {
            Title = title,
            Columns = BillColumns(sales, false),
            Basis = basis + " After each party's bills, the party's total.",
        };
        // The grand total is summed from this list of bill rows only, not from t.Rows; otherwise
        // the subtotals would count twice, for example bills of 100 and 50 giving 300 instead of
        // 150.
        var all = new List<ReportRow>();
        foreach (var g in ByParty(docs))
        {
            var rows = g.Select(d => BillRow(sales, d)).ToList();
            all.AddRange(rows);
            t.Rows.AddRange(rows);
            // The label goes in column 2 on the sales side and column 3 on purchases, and the
            // party GSTIN goes in the next column; these positions must match the layout
            // BillColumns returns for that side.
            int labelCol = sales ? 2 : 3;
            var subtotal = SumCells(t, rows, labelCol, "Total: " + PartyLabel(sales, g));
            subtotal[labelCol + 1] = g.Last().PartyGstin;
            // The subtotal row carries the group key, which is null for the no-party group.
            t.Rows.Add(new ReportRow(subtotal, null, null, g.Key));
        }
        t.Totals = SumCells(t, all, 0, "Total");
        return t;
    }

    /// <summary>
    /// Gives one row per party, ordered as in ByParty, with its label, the GSTIN from its last
    /// document, the bill count, the head amounts and the total.
    /// </summary>
    static ReportTable PartySummary(string title, string basis, bool sales, List<Document> docs)
    {
        var t = new ReportTable
        {
            Title = title,
            Basis = basis + " Enter opens the party's bills.",
            Columns =
            [
                new ReportColumn(sales ? "Party" : "Supplier", ColKind.Text, false),
                new ReportColumn("GSTIN", ColKind.Text, false),
                new ReportColumn("Bills", ColKind.Int, false),
                .. Heads.Select(h => new ReportColumn(h, ColKind.Money, false)),
                new ReportColumn("Total", ColKind.Money, false),
            ],
        };
        foreach (var g in ByParty(docs))
        {
            t.Rows.Add(new ReportRow(
                [
                    PartyLabel(sales, g),
                    g.Last().PartyGstin,
                    g.Count(IsBill),
                    .. Amt.Sum(g.Select(Amt.Of)).Cells,
                    g.Sum(d => S(d, d.Total)),
                ],
                null, null, g.Key));
        }
        t.Totals = SumCells(t, t.Rows, 0, "Total");
        return t;
    }

    /// <summary>
    /// Money columns sum decimal cells and Int columns sum int cells, with any other value counting
    /// as zero. Text columns become "" and other kinds, such as Percent, become null. labelCol must
    /// be below the column count.
    /// </summary>
    static object?[] SumCells(ReportTable t, IEnumerable<ReportRow> rows, int labelCol, string label)
    {
        var list = rows.ToList();
        var cells = new object?[t.Columns.Count];
        for (int i = 0; i < cells.Length; i++)
        {
            cells[i] = t.Columns[i].Kind switch
            {
                ColKind.Money => list.Sum(r => r.Cells[i] is decimal m ? m : 0m),
                ColKind.Int => list.Sum(r => r.Cells[i] is int n ? n : 0),
                ColKind.Text => "",
                _ => null,
            };
        }
        cells[labelCol] = label;
        return cells;
    }

    public virtual async Task<ReportTable> SalePurchaseSummaryAsync(DateOnly from, DateOnly to)
    {
        CheckDates(from, to);
        await using var db = Dbs.Create();
        // Each line becomes a (rate, amount) pair so that both sides can be grouped by line GST
        // rate.
        var sales = (await DocsAsync(db, GstSide.Sales, from, to))
            .SelectMany(d => d.Lines.Select(l => (Rate: l.TaxRate, Amount: Amt.Of(d, l)))).ToList();
        var purchases = (await DocsAsync(db, GstSide.Purchases, from, to))
            .SelectMany(d => d.Lines.Select(l => (Rate: l.TaxRate, Amount: Amt.Of(d, l)))).ToList();
        var t = new ReportTable
        {
            Title = "Sale & purchase summary by GST rate, " + Dates(from, to),
            Columns =
            [
                new ReportColumn("GST %", ColKind.Percent, false),
                new ReportColumn("Sale taxable", ColKind.Money, false),
                new ReportColumn("Output GST", ColKind.Money, false),
                new ReportColumn("Purchase taxable", ColKind.Money, false),
                new ReportColumn("Input GST", ColKind.Money, false),
                new ReportColumn("Difference", ColKind.Money, false),
            ],
            Basis = "Returns are taken off each side. Input GST is the GST on the purchase bills as saved, also where there is no supplier GSTIN; GSTR-3B takes as credit only what GST › GSTR-2 marks ITC. Difference = output GST − input GST.",
        };
        // Uses every rate seen on either side, once each and in ascending order. Difference is per
        // row, for example output 180 minus input 120 gives 60.
        foreach (decimal rate in sales.Select(x => x.Rate).Concat(purchases.Select(x => x.Rate)).Distinct().Order())
        {
            var sold = Amt.Sum(sales.Where(x => x.Rate == rate).Select(x => x.Amount));
            var bought = Amt.Sum(purchases.Where(x => x.Rate == rate).Select(x => x.Amount));
            t.Rows.Add(new ReportRow([rate, sold.Taxable, sold.Tax, bought.Taxable, bought.Tax, sold.Tax - bought.Tax]));
        }
        // The Difference total is the sum of the row differences.
        t.Totals = SumCells(t, t.Rows, 0, "Total");
        return t;
    }

    public virtual async Task<ReportTable> TaxTradingAsync(DateOnly from, DateOnly to)
    {
        CheckDates(from, to);
        await using var db = Dbs.Create();
        var sales = (await DocsAsync(db, GstSide.Sales, from, to))
            .SelectMany(d => d.Lines.Select(l => (Rate: l.TaxRate, Taxable: S(d, l.Taxable), Cost: S(d, l.CostAmount)))).ToList();
        var purchases = (await DocsAsync(db, GstSide.Purchases, from, to))
            .SelectMany(d => d.Lines.Select(l => (Rate: l.TaxRate, Taxable: S(d, l.Taxable)))).ToList();
        var t = new ReportTable
        {
            Title = "Tax% wise trading, " + Dates(from, to),
            Columns =
            [
                new ReportColumn("GST %", ColKind.Percent, false),
                new ReportColumn("Purchases", ColKind.Money, false),
                new ReportColumn("Sales", ColKind.Money, false),
                new ReportColumn("Cost of sales", ColKind.Money, false),
                new ReportColumn("Gross margin", ColKind.Money, false),
                new ReportColumn("Margin %", ColKind.Percent, false),
            ],
            Basis = "Gross margin = net sales (taxable value, after discounts and returns) − cost of goods sold at moving weighted-average cost when each sale was posted. Tax is excluded from both. Purchases are the taxable value bought in these dates, returns taken off.",
        };
        // Purchases are matched to sales by the same union of rates, in ascending order.
        foreach (decimal rate in sales.Select(x => x.Rate).Concat(purchases.Select(x => x.Rate)).Distinct().Order())
        {
            var sold = sales.Where(x => x.Rate == rate).ToList();
            decimal net = sold.Sum(x => x.Taxable);
            decimal cost = sold.Sum(x => x.Cost);
            t.Rows.Add(new ReportRow(
                [rate, purchases.Where(x => x.Rate == rate).Sum(x => x.Taxable), net, cost, net - cost, MarginPct(net - cost, net)]));
        }
        var totals = SumCells(t, t.Rows, 0, "Total");
        // SumCells leaves the Percent column null, so Margin % is recomputed from the total margin
        // (column 4) and total sales (column 2). Rows of 10 on 100 and 50 on 100 give
        // MarginPct(60, 200), not a sum of percentages. SumCells always puts a decimal in Money
        // columns, so both casts hold.
        totals[5] = MarginPct((decimal)totals[4]!, (decimal)totals[2]!);
        t.Totals = totals;
        return t;
    }

    public virtual async Task<IReadOnlyList<GstRegisterMatch>> ReconcileAsync(Session s, DateOnly from, DateOnly to)
    {
        // The role check runs before any date check or database work.
        RequireRole(s, UserRole.Manager, "GST reconciliation");
        // A non-null problem text stops the run and is tied to the Date field.
        if (GstCommon.PeriodProblem(from, to) is { } problem)
            throw new PrilarexException(problem, "Date", null);
        Amt sale, itc;
        // This context is disposed before the GSTR-1 and GSTR-3B services are called, which take
        // Dbs rather than this context.
        await using (var db = Dbs.Create())
        {
            // The sale side keeps only Regular-regime documents, and the purchase side keeps
            // documents passing Itc; both are summed into one Amt each.
            sale = Amt.Sum((await DocsAsync(db, GstSide.Sales, from, to)).Where(d => d.Regime == TaxRegime.Regular).Select(Amt.Of));
            itc = Amt.Sum((await DocsAsync(db, GstSide.Purchases, from, to)).Where(Itc).Select(Amt.Of));
        }
        var gstr1 = (await new Gstr1Service(Dbs).BuildAsync(s, from, to)).NetOfTables();
        var returns = new Gstr3bService(Dbs, Clock);
        var r3b = await returns.Gstr3bAsync(s, from, to);
        var credit = (await returns.PurchaseRegisterAsync(s, from, to)).ItcTotal;
        // Each entry pairs a register figure with the return figure it should equal. This order
        // becomes the row order in MatchTable.
        return
        [
            new GstRegisterMatch("Taxable value: sale register, credit notes taken off = GSTR-1 Tables 4A + 5 + 7 + 8 − 9B", sale.Taxable, gstr1.Taxable),
            new GstRegisterMatch("IGST: sale register = GSTR-1", sale.Igst, gstr1.Igst),
            new GstRegisterMatch("CGST: sale register = GSTR-1", sale.Cgst, gstr1.Cgst),
            new GstRegisterMatch("SGST: sale register = GSTR-1", sale.Sgst, gstr1.Sgst),
            new GstRegisterMatch("Cess: sale register = GSTR-1", sale.Cess, gstr1.Cess),
            new GstRegisterMatch("Taxable value: sale register = GSTR-3B 3.1(a) + 3.1(c)", sale.Taxable, r3b.Outward.Taxable + r3b.NilExempt.Taxable),
            new GstRegisterMatch("IGST: sale register = GSTR-3B 3.1(a)", sale.Igst, r3b.Outward.Igst),
            new GstRegisterMatch("CGST: sale register = GSTR-3B 3.1(a)", sale.Cgst, r3b.Outward.Cgst),
            new GstRegisterMatch("SGST: sale register = GSTR-3B 3.1(a)", sale.Sgst, r3b.Outward.Sgst),
            new GstRegisterMatch("Cess: sale register = GSTR-3B 3.1(a)", sale.Cess, r3b.Outward.Cess),
            new GstRegisterMatch("IGST: purchase register, ITC Yes = GSTR-3B 4A(5)", itc.Igst, r3b.ItcAllOther.Igst),
            new GstRegisterMatch("CGST: purchase register, ITC Yes = GSTR-3B 4A(5)", itc.Cgst, r3b.ItcAllOther.Cgst),
            new GstRegisterMatch("SGST: purchase register, ITC Yes = GSTR-3B 4A(5)", itc.Sgst, r3b.ItcAllOther.Sgst),
            new GstRegisterMatch("Cess: purchase register, ITC Yes = GSTR-3B 4A(5)", itc.Cess, r3b.ItcAllOther.Cess),
            new GstRegisterMatch("GST: purchase register, ITC Yes = GSTR-2 input tax credit", itc.Tax, credit.Tax),
        ];
    }

    /// <summary>
    /// Lays out one row per match, with a Check text taken from Matches.
    /// </summary>
    public static ReportTable MatchTable(IReadOnlyList<GstRegisterMatch> rows, DateOnly from, DateOnly to)
    {
        var t = new ReportTable
        {
            Title = "GST registers against the returns, " + GstCommon.PeriodName(from, to),
            Columns =
            [
                new ReportColumn("Figure", ColKind.Text, false),
                new ReportColumn("Register", ColKind.Money, false),
                new ReportColumn("Return", ColKind.Money, false),
                new ReportColumn("Difference", ColKind.Money, false),
                new ReportColumn("Check", ColKind.Text, false),
            ],
            Basis = "Bills made while the shop was not on the regular GST scheme are left out of the register side, as they are not in the returns. Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it.",
        };
        foreach (var m in rows)
            t.Rows.Add(new ReportRow([m.What, m.Register, m.Return, m.Difference, m.Matches ? "Matches" : "Differs: tell your CA"]));
        // The totals row counts the rows that differ, for example "2 differ", or shows "All match"
        // when none do. It has five cells, one for each column.
        int differ = rows.Count(r => !r.Matches);
        t.Totals = [differ == 0 ? "All match" : $"{differ} differ", null, null, null, ""];
        return t;
    }
}
