/*
 * Lists the session store's sale and counter challans with their state and age, and finds the
 * challan numbers a bill was drawn from by following its lines back to the lines they were copied
 * from. ChallansAsync relies on BilledInAsync, whose map from challan id to bill decides whether a
 * challan shows as Billed or Open.
 */
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class SalesService : ServiceBase
{
    internal static async Task<List<string>> ChallanNosAsync(PrilarexDb db, Guid billId)
    {
        // Each bill line that points at an original line is joined to that line to get its
        // document id, so a challan with several copied lines yields its id several times.
        var challanIds = db.DocumentLines.AsNoTracking()
            .Where(l => l.DocumentId == billId && l.OriginalLineId != null)
            .Join(db.DocumentLines, l => l.OriginalLineId, cl => (Guid?)cl.Id, (l, cl) => cl.DocumentId);
        var challans = db.Documents.Where(d => d.Type == DocType.SaleChallan || d.Type == DocType.CounterChallan);
        // This join keeps only ids whose document is a challan type, so lines copied from other
        // kinds of document drop out.
        var found = await challanIds
            .Join(challans, id => id, d => d.Id, (id, d) => new { d.Id, d.DocNo, d.BusinessDate, d.PostedAt })
            .ToListAsync();
        // DistinctBy collapses the repeats, and ordinal DocNo breaks ties on date and posting
        // time, keeping the order stable.
        return found.DistinctBy(x => x.Id)
            .OrderBy(x => x.BusinessDate).ThenBy(x => x.PostedAt).ThenBy(x => x.DocNo, StringComparer.Ordinal)
            .Select(x => x.DocNo)
            .ToList();
    }

    public virtual async Task<List<ChallanRow>> ChallansAsync(Session s, Guid? partyId, bool onlyOpen)
    {
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);
        // Ages count from the store's local date, so a challan dated three days before today gets
        // AgeDays 3.
        var today = FinancialYear.Today(Clock, store.TimeZone);
        var q = db.Documents.AsNoTracking().Where(d => d.StoreId == s.StoreId && (d.Type == DocType.SaleChallan || d.Type == DocType.CounterChallan));
        if (partyId is { } pid) q = q.Where(d => d.PartyId == pid);
        if (onlyOpen) q = q.Where(d => d.Status == DocStatus.Posted);
        var docs = await q.OrderBy(d => d.BusinessDate).ThenBy(d => d.PostedAt).Select(d => new { d.Id, d.Type, d.DocNo, d.BusinessDate, d.PartyId, d.PartyName, d.Total, d.Status, Items = d.Lines.Count() }).ToListAsync();
        // A challan id absent from this map reads as Open unless it is cancelled.
        var billed = await BilledInAsync(db, docs.Select(d => d.Id).ToList());
        // The row carries no status of its own: a cancelled challan reads as its state, which the
        // list shows as "Cancelled".
        var rows = docs.Select(d => new ChallanRow(
            Id: d.Id,
            Type: d.Type,
            DocNo: d.DocNo,
            Date: d.BusinessDate,
            PartyId: d.PartyId,
            PartyName: d.PartyName,
            Items: d.Items,
            Total: d.Total,
            State: d.Status == DocStatus.Cancelled ? ChallanState.Cancelled
                : billed.ContainsKey(d.Id) ? ChallanState.Billed : ChallanState.Open,
            BilledIn: billed.GetValueOrDefault(d.Id) ?? "",
            AgeDays: today.DayNumber - d.BusinessDate.DayNumber)).ToList();
        // Status Posted alone does not mean open: a posted challan that already appears in a bill
        // is marked Billed and is dropped here, so onlyOpen filters twice.
        if (onlyOpen) rows = rows.Where(x => x.State == ChallanState.Open).ToList();
        return rows;
    }
}
