/*
 * Builds the audit log, the sale and purchase registers (month by month, by GST rate, day by day
 * and bill by bill) and party-wise dues as report tables. Each public method opens its own
 * database context, reads without tracking, sums taxable values into debit and credit columns and
 * attaches DrillTo targets so one report opens the next. Register decides which document types
 * count as debit and credit, and FyStart fixes an April to March year. For sales the return is the
 * debit and the sale the credit, so a normal sales balance comes out negative.
 */
using System.Globalization;
using Prilarex.Core;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>The sales and purchase registers: every bill, period, tax rate and tax components, laid out
/// from the same figures the ledger holds - no second calculation.</summary>
public partial class ReportService
{
    /// <summary>Who changed something, and when. Printing a bill is not in it - the log would grow
    /// every busy day, and a reprint is the user's own copy.</summary>
    public virtual async Task<ReportTable> AuditAsync(DateOnly from, DateOnly to)
    {
        await using var db = Dbs.Create();
        var zone = await ShopTime.ZoneNameAsync(db);
        // f and t are UTC instants: the start of `from` and the start of the day after `to`, both
        // in the shop's zone. Used as a half-open range with `< t`, they cover the whole of the
        // last local day.
        var f = ShopTime.DayStartUtc(from, zone);
        var t = ShopTime.DayStartUtc(to.AddDays(1), zone);
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Username);
        // Newest first, with Id breaking ties between entries with the same timestamp. The list
        // stops at 2000 rows, however wide the range.
        var rows = await db.AuditLogs.AsNoTracking()
            .Where(a => a.At >= f && a.At < t && a.Action != "document.print")
            .OrderByDescending(a => a.At).ThenByDescending(a => a.Id).Take(2000).ToListAsync();
        var r = new ReportTable {
            Title = "Audit log (privileged actions)", Basis =
                "Stored on this computer. Protected by Windows file permissions; not tamper-proof against a "
              + "computer administrator.",
            Columns = [
                new ReportColumn("Time", ColKind.Text),
                new ReportColumn("User", ColKind.Text),
                new ReportColumn("Action", ColKind.Text),
                new ReportColumn("Details", ColKind.Text)]
        };
        // A null UserId is shown as "system". A user id with no matching user in the dictionary is
        // shown as "?".
        foreach (var a in rows)
            r.Rows.Add(new ReportRow([ShopTime.Local(a.At, zone).ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture), a.UserId is { } u ? users.GetValueOrDefault(u, "?") : "system", AuditWords.Action(a.Action), AuditWords.Details(a, users)]));
        return r;
    }

    // The month-wise account: one row a month from April to March, then the balance.
    static DateOnly FyStart(DateOnly d) => new(d.Month >= 4 ? d.Year : d.Year - 1, 4, 1);
    /// <summary>
    /// Invariant culture keeps month names in English whatever the machine's locale, for example
    /// "March 2025".
    /// </summary>
    static string MonthName(DateOnly d) => d.ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>Sale and purchase registers only; returns (key, name, debit, credit). The two registers
    /// are this same account, run the other way: a purchase is debited, its return credited.</summary>
    static (string key, string name, DocType debit, DocType credit) Register(DocType kind) => kind switch
    {
        DocType.Sale => ("salereg", "Sale register", DocType.SaleReturn, DocType.Sale),
        DocType.Purchase => ("purreg", "Purchase register", DocType.Purchase, DocType.PurchaseReturn),
        _ => throw new PrilarexException("Registers are kept for sales and purchases."),
    };

    /// <summary>Month-wise, year to date - the account the firm asked for as a printout. Enter on a row
    /// opens that month's accounts.</summary>
    public virtual async Task<ReportTable> RegisterMonthsAsync(DocType kind, DateOnly upto)
    {
        // Register throws for any kind other than Sale or Purchase, before a database context is
        // opened.
        var (key, name, debit, credit) = Register(kind);
        await using var db = Dbs.Create();
        // Finds the year start from upto. For example, 15-02-2025 gives 01-04-2024, and 10-04-2025
        // gives 01-04-2025.
        var start = FyStart(upto);
        var docs = await DocsAsync(db, start, upto, debit, credit);
        var note = await ReplacedNoteAsync(db, docs, kind);
        // With start in 2024 the title reads "... 2024-25". The `% 100` keeps the second year to
        // two digits.
        var r = new ReportTable
        {
            Title = $"{name} {start.Year}-{(start.Year + 1) % 100:00}",
            Basis = "Month by month. Taxable value (before GST), as the account keeps it. Cancelled bills are left out; a bill changed with Modify Bill stays, with its credit note. "
                + "Enter opens a month's accounts, D its days, F6 its bills." + note,
            Columns = [
                new ReportColumn("Month", ColKind.Text),
                new ReportColumn("Debit", ColKind.Money),
                new ReportColumn("Credit", ColKind.Money),
                new ReportColumn("Balance", ColKind.DrCr),
                new ReportColumn("Monthly", ColKind.DrCr)]
        };
        decimal bal = 0;
        // Always twelve rows, April to March, even when upto falls mid-year. Later months find no
        // documents and show zero.
        for (int k = 0; k < 12; k++)
        {
            var from = start.AddMonths(k);
            // Last day of the month: the 1st of the next month, minus one day.
            var to = from.AddMonths(1).AddDays(-1);
            decimal dr = docs.Where(d => d.Type == debit && d.BusinessDate >= from && d.BusinessDate <= to).Sum(d => d.Taxable);
            decimal cr = docs.Where(d => d.Type == credit && d.BusinessDate >= from && d.BusinessDate <= to).Sum(d => d.Taxable);
            // Running balance in debit-minus-credit terms.
            bal += dr - cr;
            // Only months that start on or before upto can be opened. The drill range ends at upto
            // when upto falls inside the month.
            r.Rows.Add(new ReportRow([MonthName(from), dr, cr, bal, dr - cr],
                Next: from <= upto ? new DrillTo(key + ".accounts", "", from, to < upto ? to : upto) : null));
        }
        // The Monthly column has no total, since the closing balance already gives the net.
        r.Totals = ["Total", Sum(r, 1), Sum(r, 2), bal, null];
        return r;
    }

    /// <summary>The month's name when the range starts on the 1st and stays within that month, else
    /// the plain range.</summary>
    static string Period(string name, DateOnly from, DateOnly to)
    {
        // Any range that starts on the 1st and ends in the same month takes the month's name, even
        // a partial one. For example, 01-03-2025 to 15-03-2025 reads "March 2025".
        if (from.Day == 1 && to.Month == from.Month && to.Year == from.Year)
            return $"{name}: {MonthName(from)}";
        return $"{name}: {from:dd-MM-yyyy} to {to:dd-MM-yyyy}";
    }

    /// <summary>
    /// InterState reads "Central"; every other supply type reads "Local".
    /// </summary>
    static string SupplyCaption(DocType kind, SupplyType supply) =>
        (supply == SupplyType.InterState ? "Central" : "Local")
        + " " + (kind == DocType.Purchase ? "purchases" : "sales");

    /// <summary>Per GST rate - a debit total and a credit total against each tax rate, and one net line.
    /// Cancelled bills are left out, as everywhere else.</summary>
    public virtual async Task<ReportTable> RegisterRatesAsync(DocType kind, SupplyType supply, DateOnly from, DateOnly to)
    {
        var (_, name, debit, credit) = Register(kind);
        await using var db = Dbs.Create();
        var all = await DocsAsync(db, from, to, debit, credit);
        // The supply filter runs in memory, after both document types for the period are loaded.
        var docs = all.Where(d => d.Supply == supply).ToList();
        var note = await ReplacedNoteAsync(db, docs, kind);
        var r = new ReportTable
        {
            Title = Period(name, from, to) + ", " + SupplyCaption(kind, supply).ToLowerInvariant() + " by GST rate",
            Basis = "Taxable value (before GST), as the account keeps it. Cancelled bills are left out; a bill changed with Modify Bill stays, with its credit note. Enter opens the rate's ledger." + note,
            Columns = [
                new ReportColumn("Particulars", ColKind.Text),
                new ReportColumn("Debit", ColKind.Money),
                new ReportColumn("Credit", ColKind.Money),
                new ReportColumn("Total", ColKind.DrCr)]
        };
        // The GST rates of this supply kind that the period used.
        foreach (var rate in docs.SelectMany(d => d.Lines.Select(l => (d.Type, l)))
                     .GroupBy(x => x.l.TaxRate).OrderBy(g => g.Key))
        {
            // Sums line-level taxable values inside one rate group, not document totals. A bill
            // with lines at two rates therefore adds to two rows.
            decimal dr = rate.Where(x => x.Type == debit).Sum(x => x.l.Taxable);
            decimal cr = rate.Where(x => x.Type == credit).Sum(x => x.l.Taxable);
            r.Rows.Add(new ReportRow([LedgerRef.RateCaption(kind, rate.Key), dr, cr, dr - cr],
                Next: new DrillTo("ledger-box", LedgerRef.Rate(kind, supply, rate.Key), from, to)));
        }
        // Net total is total debit minus total credit, matching each row's Total.
        r.Totals = ["Total", Sum(r, 1), Sum(r, 2), Sum(r, 1) - Sum(r, 2)];
        return r;
    }

    public virtual async Task<ReportTable> RegisterDaysAsync(DocType kind, DateOnly from, DateOnly to)
    {
        var (key, name, debit, credit) = Register(kind);
        decimal Net(IEnumerable<Document> ds) =>
            ds.Where(x => x.Type == debit).Sum(x => x.Taxable) - ds.Where(x => x.Type == credit).Sum(x => x.Taxable);
        await using var db = Dbs.Create();
        // Loads from the year start, not from `from`, so days before `from` feed the opening
        // balance. For example, a range of 10-05 to 12-05 opens with the net of 01-04 to 09-05.
        var all = await DocsAsync(db, FyStart(from), to, debit, credit);
        decimal bal = Net(all.Where(d => d.BusinessDate < from));
        var r = new ReportTable
        {
            Title = Period(name, from, to) + ", day by day",
            Basis = "Day by day. Taxable value (before GST), as the account keeps it. Cancelled bills are left out; a bill changed with Modify Bill stays, with its credit note. Enter opens a "
                + "day's bills." + await ReplacedNoteAsync(db, all.Where(d => d.BusinessDate >= from).ToList(), kind),
            Columns = [
                new ReportColumn("Date", ColKind.Date),
                new ReportColumn("Debit", ColKind.Money),
                new ReportColumn("Credit", ColKind.Money),
                new ReportColumn("Balance", ColKind.DrCr),
                new ReportColumn("Daily", ColKind.DrCr)]
        };
        // The opening row has no drill target and no Daily value.
        r.Rows.Add(new ReportRow(["Opening balance", null, null, bal, null]));
        // One row for every calendar day in the range, including days without bills.
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            var day = all.Where(x => x.BusinessDate == d).ToList();
            decimal dr = day.Where(x => x.Type == debit).Sum(x => x.Taxable);
            decimal cr = day.Where(x => x.Type == credit).Sum(x => x.Taxable);
            bal += dr - cr;
            r.Rows.Add(new ReportRow([d, dr, cr, bal, dr - cr],
                Next: new DrillTo(key + ".bills", "", d, d)));
        }
        // As in the month-wise report, the Daily column has no total.
        r.Totals = ["Total", Sum(r, 1), Sum(r, 2), bal, null];
        return r;
    }

    /// <summary>Bill-wise - one line per bill in the period: who, what it was against (a re-issue shows
    /// which), taxable value, tax, and the full bill amount. A cancelled bill stays visible here, with
    /// nothing in its debit or credit and nothing in the net totals.</summary>
    public virtual async Task<ReportTable> RegisterBillsAsync(DocType kind, DateOnly from, DateOnly to)
    {
        var (_, name, debit, credit) = Register(kind);
        await using var db = Dbs.Create();
        // Unlike the other registers, this query reads cancelled bills too, alongside posted ones.
        var docs = await RegisterOrder(db.Documents.AsNoTracking()
            .Where(d => d.BusinessDate >= from && d.BusinessDate <= to
                   && (d.Type == debit || d.Type == credit)
                   && (d.Status == DocStatus.Posted || d.Status == DocStatus.Cancelled))).ToListAsync();
        var replacedBy = await ReplacedByAsync(db, docs, kind);
        var r = new ReportTable
        {
            Title = from == to ? $"{name}: {from:dd-MM-yyyy}" : $"{name}: {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Basis = "Taxable value (before GST), as the account keeps it. Cancelled bills are left out; a bill changed with Modify Bill stays, with its credit note. GST and Bill amount are totalled net of returns. Enter opens the bill." + await ReplacedNoteAsync(db, docs, kind),
            Columns = [
                new ReportColumn("Date", ColKind.Date),
                new ReportColumn("Party", ColKind.Text),
                new ReportColumn("Remark", ColKind.Text),
                new ReportColumn("Debit", ColKind.Money),
                new ReportColumn("Credit", ColKind.Money),
                new ReportColumn("Type", ColKind.Text),
                new ReportColumn("Bill No", ColKind.Text),
                new ReportColumn("GST", ColKind.Money),
                new ReportColumn("Bill amount", ColKind.Money)]
        };
        decimal gst = 0, gross = 0;
        foreach (var d in docs)
        {
            bool cancelled = d.Status == DocStatus.Cancelled;
            // Remark order: "Cancelled" first, then "Replaced by" for a re-issued bill, otherwise
            // the bill's own RefNo.
            string remark = cancelled ? "Cancelled" : replacedBy.TryGetValue(d.Id, out var by) ? "Replaced by " + by : d.RefNo;
            decimal d_gst = d.Cgst + d.Sgst + d.Igst + d.Cess;
            // An empty party name is shown as WalkIn. A cancelled bill's Debit and Credit cells
            // stay null, but its GST and amount are still shown.
            r.Rows.Add(new ReportRow([d.BusinessDate, d.PartyName == "" ? WalkIn : d.PartyName, remark,
                d.Type == debit && !cancelled ? d.Taxable : null,
                d.Type == credit && !cancelled ? d.Taxable : null,
                DocTypes.Name(d.Type), d.DocNo,
                d_gst, d.Total], d.Id));
            // Bills of the register's own kind add and returns subtract. For example, a sale of
            // 1180 and a sale return of 118 net to 1062. Cancelled bills leave both totals
            // unchanged.
            if (!cancelled) { int sign = d.Type == kind ? 1 : -1; gst += sign * d_gst; gross += sign * d.Total; }
        }
        // The bill count skips cancelled bills. Debit and credit totals read null cells as 0,
        // which keeps cancelled bills out of them too.
        r.Totals = ["Total", $"{docs.Count(d => d.Status != DocStatus.Cancelled)} bills",
            r.Rows.Sum(r => (r.Cells[3] as decimal?) ?? 0), r.Rows.Sum(r => (r.Cells[4] as decimal?) ?? 0),
            null, null, null, gst, gross];
        return r;
    }

    /// <summary>A row's bills, due as on the date.</summary>
    static DrillTo PartyBills(Guid partyId, DateOnly asOf) =>
        new("dues.bills", partyId.ToString(), null, asOf);

    public virtual async Task<ReportTable> PartyWiseAsync(PartyKind kind, DateOnly asOf)
    {
        await using var db = Dbs.Create();
        var balances = await BalancesAsOfAsync(db, kind, asOf);
        // Parties of the kind are loaded first, then filtered in memory to active ones plus
        // inactive ones still carrying a non-zero balance. Names are sorted without regard to
        // case.
        var parties = (await db.Parties.AsNoTracking().Where(p => p.Kind == kind).ToListAsync())
            .Where(p => p.Active || balances.GetValueOrDefault(p.Id) != 0)
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var r = new ReportTable
        {
            Title = kind == PartyKind.Customer ? "Party wise outstanding" : "Creditors: party wise",
            Basis = "Type the name to find the party, then Enter for its bills.",
            Columns = [
                new ReportColumn(kind == PartyKind.Customer ? "Party" : "Supplier", ColKind.Text),
                new ReportColumn("Mobile", ColKind.Text),
                new ReportColumn("Due", ColKind.Money)]
        };
        foreach (var p in parties)
            r.Rows.Add(new ReportRow([p.Name, p.Phone, balances.GetValueOrDefault(p.Id)],
                DrillPartyId: p.Id, Next: PartyBills(p.Id, asOf)));
        // The second total cell is the number of parties listed.
        r.Totals = ["Total", $"{parties.Count}", Sum(r, 2)];
        return r;
    }
}
