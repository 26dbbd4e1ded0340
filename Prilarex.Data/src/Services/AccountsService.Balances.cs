/*
 * Reports each party's unpaid credit on posted documents and an account's debit-minus-credit
 * balance before and through a date. The bills method matches posted allocations to posted
 * documents and keeps only what remains unpaid. The balance method loads all of one account's
 * journal lines and splits them by business date.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core.Sync;
using Prilarex.Data.Sync;

namespace Prilarex.Data.Services;

public partial class AccountsService : ServiceBase
{
    public static async Task<Dictionary<Guid, List<OutstandingBill>>> OutstandingBillsByPartyAsync(PrilarexDb db, IReadOnlyCollection<Guid> partyIds, DateOnly today, bool asOn = false)
    {
        // Duplicate party ids collapse, and each requested party gets a list, empty if nothing is
        // owed; with no ids no query runs.
        var result = partyIds.Distinct().ToDictionary(id => id, _ => new List<OutstandingBill>());
        if (result.Count == 0) return result;

        var ids = result.Keys.ToList();
        var docs = await db.Documents.AsNoTracking().Include(d => d.Tenders)
            .Where(d => d.PartyId != null && ids.Contains(d.PartyId.Value) && d.Status == DocStatus.Posted
                && (d.Type == DocType.Sale || d.Type == DocType.Purchase || d.Type == DocType.DebitNote || d.Type == DocType.Opening || d.Type == DocType.Receipt)
                && (!asOn || d.BusinessDate <= today))
            .OrderBy(d => d.BusinessDate).ThenBy(d => d.Number)
            .ToListAsync();

        var docIds = docs.Select(d => d.Id).ToList();
        // An allocation reduces a document only if its source document is posted and, when asOn is
        // set, dated on or before today.
        var allocated = await db.Allocations.AsNoTracking()
            .Where(a => docIds.Contains(a.TargetDocId))
            .Join(db.Documents.Where(x => x.Status == DocStatus.Posted && (!asOn || x.BusinessDate <= today)), a => a.SourceDocId, x => x.Id, (a, _) => new { a.TargetDocId, a.Amount }).ToListAsync();
        var agg = allocated.GroupBy(a => a.TargetDocId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        foreach (var d in docs)
        {
            // Opening documents count their whole total as credit. Other documents count only
            // credit tenders, so a sale with 300 on credit and 100 allocated leaves 200 pending.
            var creditPortion = d.Type == DocType.Opening ? d.Total : d.Tenders.Where(t => t.Mode == TenderMode.Credit).Sum(t => t.Amount);
            var pending = creditPortion - agg.GetValueOrDefault(d.Id);
            if (pending > 0) result[d.PartyId!.Value].Add(new OutstandingBill(d.Id, d.DocNo, d.BusinessDate, creditPortion, pending, today.DayNumber - d.BusinessDate.DayNumber));
        }
        return result;
    }

    public static async Task<(decimal Opening, decimal OnDate)> PositionAsync(PrilarexDb db, string account, DateOnly date)
    {
        // SingleAsync throws unless exactly one account has this code.
        var accId = await db.Accounts.Where(a => a.Code == account).Select(a => a.Id).SingleAsync();
        var lines = await db.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == accId)
            .Join(db.JournalEntries, l => l.EntryId, e => e.Id, (l, e) => new { e.BusinessDate, l.Debit, l.Credit })
            .ToListAsync();
        var opening = lines.Where(x => x.BusinessDate < date).Sum(x => x.Debit - x.Credit);
        // Lines dated after the given date are ignored.
        return (opening, opening + lines.Where(x => x.BusinessDate == date).Sum(x => x.Debit - x.Credit));
    }
}
