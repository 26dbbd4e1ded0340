/*
 * Builds a profit view of a sale bill found by its typed number. It checks cost visibility, then
 * loads the bill's lines in line order and any replacement document, and returns null when no sale
 * matches.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class QueryService
{
    public virtual async Task<BillProfitInfo?> BillProfitAsync(Session s, string typed)
    {
        // Refusal throws instead of returning null, so a null result means only that no bill
        // matched.
        if (!CostRule.Sees(s)) throw new PrilarexException(BillProfitRefusal);
        await using var db = dbs.Create();
        var bill = await SaleByNumberAsync(db, typed);
        if (bill is null) return null;
        var lines = await db.DocumentLines.AsNoTracking().Where(l => l.DocumentId == bill.Id)
            .OrderBy(l => l.LineNo)
            .Select(l => new { l.ProductName, l.Qty, l.Unit, l.Taxable, l.CostAmount })
            .ToListAsync();
        var replacement = await SalesService.ReplacementAsync(db, bill);
        return new BillProfitInfo(bill.Id, bill.DocNo, bill.BusinessDate, BillBuyer.Of(bill).Name,
            bill.Status == DocStatus.Cancelled, replacement?.DocNo ?? "",
            lines.Select(l => new BillProfitLine(l.ProductName, l.Qty, l.Unit, l.Taxable,
                l.CostAmount == 0 ? null : l.CostAmount)).ToList());
    }
}
