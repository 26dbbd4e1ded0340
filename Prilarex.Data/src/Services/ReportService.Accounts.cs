/*
 * Builds two accounting report tables from the database: a profit and loss statement and a sales
 * or purchase register. Profit and loss joins journal lines to entries dated within the period,
 * nets each account as credit minus debit, reads fixed account codes for sales, returns and cost
 * of goods, then adds the remaining income and expense accounts. The register loads documents of
 * the two types for the period and sums taxable value per supply type. Each method opens and
 * disposes its own context.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Prilarex.Core;
using Microsoft.EntityFrameworkCore;
namespace Prilarex.Data.Services;

public partial class ReportService
{
    /// <summary>Profit and loss for the period: net sales less cost of goods
    /// sold, then every other income and expense ledger down to net profit.</summary>
    public virtual async Task<ReportTable> ProfitAndLossAsync(System.DateOnly from, System.DateOnly to)
    {
        await using var db = Dbs.Create();
        // Both date bounds are inclusive; only the account id and amounts are loaded, and grouping
        // and summing happen in memory.
        var lines = await db.JournalLines.AsNoTracking()
            .Join(db.JournalEntries.Where(e =>
                e.BusinessDate >= from && e.BusinessDate <= to),
                l => l.EntryId, e => e.Id, (l, e) => new { l.AccountId, l.Debit, l.Credit })
            .ToListAsync();
        var accounts = await db.Accounts.AsNoTracking()
            .ToDictionaryAsync(a => a.Id);
        // Credit minus debit makes income balances positive and expense balances negative; the
        // dictionary lookup throws if a line's account id is missing from Accounts.
        var byAcc = lines.GroupBy(r => r.AccountId)
            .ToDictionary(g => accounts[g.Key],
                g => g.Sum(x => x.Credit - x.Debit));

        // A code with no lines in the period yields 0.
        decimal Balance(string code) =>
            byAcc.Where(kv => kv.Key.Code == code).Sum(kv => kv.Value);

        var t = new ReportTable
        {
            Title = $"Profit and loss {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns = new List<ReportColumn>
            {
                new ReportColumn("Particulars", ColKind.Text),
                new ReportColumn("Amount", ColKind.Money),
            },
            Basis = "Perpetual inventory: purchases go to stock, not expense; cost of goods sold is recognised at weighted-average cost when goods are sold. Gross margin = net sales (taxable value, after discounts and returns) − cost of goods sold at moving weighted-average cost when each sale was posted. Tax is excluded from both."
        };
        var netSales = Balance("4000") + Balance("4010");
        // Negated so cost reads positive: a 5000 balance of −700 gives cost 700, and with sales
        // 1000 and returns −50, net sales is 950 and gross profit 250.
        var cost = -(Balance("5000") + Balance("5010"));
        t.Rows.Add(new ReportRow(["Sales (net of GST)", Balance("4000")]));
        t.Rows.Add(new ReportRow(["Less: sales returns", Balance("4010")]));
        t.Rows.Add(new ReportRow(["Net sales", netSales]));
        // Printing −cost shows the signed ledger balance, so the deduction appears as a negative
        // amount.
        t.Rows.Add(new ReportRow(["Less: cost of goods sold", -cost]));
        t.Rows.Add(new ReportRow(["Gross profit", netSales - cost]));
        // The four codes are left out because the rows above already count them.
        var others = byAcc.Where(kv =>
            (kv.Key.Type is AccountType.Income or AccountType.Expense) &&
            kv.Key.Code is not ("4000" or "4010" or "5000" or "5010"));
        var profit = netSales - cost;
        foreach (var (acc, bal) in others.OrderBy(k => k.Key.Code))
        {
            t.Rows.Add(new ReportRow([acc.Name, bal]));
            // Expense balances are negative, so adding them lowers profit while income raises it.
            profit += bal;
        }
        t.Rows.Add(new ReportRow(["Net profit", profit]));
        return t;
    }

    /// <summary>Sales or purchase account for the period, split into local and
    /// inter-state supply, with the bills as debit and the returns as credit.
    /// Each row drills into the same supply by GST rate.</summary>
    public virtual async Task<ReportTable> RegisterAsync(
        DocType kind, System.DateOnly from, System.DateOnly to)
    {
        // Register supplies the drill key prefix, the caption, and the document types counted as
        // debit and as credit.
        var (k, what, debit, credit) = Register(kind);
        await using var db = Dbs.Create();
        var docs = await DocsAsync(db, from, to, [debit, credit]);
        // Its text is appended to the Basis note below.
        var replaced = await ReplacedNoteAsync(db, docs, kind);
        var t = new ReportTable
        {
            Title = Period(what, from, to) + ", accounts",
            Columns = new List<ReportColumn>
            {
                new ReportColumn("Particulars", ColKind.Text),
                new ReportColumn("Debit", ColKind.Money),
                new ReportColumn("Credit", ColKind.Money),
                new ReportColumn("Total", ColKind.DrCr),
            },
            Basis = "Taxable value (before GST), as the account keeps it. Cancelled bills are left out; a bill changed with Modify Bill stays, with its credit note. Local: CGST and SGST; central: IGST. Enter opens the account by GST rate." + replaced
        };
        foreach (var supply in new[] { SupplyType.IntraState, SupplyType.InterState })
        {
            // For example, debit documents of 500 and credit documents of 80 give a total of 420.
            var dr = docs.Where(d => d.Type == debit && d.Supply == supply).Sum(d => d.Taxable);
            var cr = docs.Where(d => d.Type == credit && d.Supply == supply).Sum(d => d.Taxable);
            t.Rows.Add(new ReportRow(
                [SupplyCaption(kind, supply), dr, cr, dr - cr],
                null, null, null,
                new DrillTo(k + ".rates", supply.ToString(), from, to)));
        }
        // Sums columns 1 and 2 over both supply rows; the total repeats debit minus credit.
        t.Totals = ["Total", Sum(t, 1), Sum(t, 2), Sum(t, 1) - Sum(t, 2)];
        return t;
    }
}
