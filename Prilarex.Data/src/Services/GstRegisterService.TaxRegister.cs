/*
 * Builds GST report tables from return figures worked out elsewhere or from posted documents, and
 * keeps a stored list of the periods marked as sent to the CA. TaxRegisterAsync loads the posted
 * bills and returns of one side and narrows them by buyer kind and party. It then passes the list
 * to one builder for each register format, and Next turns a clicked row into the next, narrower
 * register. MarkSentToCaAsync keeps at most one mark for each exact From and To pair.
 * SentToCaRowsAsync and ChangedAfterAsync compare save and cancellation times with those marks to
 * flag documents changed after a period was handed over.
 */
using System.Globalization;

using Microsoft.EntityFrameworkCore;

using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class GstRegisterService : ServiceBase
{
    /// <summary>
    /// Always three fixed rows: taxable, exempt, and reverse charge, which is written as zeros. The
    /// totals row does not add up the rows: it takes r.Outward for Value and r.Tax, r.Cgst and
    /// r.Sgst for the tax columns. An empty GSTIN is shown as "(none)".
    /// </summary>
    public static ReportTable Cmp08Table(Cmp08Return r)
    {
        var t = new ReportTable
        {
            Title = "CMP-08 " + r.Name + ", GSTIN " + (r.Gstin == "" ? "(none)" : r.Gstin),
            Columns =
            [
                new ReportColumn("Description", ColKind.Text),
                new ReportColumn("Value", ColKind.Money),
                new ReportColumn("Tax", ColKind.Money),
                new ReportColumn("CGST", ColKind.Money),
                new ReportColumn("SGST", ColKind.Money),
            ],
            Basis = string.Join(" ", r.Notes),
        };
        t.Rows.Add(new ReportRow(["Outward supplies, taxable at " + Pct(r.Rate), r.Taxable, r.Tax, r.Cgst, r.Sgst]));
        t.Rows.Add(new ReportRow(["Outward supplies, exempt", r.Exempt, 0m, 0m, 0m]));
        t.Rows.Add(new ReportRow(["Inward supplies on reverse charge", 0m, 0m, 0m, 0m]));
        t.Totals = ["Tax payable", r.Outward, r.Tax, r.Cgst, r.Sgst];
        return t;
    }

    /// <summary>
    /// The title's year is the From year, a dash, then the To year modulo 100 padded to two digits,
    /// so a To year ending in 5 shows as 05.
    /// </summary>
    public static ReportTable Gstr4Table(Gstr4Return r)
    {
        var t = new ReportTable
        {
            Title = $"GSTR-4 {r.From.Year}-{r.To.Year % 100:D2}, GSTIN {(r.Gstin == "" ? "(none)" : r.Gstin)}",
            Columns =
            [
                new ReportColumn("Table", ColKind.Text),
                new ReportColumn("Description", ColKind.Text),
                new ReportColumn("GSTIN", ColKind.Text),
                new ReportColumn("Bills", ColKind.Int),
                new ReportColumn("Value", ColKind.Money),
                new ReportColumn("IGST", ColKind.Money),
                new ReportColumn("CGST", ColKind.Money),
                new ReportColumn("SGST", ColKind.Money),
                new ReportColumn("Cess", ColKind.Money),
            ],
            Basis = string.Join(" ", r.Notes),
        };
        // Rows follow the return's tables: one 4A row per registered supplier, a single 4C row for
        // all unregistered ones, and one 5 row per quarter. Table 6 groups the quarters by rate
        // and adds them up, so two quarters at the same rate give one row. A null Bills cell
        // leaves that column empty rather than zero.
        foreach (var g in r.Registered)
            t.Rows.Add(new ReportRow(["4A", g.Supplier, g.Gstin, g.Bills, g.Taxable, g.Igst, g.Cgst, g.Sgst, g.Cess]));
        var u = r.Unregistered;
        t.Rows.Add(new ReportRow(["4C", u.Supplier, "", u.Bills, u.Taxable, u.Igst, u.Cgst, u.Sgst, u.Cess]));
        foreach (var q in r.Quarters)
            t.Rows.Add(new ReportRow(["5", q.Name, "", q.Bills, q.Outward, 0m, q.Cgst, q.Sgst, 0m]));
        foreach (var g in r.Quarters.GroupBy(q => q.Rate))
            t.Rows.Add(new ReportRow(["6", "Taxable turnover at " + Pct(g.Key), "", null,
                g.Sum(q => q.Taxable), 0m, g.Sum(q => q.Cgst), g.Sum(q => q.Sgst), 0m]));
        t.Totals = ["", "Composition tax for the year", "", null, r.Outward, 0m, r.Cgst, r.Sgst, 0m];
        return t;
    }

    /// <summary>
    /// One row per period of the hub, and the totals row is built by SumCells with the label "Year
    /// so far" in column 0. The title's second year is FyStart.Year + 1, taken modulo 100.
    /// </summary>
    public static ReportTable HubTable(GstHub hub)
    {
        var t = new ReportTable
        {
            Title = $"GST Register & Returns {hub.FyStart.Year}-{(hub.FyStart.Year + 1) % 100:D2}, GSTIN {(hub.Gstin == "" ? "(none)" : hub.Gstin)}",
            Columns =
            [
                new ReportColumn("Period", ColKind.Text),
                new ReportColumn("Returns", ColKind.Text),
                new ReportColumn("Bills", ColKind.Int),
                new ReportColumn("Sales (taxable)", ColKind.Money),
                new ReportColumn("Output GST", ColKind.Money),
                new ReportColumn("Input credit", ColKind.Money),
                new ReportColumn("Tax to pay", ColKind.Money),
                new ReportColumn("Problems", ColKind.Int),
                new ReportColumn("Sent to CA", ColKind.Text),
                new ReportColumn("Changed since", ColKind.Int),
            ],
            Basis = hub.Words + " Tax to pay is what is left after input credit, in cash, as GSTR-3B (or CMP-08) works it out. Problems: GST › Internal Audit.",
        };
        foreach (var p in hub.Periods)
        {
            // The sent column stays blank until the period has a sent day; after that it shows the
            // day and the user in brackets.
            string sent = p.SentDay is { } day ? Day(day) + " (" + p.SentBy + ")" : "";
            t.Rows.Add(new ReportRow([p.Name, p.Return, p.Bills, p.SaleTaxable, p.OutputTax, p.InputTax, p.TaxToPay,
                p.Problems, sent, p.ChangedSince]));
        }
        t.Totals = SumCells(t, t.Rows, 0, "Year so far");
        return t;
    }

    /// <summary>
    /// Only a Manager may do this, and PeriodProblem must return null for the range. The mark takes
    /// its time from the posting scope. The list is saved and audited in that same scope, and
    /// nothing is stored until CommitAsync runs.
    /// </summary>
    public virtual async Task<GstSentMark> MarkSentToCaAsync(Session s, DateOnly from, DateOnly to)
    {
        RequireRole(s, UserRole.Manager, "Marking a return sent to the CA");
        string problem = GstCommon.PeriodProblem(from, to);
        if (problem != null)
            throw new PrilarexException(problem, "Date");
        await using var db = Dbs.Create();
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var mark = new GstSentMark(from, to, scope.Now, Who(s));
        // A mark for exactly the same From and To is dropped and replaced, so marking again moves
        // the time forward and only changes made after the new mark are flagged. Marks whose
        // ranges only overlap are all kept. The saved list is sorted by From, then To.
        var marks = (await MarksAsync(db))
            .Where(m => m.From != from || m.To != to)
            .Append(mark)
            .OrderBy(m => m.From)
            .ThenBy(m => m.To)
            .ToList();
        await WriteAsync(db, SentKey, marks);
        scope.Audit(SentKey, "Setting", null,
            $"{GstCommon.PeriodName(from, to)} ({Day(from)} to {Day(to)}) sent to the CA by {mark.By}");
        await scope.CommitAsync();
        return mark;
    }

    /// <summary>
    /// Takes each mark whose range touches the asked range, with both ends inclusive. It collects
    /// the changes for that mark's whole period, then keeps only the documents dated inside the
    /// asked range. A document covered by two marks is listed once for each mark.
    /// </summary>
    private static async Task<List<GstCheckRow>> SentToCaRowsAsync(PrilarexDb db, DateOnly from, DateOnly to, string zone)
    {
        var rows = new List<GstCheckRow>();
        var marks = await MarksAsync(db);
        foreach (var mark in marks.Where(m => m.From <= to && m.To >= from))
        {
            var changed = await ChangedAfterAsync(db, mark, zone);
            rows.AddRange(changed.Where(r => r.Date >= from && r.Date <= to));
        }
        return rows;
    }

    /// <summary>
    /// The GST documents of a marked period saved or cancelled after the mark was made: the CA may
    /// already have filed the period without them. The times are told in the shop's zone.
    /// </summary>
    private static async Task<List<GstCheckRow>> ChangedAfterAsync(PrilarexDb db, GstSentMark mark, string zone)
    {
        // Status is not filtered here, so cancelled documents are loaded too; their cancellation
        // is checked below.
        DocType[] gst = [DocType.Sale, DocType.SaleReturn, DocType.Purchase, DocType.PurchaseReturn, DocType.CreditNote, DocType.DebitNote];
        var docs = await db.Documents.AsNoTracking()
            .Where(d => gst.Contains(d.Type) && d.BusinessDate >= mark.From && d.BusinessDate <= mark.To)
            .ToListAsync();
        // A cancellation is a document of its own, often dated after the period, so the bill it
        // cancels is what shows as changed, on the day the cancellation was saved.
        var cancelIds = docs.Where(d => d.CancelledByDocId is not null).Select(d => d.CancelledByDocId!.Value).ToList();
        // Maps each cancelling document's id to the time it was posted, which is the moment the
        // original bill changed.
        var cancelledAt = await db.Documents.AsNoTracking().Where(d => cancelIds.Contains(d.Id))
            .ToDictionaryAsync(d => d.Id, d => d.PostedAt);
        // Times are converted from UTC into the shop's zone and formatted with the invariant
        // culture, so the text does not depend on the server's settings.
        string When(DateTime utc) => ShopTime.Local(utc, zone).ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);
        var sent = $"after {GstCommon.PeriodName(mark.From, mark.To)} was marked sent to the CA on {When(mark.At)} by {mark.By}";
        var rows = new List<GstCheckRow>();
        foreach (var d in docs.OrderBy(d => d.BusinessDate).ThenBy(d => d.PostedAt))
        {
            // The comparisons are strict: a document posted at exactly the mark's time counts as
            // already sent. A document both saved and cancelled after the mark gets a single
            // "Saved" row, because the first branch wins.
            if (d.PostedAt > mark.At)
                rows.Add(new GstCheckRow(GstCheck.SentToCa, d.BusinessDate, d.DocNo, d.PartyName,
                    $"Saved on {When(d.PostedAt)}, {sent}. Tell your CA.", d.Id));
            else if (d.CancelledByDocId is { } c && cancelledAt.TryGetValue(c, out var at) && at > mark.At)
                rows.Add(new GstCheckRow(GstCheck.SentToCa, d.BusinessDate, d.DocNo, d.PartyName,
                    $"Cancelled on {When(at)}, {sent}. Tell your CA.", d.Id));
        }
        return rows;
    }

    /// <summary>
    /// Gives the signed amount: sale returns and purchase returns are negated, so 250 on a return
    /// becomes -250. Every other type, and zero, is left as it is.
    /// </summary>
    private static decimal S(Document d, decimal v) =>
        v == 0m ? 0m : d.Type is DocType.SaleReturn or DocType.PurchaseReturn ? -v : v;

    /// <summary>
    /// True only for sale and purchase bills, never for their returns.
    /// </summary>
    private static bool IsBill(Document d) => d.Type is DocType.Sale or DocType.Purchase;

    /// <summary>
    /// ITC is Yes only when all three hold: the bill is of the regular regime, the GSTIN is not
    /// blank after trimming, and the four tax heads do not add up to zero.
    /// </summary>
    private static bool Itc(Document d) =>
        d.Regime == TaxRegime.Regular && d.PartyGstin.Trim() != "" && d.Cgst + d.Sgst + d.Igst + d.Cess != 0m;

    /// <summary>
    /// B2b keeps bills with a GSTIN, B2c keeps those whose GSTIN is blank after trimming, and any
    /// other value keeps every bill.
    /// </summary>
    private static bool Fits(Document d, GstBuyers buyers) => buyers switch
    {
        GstBuyers.B2b => d.PartyGstin.Trim() != "",
        GstBuyers.B2c => d.PartyGstin.Trim() == "",
        _ => true,
    };

    /// <summary>
    /// Loads only Posted documents of the side's bill type and return type, both dates inclusive.
    /// Lines are included because the by-rate register groups them. The list is ordered by business
    /// date, then by posting time.
    /// </summary>
    private static Task<List<Document>> DocsAsync(PrilarexDb db, GstSide side, DateOnly from, DateOnly to)
    {
        var (bill, back) = side == GstSide.Sales
            ? (DocType.Sale, DocType.SaleReturn)
            : (DocType.Purchase, DocType.PurchaseReturn);
        return db.Documents.AsNoTracking()
            .Include(d => d.Lines)
            .Where(d => d.BusinessDate >= from && d.BusinessDate <= to
                && (d.Type == bill || d.Type == back) && d.Status == DocStatus.Posted)
            .OrderBy(d => d.BusinessDate)
            .ThenBy(d => d.PostedAt)
            .ToListAsync();
    }

    /// <summary>
    /// A one-day range, with From equal to To, is allowed.
    /// </summary>
    private static void CheckDates(DateOnly from, DateOnly to)
    {
        if (to < from)
            throw new PrilarexException("The To date is before the From date.", "Date");
    }

    /// <summary>
    /// Next parses this exact "MMMM yyyy" invariant text back into a month, so the two formats must
    /// stay the same.
    /// </summary>
    private static string Month(DateOnly d) => d.ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    private static string Dates(DateOnly from, DateOnly to) => Day(from) + " to " + Day(to);

    /// <summary>
    /// Dates are checked before the database is opened. The buyer and party filters run in memory
    /// on the loaded list. If the party id matches no party, the name is null and the title gets no
    /// party part.
    /// </summary>
    public virtual async Task<ReportTable> TaxRegisterAsync(GstSide side, TaxRegisterFormat format, GstBuyers buyers, DateOnly from, DateOnly to, Guid? partyId = null)
    {
        CheckDates(from, to);
        await using var db = Dbs.Create();
        var docs = (await DocsAsync(db, side, from, to))
            .Where(d => Fits(d, buyers))
            .Where(d => !partyId.HasValue || d.PartyId == partyId)
            .ToList();
        string who = partyId is { } pid
            ? await db.Parties.AsNoTracking().Where(p => p.Id == pid).Select(p => p.Name).FirstOrDefaultAsync()
            : null;
        bool sales = side == GstSide.Sales;
        // Format F, like any value after E, falls to the default arm and becomes the party-wise
        // summary; the builder below uses the same default.
        string title = (sales ? "Sales" : "Purchase") + " tax register " + format + ", " +
            format switch
            {
                TaxRegisterFormat.A => "bill-wise",
                TaxRegisterFormat.B => "bill-wise by GST rate",
                TaxRegisterFormat.C => "day-wise",
                TaxRegisterFormat.D => "month-wise",
                TaxRegisterFormat.E => "party-wise",
                _ => "party-wise summary",
            } +
            (buyers == GstBuyers.B2b ? " (B2B: GSTIN on the bill)" : buyers == GstBuyers.B2c ? " (B2C: no GSTIN on the bill)" : "") +
            (who == null ? "" : ", " + who) + ", " + Dates(from, to);
        string basis = (sales
            ? "Sale bills and credit notes as saved: each line's GST rate and tax, never the item's rate today. " +
              "Credit notes are minus; cancelled bills are left out. "
            : "Purchase bills and returns to suppliers as saved; returns are minus; cancelled ones are left out. " +
              "ITC Yes: a purchase of a GST shop from a supplier with a GSTIN, with GST on it " +
              "(as GSTR-3B 4A(5)); the GSTR-2B decides in the end. ") +
            "GST › Tax Registers › Reconcile sets these totals against GSTR-1, GSTR-3B and GSTR-2.";

        return format switch
        {
            TaxRegisterFormat.A => BillWise(title, basis, sales, docs),
            TaxRegisterFormat.B => ByRate(title, basis, sales, docs),
            TaxRegisterFormat.C => Grouped(title, basis, new ReportColumn("Date", ColKind.Date),
                docs.GroupBy(d => d.BusinessDate).Select(g => ((object)g.Key, (Guid?)null, g.ToList()))),
            TaxRegisterFormat.D => Grouped(title, basis, new ReportColumn("Month", ColKind.Text),
                Months(from, to).Select(m => ((object)Month(m), (Guid?)null,
                    docs.Where(d => d.BusinessDate.Year == m.Year && d.BusinessDate.Month == m.Month).ToList()))),
            TaxRegisterFormat.E => PartyWise(title, basis, sales, docs),
            _ => PartySummary(title, basis, sales, docs),
        };
    }

    /// <summary>
    /// Returns the narrower register for a clicked row, or null when the row leads nowhere. A day
    /// row opens format A for that day only. A party row of format F opens format E for that party.
    /// Buyers, side and party are carried over in each case.
    /// </summary>
    public static GstLevel Next(GstLevel at, ReportRow row)
    {
        if (at.Report == "gst-duties")
        {
            // The first cell must be a non-empty string; it becomes an "acc:" ledger key over the
            // same dates.
            if (row.Cells is [string account, ..] && account != "")
                return new GstLevel("ledger", "acc:" + account, at.From, at.To);
            return null;
        }
        if (at.Report is not ("gst-sales" or "gst-purchases"))
            return null;

        switch (at.Format)
        {
            case TaxRegisterFormat.C when row.Cells is [DateOnly day, ..]:
                return GstLevel.Register(at.Side, TaxRegisterFormat.A, at.Buyers, day, day, at.Party);
            case TaxRegisterFormat.D when row.Cells is [string month, ..]
                && DateTime.TryParseExact(month, "MMMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed):
                var first = DateOnly.FromDateTime(parsed);
                // Going to the next month and stepping back one day gives the last day of any
                // month, whatever its length.
                var last = first.AddMonths(1).AddDays(-1);
                // The month is clipped to the report's range, so a report that starts mid-month
                // opens from its own From date and not from the 1st.
                return GstLevel.Register(at.Side, TaxRegisterFormat.A, at.Buyers,
                    first > at.From ? first : at.From, last < at.To ? last : at.To, at.Party);
            case TaxRegisterFormat.F when row.DrillPartyId is { } party:
                return GstLevel.Register(at.Side, TaxRegisterFormat.E, at.Buyers, at.From, at.To, party);
        }
        return null;
    }

    /// <summary>
    /// Starts at the 1st of From's month and steps one month at a time while the month's start is
    /// on or before To. A range from mid-month to mid-month of the next month therefore yields two
    /// months.
    /// </summary>
    private static IEnumerable<DateOnly> Months(DateOnly from, DateOnly to)
    {
        for (var m = new DateOnly(from.Year, from.Month, 1); m <= to; m = m.AddMonths(1))
            yield return m;
    }

    /// <summary>
    /// The order of these columns must match the row cells: bill cells, then the rate when by rate,
    /// then one money column per head, then Value or Round off and Bill total, then ITC for
    /// purchases.
    /// </summary>
    private static ReportColumn[] BillColumns(bool sales, bool byRate)
    {
        var cols = new List<ReportColumn> { new ReportColumn("Date", ColKind.Date) };
        cols.AddRange(sales
            ? new[] { new ReportColumn("Bill No.", ColKind.Text), new ReportColumn("Party", ColKind.Text) }
            : new[] { new ReportColumn("Entry No.", ColKind.Text), new ReportColumn("Supplier bill no.", ColKind.Text), new ReportColumn("Supplier", ColKind.Text) });
        cols.Add(new ReportColumn("GSTIN", ColKind.Text));
        if (byRate)
            cols.Add(new ReportColumn("GST %", ColKind.Percent));
        cols.AddRange(Heads.Select(h => new ReportColumn(h, ColKind.Money)));
        cols.AddRange(byRate
            ? new[] { new ReportColumn("Value", ColKind.Money) }
            : new[] { new ReportColumn("Round off", ColKind.Money), new ReportColumn("Bill total", ColKind.Money) });
        if (!sales)
            cols.Add(new ReportColumn("ITC", ColKind.Text));
        return cols.ToArray();
    }

    /// <summary>
    /// Purchases have an extra cell, the supplier's own bill number taken from RefNo, next to the
    /// entry number.
    /// </summary>
    private static object[] BillCells(bool sales, Document d) => sales
        ? [d.BusinessDate, d.DocNo, d.PartyName, d.PartyGstin]
        : [d.BusinessDate, d.DocNo, d.RefNo, d.PartyName, d.PartyGstin];

    /// <summary>
    /// Sales get no cell at all, so their rows stay as wide as the columns, which have no ITC
    /// column for sales.
    /// </summary>
    private static object[] ItcCell(bool sales, Document d) => sales
        ? []
        : [Itc(d) ? "Yes" : "No"];

    /// <summary>
    /// Round off and total are signed with S, so returns reduce the totals; the row keeps the
    /// document id for drilling into it.
    /// </summary>
    private static ReportRow BillRow(bool sales, Document d) =>
        new ReportRow([.. BillCells(sales, d), .. Amt.Of(d).Cells, S(d, d.RoundOff), S(d, d.Total), .. ItcCell(sales, d)], d.Id);

    /// <summary>
    /// One row per document in the loaded order, with SumCells totals labelled in column 0.
    /// </summary>
    private static ReportTable BillWise(string title, string basis, bool sales, List<Document> docs)
    {
        var t = new ReportTable { Title = title, Columns = BillColumns(sales, false), Basis = basis };
        foreach (var d in docs)
            t.Rows.Add(BillRow(sales, d));
        t.Totals = SumCells(t, t.Rows, 0, "Total");
        return t;
    }

    // One row per bill and GST rate: the bill's lines at each rate added up.
    private static ReportTable ByRate(string title, string basis, bool sales, List<Document> docs)
    {
        var t = new ReportTable { Title = title, Columns = BillColumns(sales, byRate: true), Basis = basis };
        foreach (var d in docs)
        {
            // Rates are in ascending order, and a bill with lines at two rates gives two rows that
            // repeat the same bill cells. Value is the group's taxable amount plus its tax.
            foreach (var g in d.Lines.GroupBy(l => l.TaxRate).OrderBy(g => g.Key))
            {
                var a = Amt.Sum(g.Select(l => Amt.Of(d, l)));
                t.Rows.Add(new ReportRow([.. BillCells(sales, d), g.Key, .. a.Cells, a.Taxable + a.Tax, .. ItcCell(sales, d)], d.Id));
            }
        }
        t.Totals = SumCells(t, t.Rows, 0, "Total");
        return t;
    }
}
