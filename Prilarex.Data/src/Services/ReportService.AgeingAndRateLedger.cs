/*
 * Builds closing report tables from stored documents: an ageing table of party balances split by
 * the age of their open bills, a list of one party's open bills, and a ledger of taxable value at
 * one tax rate shown in one of four views. The first two take a party's balance as of a date from
 * BalancesAsOfAsync and its open bills from AccountsService.OutstandingBillsAsync, so whatever the
 * balance holds beyond the bills becomes a separate amount. RateLedgerViewAsync turns the
 * documents of a register into ledger entries and hands them to LedgerTable, which splits them
 * into an opening balance before the from date and running totals within the range. Each public
 * method opens its own database context and disposes it on return. The static helpers at the end
 * name accounts, tender modes and users, and give the party, remark, side and amount of a book
 * line.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

// Closing reports over what has already been recorded: aged debtors and creditors,
// the bills behind a party's balance and the ledger of a tax rate.

public partial class ReportService
{
    /// <summary>
    /// One row per party of the kind with a nonzero balance, with the balance spread over four age
    /// buckets of open bills plus the part not against any bill; the row drills into
    /// PartyBillsAsync for that party.
    /// </summary>
    public virtual async Task<ReportTable> AgeingAsync(PartyKind kind, DateOnly asOf)
    {
        await using PrilarexDb db = Dbs.Create();

        // The balance each party owes on the day asked for.
        Dictionary<Guid, decimal> balances = await BalancesAsOfAsync(db, kind, asOf, null);
        // The names also act as a filter: a balance whose id is not a party of this kind is
        // dropped below.
        Dictionary<Guid, string> names = await db.Parties.AsNoTracking()
            .Where(p => p.Kind == kind)
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        ReportTable t = new()
        {
            Title = kind == PartyKind.Customer ? "Ageing" : "Creditors: ageing",
            Columns =
            [
                new(kind == PartyKind.Customer ? "Party" : "Supplier", ColKind.Text),
                new("Due", ColKind.Money), new("0-15 days", ColKind.Money),
                new("16-30 days", ColKind.Money), new("31-60 days", ColKind.Money),
                new("Over 60 days", ColKind.Money), new("Not against a bill", ColKind.Money),
            ],
            Basis = "Days since each open bill's date. Payments are adjusted against the oldest bills first; what is not against a bill (an advance is less than zero) is in the last column.",
        };
        // Zero balances are skipped, and the largest balances come first, so advances (negative
        // balances) sink to the bottom.
        foreach ((Guid id, decimal due) in balances
            .Where(b => b.Value != 0 && names.ContainsKey(b.Key)).OrderByDescending(b => b.Value))
        {
            // One query per listed party, run on the same context as the balances.
            List<OutstandingBill> bills = await AccountsService.OutstandingBillsAsync(db, id, asOf, asOn: true);
            decimal against = bills.Sum(b => b.Outstanding);
            decimal[] cells = new decimal[4];
            foreach (OutstandingBill b in bills)
                cells[b.AgeDays <= 15 ? 0 : b.AgeDays <= 30 ? 1 : b.AgeDays <= 60 ? 2 : 3] += b.Outstanding;
            // The last cell is the balance less the bills: a due of 1,000 with 700 outstanding on
            // bills leaves 300, and a due of -200 with no bills shows -200 as an advance.
            t.Rows.Add(new ReportRow([names[id], due, cells[0], cells[1], cells[2], cells[3],
                due - against], null, null, id, PartyBills(id, asOf), null));
        }
        // Index 0 of the totals holds the label, so the six money columns line up with columns 1
        // to 6.
        t.Totals = ["Total", Sum(t, 1), Sum(t, 2), Sum(t, 3), Sum(t, 4), Sum(t, 5), Sum(t, 6)];
        return t;
    }

    // The open bills that make up a party's balance. A line without a bill is the
    // part of the payments that is not against a bill.
    public virtual async Task<ReportTable> PartyBillsAsync(Guid partyId, DateOnly asOf)
    {
        await using PrilarexDb db = Dbs.Create();
        // SingleAsync throws when no party has this id.
        Party p = await db.Parties.AsNoTracking().SingleAsync(x => x.Id == partyId);
        List<OutstandingBill> bills = await AccountsService.OutstandingBillsAsync(db, partyId, asOf, asOn: true);
        // A party absent from the balances gets a total of 0.
        decimal total = (await BalancesAsOfAsync(db, p.Kind, asOf, partyId)).GetValueOrDefault(partyId);
        ReportTable t = new()
        {
            Title = "Bills due: " + p.Name,
            Columns =
            [
                new("Date", ColKind.Date), new("Bill No", ColKind.Text), new("Bill amount", ColKind.Money),
                new("Adjusted", ColKind.Money), new("Due", ColKind.Money), new("Days", ColKind.Int),
            ],
            Basis = "Payments are adjusted against the oldest bills first. Enter opens the bill.",
        };
        foreach (OutstandingBill b in bills)
        {
            // Adjusted is what payments have cleared: a bill of 500 with 200 outstanding shows 300
            // adjusted.
            t.Rows.Add(new ReportRow([b.Date, b.DocNo, b.Amount,
                b.Amount - b.Outstanding, b.Outstanding, b.AgeDays], b.DocId, null, null, null, null));
        }
        // What the payments covered that no bill carries: an advance or an overpayment.
        decimal residual = total - bills.Sum(b => b.Outstanding);
        // A total of 300 against bills of 500 gives -200, labelled an advance; a total of 800
        // against bills of 500 gives 300 not against a bill.
        if (residual != 0)
            t.Rows.Add(new ReportRow([null, residual < 0 ? "Advance (not against a bill)" : "Not against a bill",
                null, null, residual, null], null, null, null, null, null));
        // The Due total is the balance itself, which equals the bills' outstanding plus any
        // residual line.
        t.Totals = ["Total", bills.Count + " bills", Sum(t, 2), Sum(t, 3), total, null];
        return t;
    }

    // The taxable value of one tax rate in a register, as a ledger: the documents of
    // the supply asked for that carry lines at the rate.
    public virtual async Task<ReportTable> RateLedgerViewAsync(DocType kind, Prilarex.Core.SupplyType supply, decimal rate,
        DateOnly from, DateOnly to, LedgerView view)
    {
        (_, _, DocType debit, DocType credit) = Register(kind);
        await using PrilarexDb db = Dbs.Create();
        // Documents are read from the start of the financial year, not from the from date, so that
        // LedgerTable can build the opening balance from the earlier ones; the supply filter runs
        // in memory after loading.
        List<Document> docs = (await DocsAsync(db, FyStart(from), to, [debit, credit]))
            .Where(d => d.Supply == supply).ToList();
        List<LedgerEntry> entries = [];
        foreach (Document d in docs)
        {
            // Only lines at exactly this rate count; a document with none of them, or whose lines
            // there net to zero, adds no entry.
            decimal taxable = d.Lines.Where(l => l.TaxRate == rate).Sum(l => l.Taxable);
            if (taxable == 0)
                continue;
            // A document of the register's debit type fills the debit side and one of its credit
            // type the credit side; an empty party name is shown as WalkIn.
            entries.Add(new LedgerEntry(d.BusinessDate, d.PostedAt, d.Id, DocTypes.Name(d.Type),
                d.DocNo + " " + (d.PartyName == "" ? WalkIn : d.PartyName),
                d.Type == debit ? taxable : 0, d.Type == credit ? taxable : 0, d.Narration));
        }
        string name = LedgerRef.RateName(kind, supply, rate);
        return LedgerTable(name, $"{name} {from:dd-MM-yyyy} to {to:dd-MM-yyyy}", LedgerRef.Rate(kind, supply, rate),
            entries, from, to, view);
    }

    // A ledger in the view asked for: entry by entry, month by month, day by day or
    // one line per kind of entry, each starting from the balance before the dates.
    private static ReportTable LedgerTable(string name, string title, string ledger, List<LedgerEntry> all,
        DateOnly from, DateOnly to, LedgerView view)
    {
        // Entries dated after the to date play no part in either the opening or the range.
        decimal opening = all.Where(l => l.Date < from).Sum(l => l.Debit - l.Credit);
        // Sorting by posting time within a day makes the running balance follow the order the
        // entries were posted.
        List<LedgerEntry> entries = [.. all.Where(l => l.Date >= from && l.Date <= to)
            .OrderBy(l => l.Date).ThenBy(l => l.PostedAt)];
        decimal balance = opening;
        ReportTable t;
        switch (view)
        {
            case LedgerView.Monthly:
                t = new()
                {
                    Title = name + ": month by month",
                    Columns =
                    [
                        new("Month", ColKind.Text), new("Debit", ColKind.Money),
                        new("Credit", ColKind.Money), new("Balance", ColKind.DrCr),
                    ],
                    Basis = "Balance: Dr = debit, Cr = credit. Enter opens a month's entries.",
                };
                t.Rows.Add(new ReportRow(["Opening balance", null, null, opening], null, null, null, null, null));
                // Each month from the from date's month to the to date's month gets a row, even
                // with no entries; from 15 March to 10 May the rows cover 15-31 March, all of
                // April and 1-10 May.
                for (DateOnly month = new(from.Year, from.Month, 1); month <= to; month = month.AddMonths(1))
                {
                    DateOnly start = month < from ? from : month;
                    // The last day of the month, cut back to the to date in the final month.
                    DateOnly end = month.AddMonths(1).AddDays(-1);
                    if (end > to)
                        end = to;
                    List<LedgerEntry> inMonth = [.. entries.Where(l => l.Date >= start && l.Date <= end)];
                    decimal debit = inMonth.Sum(l => l.Debit);
                    decimal credit = inMonth.Sum(l => l.Credit);
                    balance += debit - credit;
                    t.Rows.Add(new ReportRow([MonthName(month), debit, credit, balance], null, null, null,
                        new DrillTo("ledger", ledger, start, end), null));
                }
                // The balance in the totals is the closing balance after the last month.
                t.Totals = ["Total", Sum(t, 1), Sum(t, 2), balance];
                return t;
            case LedgerView.Daily:
                t = new()
                {
                    Title = name + ": day by day",
                    Columns =
                    [
                        new("Date", ColKind.Date), new("Debit", ColKind.Money),
                        new("Credit", ColKind.Money), new("Balance", ColKind.DrCr),
                    ],
                    Basis = "Balance: Dr = debit, Cr = credit. The days with entries. Enter opens a day's entries.",
                };
                t.Rows.Add(new ReportRow(["Opening balance", null, null, opening], null, null, null, null, null));
                // GroupBy keeps the order in which keys first appear, and the entries are already
                // sorted, so days come in date order; days without entries have no row.
                foreach (IGrouping<DateOnly, LedgerEntry> day in entries.GroupBy(l => l.Date))
                {
                    decimal debit = day.Sum(l => l.Debit);
                    decimal credit = day.Sum(l => l.Credit);
                    balance += debit - credit;
                    t.Rows.Add(new ReportRow([day.Key, debit, credit, balance], null, null, null,
                        new DrillTo("ledger", ledger, day.Key, day.Key), null));
                }
                t.Totals = ["Total", Sum(t, 1), Sum(t, 2), balance];
                return t;
            case LedgerView.Summary:
                t = new()
                {
                    Title = $"{name}: summary {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
                    Columns =
                    [
                        new("Particulars", ColKind.Text), new("Entries", ColKind.Int), new("Debit", ColKind.Money),
                        new("Credit", ColKind.Money), new("Balance", ColKind.DrCr),
                    ],
                    Basis = "Balance: Dr = debit, Cr = credit. One line per kind of entry. Enter opens the entries.",
                };
                t.Rows.Add(new ReportRow(["Opening balance", null, null, null, opening], null, null, null, null, null));
                // An empty type is grouped as Other, and the groups are sorted by ordinal
                // comparison of the label.
                foreach (IGrouping<string, LedgerEntry> group in entries
                    .GroupBy(l => l.Type == "" ? "Other" : l.Type).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    // The balance cell is left empty because the groups do not follow time order;
                    // each group drills into the whole date range.
                    t.Rows.Add(new ReportRow([group.Key, group.Count(), group.Sum(l => l.Debit),
                        group.Sum(l => l.Credit), null], null, null, null,
                        new DrillTo("ledger", ledger, from, to), null));
                }
                // The closing balance is the opening plus the net of every entry in range, the
                // same figure a running balance would reach.
                t.Totals = ["Closing balance", entries.Count, entries.Sum(l => l.Debit), entries.Sum(l => l.Credit),
                    opening + entries.Sum(l => l.Debit - l.Credit)];
                return t;
            default:
                // Any view not matched above gets the entry-by-entry ledger.
                t = new()
                {
                    Title = title,
                    Columns =
                    [
                        new("Date", ColKind.Date), new("Type", ColKind.Text), new("Narration", ColKind.Text),
                        new("Debit", ColKind.Money), new("Credit", ColKind.Money), new("Balance", ColKind.DrCr),
                    ],
                    Basis = "Balance: Dr = debit, Cr = credit. Enter opens the entry.",
                };
                t.Rows.Add(new ReportRow([from, "", "Opening balance", null, null, opening], null, null, null, null, null));
                foreach (LedgerEntry e in entries)
                {
                    balance += e.Debit - e.Credit;
                    // Zero amounts show as blank cells; each row opens its document.
                    t.Rows.Add(new ReportRow([e.Date, e.Type, e.Narration,
                        e.Debit == 0 ? null : (object)e.Debit, e.Credit == 0 ? null : (object)e.Credit, balance],
                        e.DocId, null, null, null, e.Note));
                }
                t.Totals = ["", "", "Total", entries.Sum(l => l.Debit), entries.Sum(l => l.Credit), balance];
                return t;
        }
    }

    /// <summary>
    /// Looks the code up among the known accounts and falls back to the code itself when the name
    /// found is null.
    /// </summary>
    private static string AccName(string code) => Acc.All.FirstOrDefault(a => a.Item1 == code).Item2 ?? code;

    /// <summary>
    /// Two modes get their own labels; every other mode shows its enum name.
    /// </summary>
    private static string ModeName(TenderMode m) => m switch
    {
        TenderMode.Upi => "UPI",
        TenderMode.Loyalty => "Points",
        _ => m.ToString(),
    };

    /// <summary>
    /// 1 gives "1 bill", 3 gives "3 bills" and 0 gives "0 bills".
    /// </summary>
    private static string Plural(int n, string word) => n == 1 ? "1 " + word : $"{n} {word}s";

    /// <summary>
    /// A user with an empty name is shown by username.
    /// </summary>
    private static Task<Dictionary<Guid, string>> UserNamesAsync(PrilarexDb db) =>
        db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Name != "" ? u.Name : u.Username);

    // The party a book line names: a contra names the two accounts it moves between.
    private static string BookParty(Document d)
    {
        // Only a contra whose party name splits on the arrow into exactly two parts is rewritten,
        // as "A→B" becoming the two account names; any other shape falls through to the plain
        // party name.
        if (d.Type == DocType.Contra && d.PartyName.Split('→') is [string fromAcc, string toAcc])
            return AccName(fromAcc) + " → " + AccName(toAcc);
        return d.PartyName == "" ? WalkIn : d.PartyName;
    }

    // The remark a book line carries: the number, the modes paid by and the reference.
    private static string BookRemark(Document d)
    {
        // Cancellation status is checked first, so a cancelled document shows only its number and
        // the mark, without its tenders.
        if (d.Status == DocStatus.Cancelled)
            return d.DocNo + " · Cancelled";
        if (d.Type == DocType.Cancellation)
            return d.RefNo == "" ? d.DocNo : d.DocNo + " · Cancels " + d.RefNo;
        List<string> parts = [d.DocNo];
        // Tenders of zero are dropped, and Distinct keeps the first of each mode in Id order, so
        // two cash tenders and one UPI give "S-12 · Cash · UPI".
        parts.AddRange(d.Tenders.Where(x => x.Amount != 0).OrderBy(x => x.Id).Select(x => ModeName(x.Mode)).Distinct());
        if (d.RefNo != "")
            parts.Add(d.RefNo);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A stock adjustment whose cost total is exactly zero also counts as the debit side; a
    /// negative cost total falls to the credit side.
    /// </summary>
    private static bool DebitSide(Document d) => d.Type switch // the debit side of a transaction
    {
        DocType.Sale or DocType.PurchaseReturn or DocType.Payment or DocType.Expense
            or DocType.LoyaltyExpiry or DocType.Contra or DocType.Journal or DocType.DebitNote
            or DocType.GstPayment => true,
        DocType.StockAdjustment => d.CostTotal >= 0, // a gain increases the stock too
        _ => false,
    };

    // The amount a book line shows; none for a cancelled document or a cancellation.
    private static decimal? BookAmount(Document d) =>
        d.Status != DocStatus.Cancelled && d.Type != DocType.Cancellation
            ? d.Type == DocType.StockAdjustment ? Math.Abs(d.CostTotal) : d.Total
            : null;
}
