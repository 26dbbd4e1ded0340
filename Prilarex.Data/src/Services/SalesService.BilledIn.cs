using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

#if false // A repeat of ChallanRow in ChallanService.cs (same fields under other names), which the challan list reads.
public record ChallanRow(Guid Id, DocType Type, string DocNo, DateOnly Date, Guid? PartyId, string Party,
    int Items, decimal Total, ChallanState State, string? BilledInDoc, int DaysOut = 0);
#endif

public partial class SalesService : ServiceBase
{
    // A challan has no pointer to the bill that consumed it (DocumentLine.OriginalLineId points back),
    // so bill lines are joined back to the challan lines and each challan resolves to its bill number.
    private static async Task<Dictionary<Guid, string>> BilledInAsync(PrilarexDb db, List<Guid> challanIds)
    {
        // An empty id list returns an empty map without running the query.
        if (challanIds.Count == 0) return new();
        var map = await db.DocumentLines.AsNoTracking()
            .Where(cl => challanIds.Contains(cl.DocumentId))
            .Join(db.DocumentLines.Where(bl => bl.OriginalLineId != null),
                cl => cl.Id, bl => bl.OriginalLineId,
                (cl, bl) => new { Challan = cl.DocumentId, Bill = bl.DocumentId })
            .Join(db.Documents.Where(b => b.Type == DocType.Sale && b.Status == DocStatus.Posted),
                x => x.Bill, b => b.Id, (x, b) => new { x.Challan, b.DocNo })
            .ToListAsync();
        // A challan can be consumed by several posted bills. Taking the smallest DocNo picks the
        // same bill on every call instead of whichever row the join returned first.
        return map.GroupBy(x => x.Challan).ToDictionary(g => g.Key, g => g.Select(x => x.DocNo).Order().First());
    }

#if false // Another version of ChallansAsync (SalesService.ChallanList), on a Document.SaleKind the entities do not have; called nowhere.
    public async Task<List<ChallanRow>> UninvoicedChallansAsync(Guid storeId, Guid? partyId, int? days, int limit = 500)
    {
        using var db = NewDb();
        var cutoff = days == null ? now() : now().AddDays(-days.Value);
        var q = db.Documents.Where(d => d.StoreId == storeId
            && d.Type == DocType.Sale && d.SaleKind == SaleKind.Challan && (days == null || d.BusinessDate >= cutoff));
        var pid = partyId;
        if (pid != null) q = q.Where(d => d.PartyId == pid);
        // Sorting before Take means the limit keeps the oldest challans.
        var list = await q.OrderBy(d => d.BusinessDate).ThenBy(d => d.DocNo).Take(limit)
            .Select(d => new { d.Id, d.Type, d.DocNo, d.BusinessDate, d.PartyId, d.PartyName, d.Total, d.Status,
                Items = db.DocumentLines.Count(l => l.DocumentId == d.Id) }).ToListAsync();
        var today = await BusinessDateAsync(db, storeId);
        var billed = await BilledInDocAsync(db, list.Select(d => d.Id).ToList());
        return list.Select(d => new ChallanRow(d.Id, d.Type, d.DocNo, d.BusinessDate, d.PartyId, d.PartyName, d.Items, d.Total,
            d.Status == DocStatus.Cancelled ? ChallanState.Void : billed.ContainsKey(d.Id) ? ChallanState.Partial : ChallanState.Open,
            billed.GetValueOrDefault(d.Id) ?? "", Math.Max(0, today.DayNumber - d.BusinessDate.DayNumber))).ToList();
    }
#endif
}
