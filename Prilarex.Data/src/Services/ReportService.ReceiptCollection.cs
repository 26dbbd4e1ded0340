/*
 * Builds the receipt collection report from posted receipt vouchers dated within the range,
 * optionally for one user, and optionally kept to cash-only or no-cash receipts. Rows are grouped
 * by operator or by party through the local AddRowsPerGroup, which captures `by` and the user
 * names. With dayTotal, each day gets its own set of group rows followed by a day total row.
 * TenderTotal does all the money summing by tender mode.
 */
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class ReportService
{
    // ----- Receipts collection entry ---------------------------------------------------------

    /// Money received against dues (receipt vouchers). Day wise, or party wise / operator wise.
    public virtual async Task<ReportTable> ReceiptCollectionEntryAsync(string tender,
        DateOnly from, DateOnly to, bool dayTotal,
        Guid? userId, string by)    // by: "operator" | "party"
    {
        if (by != "operator" && by != "party") throw new PrilarexException("Choose operator or party.");
        if (tender != "all" && tender != "cash" && tender != "bank")
            throw new PrilarexException("Choose cash, bank or both.");
        await using var db = Dbs.Create();
        // Tenders are loaded because every total reads them. The tender filter runs in memory
        // after the query because TenderOnly is plain C#. A receipt that mixes cash with other
        // modes is dropped by both "cash" and "bank".
        var docs = (await RegisterOrder(db.Documents.AsNoTracking().Include(d => d.Tenders)
            .Where(d => d.Type == DocType.Receipt && d.Status == DocStatus.Posted
                && d.BusinessDate >= from && d.BusinessDate <= to
                && (userId == null || d.UserId == userId))).ToListAsync())
            .Where(d => tender == "all" || TenderOnly(d, tender == "cash")).ToList();
        var names = await UserNamesAsync(db);
        // A single day shows one date in the title; otherwise the title shows the range.
        var period = from == to ? $"{from:dd-MM-yyyy}" : $"{from:dd-MM-yyyy} to {to:dd-MM-yyyy}";
        var label = tender switch { "cash" => " (cash)", "bank" => " (bank, UPI and card)", _ => "" };
        var t = new ReportTable
        {
            Title = (by == "operator" ? $"Collection entry summary {period}" : $"Party collection {period}") + label,
            Columns = [
                new(by == "operator" ? "Operator" : "Party", ColKind.Text),
                new(WalkIn, ColKind.Money), new("UPI", ColKind.Money), new("Bank / card", ColKind.Money),
                new("Total", ColKind.Money), new("Entries", ColKind.Int)],
            Basis = "Money received against dues (receipt vouchers). Bills paid at the counter are in the Day book and the Mode of payment report. "
                  + (dayTotal ? "Each day ends with its total; Enter on it opens that day's receipts. " : "") + "Enter opens the receipts."
        };
        // Without day totals there is one set of group rows over the whole range, and each row
        // drills to from through to.
        if (!dayTotal) AddRowsPerGroup(t, docs, from, to);
        else
        {
            foreach (var day in docs.GroupBy(d => d.BusinessDate).OrderBy(g => g.Key))
            {
                // The group rows here drill only to this day, and they come before the day total
                // row.
                AddRowsPerGroup(t, day, day.Key, day.Key);
                var cash = TenderTotal(day, IsCash);
                var upi = TenderTotal(day, IsUpi);
                // The bank column takes every mode that is neither cash nor UPI, so cash + UPI +
                // bank covers all tenders.
                var bank = TenderTotal(day, IsNeitherCashNorUpi);
                // The empty filter makes the drill open all of that day's receipts.
                t.Rows.Add(new ReportRow([$"Day total {day.Key:dd-MM-yyyy}", cash, upi, bank, cash + upi + bank, day.Count()],
                    Next: new DrillTo("book.receipt", "", day.Key, day.Key)));
            }
        }
        // Grand totals are summed from the documents, not from the rows, so the day total rows are
        // not counted twice.
        var (cs, us, bs) = (TenderTotal(docs, IsCash), TenderTotal(docs, IsUpi), TenderTotal(docs, IsNeitherCashNorUpi));
        t.Totals = ["Total", cs, us, bs, cs + us + bs, docs.Count];
        return t;

        // One row per operator or per party, in name order, each drilling to its receipts over the dates.
        void AddRowsPerGroup(ReportTable table, IEnumerable<Document> list, DateOnly first, DateOnly last)
        {
            // Receipts with no party fold into Guid.Empty and are named WalkIn when the party name
            // is empty. Unknown operators show as "?". Grouping is by id, so two parties with the
            // same name stay separate.
            foreach (var g in list.GroupBy(d => by == "operator" ? d.UserId : d.PartyId ?? Guid.Empty)
                         .Select(g => (g.Key, Name: by == "operator" ? names.GetValueOrDefault(g.Key, "?")
                             : g.First().PartyName == "" ? WalkIn : g.First().PartyName, Docs: g.ToList()))
                         .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                var cash = TenderTotal(g.Docs, IsCash);
                var upi = TenderTotal(g.Docs, IsUpi);
                var bank = TenderTotal(g.Docs, IsNeitherCashNorUpi);
                // Only a real party gets DrillPartyId. The walk-in group still drills with party=
                // and the empty Guid.
                table.Rows.Add(new ReportRow([g.Name, cash, upi, bank, cash + upi + bank, g.Docs.Count],
                    DrillPartyId: by == "party" && g.Key != Guid.Empty ? g.Key : null,
                    Next: new DrillTo("book.receipt", (by == "operator" ? "user=" : "party=") + g.Key, first, last)));
            }
        }
    }

    /// <summary>What the receipts took in the modes the test picks.</summary>
    private static decimal TenderTotal(IEnumerable<Document> docs, Func<TenderMode, bool> mode) =>
        docs.SelectMany(d => d.Tenders).Where(x => mode(x.Mode)).Sum(x => x.Amount);

    /// <summary>Whether a receipt was taken in cash alone (cash true) or with no cash at all (cash false):
    /// every tender with an amount is of that side.</summary>
    private static bool TenderOnly(Document d, bool cash) =>
        d.Tenders.Where(x => x.Amount != 0).All(x => IsCash(x.Mode) == cash);
}
