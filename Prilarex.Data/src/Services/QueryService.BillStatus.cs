/*
 * Builds a status summary for one sale bill, looked up by the number the user typed, or returns
 * null when no sale matches. Using one context, it reloads the bill with its tenders and reads its
 * history for the creation, modification and print rows. It then finds any replacement bill and
 * its credit note, the bill it replaced, and its cancellation. It lists money paid, returned and
 * allocated, and derives the balance from credit tenders minus allocations.
 */
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class QueryService
{
    public virtual async Task<BillStatusInfo?> BillStatusAsync(string typed)
    {
        await using var db = dbs.Create();
        Document? found = await SaleByNumberAsync(db, typed);
        if (found == null) return null;
        // The lookup result supplies only the Id; the bill is reloaded here so that Tenders are
        // included.
        Document bill = await db.Documents.AsNoTracking().Include(d => d.Tenders).FirstAsync(d => d.Id == found.Id);
        var users = await db.Users.AsNoTracking().Select(u => new { u.Id, u.Name }).ToDictionaryAsync(u => u.Id, u => u.Name);
        BillHistory history = await BillHistoryAsync(bill.Id);
        // First throws when the history has no Created row.
        BillHistoryRow createdRow = history.Rows.First(r => r.What == BillEvent.Created);
        List<BillHistoryRow> modifiedRows = history.Rows.Where(r => r.What == BillEvent.Modified).ToList();
        List<BillStatusWho> printed = history.Rows.Where(r => r.What == BillEvent.Printed).Select(Enrich).ToList();
        Document? replacement = await SalesService.ReplacementAsync(db, bill);
        // A note is sought only when a replacement exists, and it is the earliest posted
        // SaleReturn against this bill by PostedAt.
        Document? note = replacement == null ? null : await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocType.SaleReturn && d.OriginalDocId == bill.Id && d.Status == DocStatus.Posted)
            .OrderBy(d => d.PostedAt)
            .FirstOrDefaultAsync();
        string replacing = "";
        // Only a first revision that points at an original document counts as replacing something,
        // and only if that document is a Sale; otherwise replacing stays empty.
        if (bill.Revision == 0 && bill.OriginalDocId.HasValue)
        {
            var replacedId = bill.OriginalDocId.GetValueOrDefault();
            replacing = await db.Documents.AsNoTracking().Where(d => d.Id == replacedId && d.Type == DocType.Sale).Select(d => d.DocNo).FirstOrDefaultAsync() ?? "";
        }
        Guid noteId = note?.Id ?? Guid.Empty;
        Document? cancellation = null;
        if (bill.Status == DocStatus.Cancelled && bill.CancelledByDocId.HasValue)
        {
            var cancelId = bill.CancelledByDocId.GetValueOrDefault();
            cancellation = await db.Documents.AsNoTracking().FirstOrDefaultAsync(d => d.Id == cancelId);
        }

        // The credit note is excluded here because it is reported separately.
        var allocs = await db.Documents.AsNoTracking().Where(d => d.Type == DocType.SaleReturn
            && d.OriginalDocId == bill.Id
            && d.Status == DocStatus.Posted
            && d.Id != noteId)
            .Select(d => new { d.BusinessDate, d.Number, d.DocNo, d.Total })
            .ToListAsync();
        List<BillStatusMoney> sale = allocs.OrderBy(d => d.BusinessDate).ThenBy(d => d.Number).Select(d => new BillStatusMoney(d.BusinessDate, DocType.SaleReturn, d.DocNo, d.Total, TenderMode.Cash)).ToList();
        // Credit tenders are left out here because they are what remains due.
        List<BillStatusMoney> sales = bill.Tenders.Where(t => t.Mode != TenderMode.Credit && t.Amount != 0).Select(t => new BillStatusMoney(bill.BusinessDate, DocType.Sale, bill.DocNo, t.Amount, t.Mode)).ToList();
        decimal due = bill.Tenders.Where(t => t.Mode == TenderMode.Credit).Sum(t => t.Amount);

        // The inner join drops allocations whose source document is not posted.
        var qty = await db.Allocations.AsNoTracking()
            .Where(a => a.TargetDocId == bill.Id)
            .Join(db.Documents.Where(d => d.Status == DocStatus.Posted), a => a.SourceDocId, d => d.Id, (a, d) => new { d.BusinessDate, d.Number, d.Type, d.DocNo, a.Amount })
            .ToListAsync();
        // For example, credit tenders of 500 with allocations of 200 and 100 give a balance of
        // 200; a cancelled bill always shows 0.
        decimal bal = cancellation == null ? due - qty.Sum(a => a.Amount) : 0;
        return new BillStatusInfo(bill.Id, bill.DocNo, bill.BusinessDate, BillBuyer.Of(bill).Name, bill.Total,
            modifiedRows.Count, Enrich(createdRow), modifiedRows.Count > 0 ? Enrich(modifiedRows[^1]) : null, replacing, replacement?.DocNo ?? "", note?.DocNo ?? "",
            replacement?.BusinessDate, replacement == null ? "" : UserName(replacement.UserId), cancellation?.BusinessDate,
            cancellation == null ? "" : UserName(cancellation.UserId), cancellation?.Narration ?? "",
            sale, sales, qty.OrderBy(d => d.BusinessDate).ThenBy(d => d.Number).Select(d => new BillStatusMoney(d.BusinessDate, d.Type, d.DocNo, d.Amount, TenderMode.Cash)).ToList(),
            due, bal, history.Prints, printed);

        // Returns an empty name when the user id is null or not found in the users loaded above.
        string UserName(Guid? userId) => userId.HasValue && users.TryGetValue(userId.Value, out var name) ? name : "";
    }
}
