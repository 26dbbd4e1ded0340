/*
 * Reads one product's purchase history for the session's store: PurchaseHistoryAsync checks the
 * caller's role, joins each document line to its document, keeps posted purchases, sorts newest
 * first and returns at most take rows.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

// Purchase-history rows for a product.
// A row per line of a posted purchase document; supplier and bill number
// come from the document, so join Document explicitly.
public sealed record PurchaseHistoryRow(
    DateOnly Date,
    string? Supplier,
    string BillNo,
    decimal Qty,
    decimal Free,
    string Unit,
    decimal Rate,
    bool RateWithGst,
    decimal DiscountPercent,
    decimal Discount2Percent,
    decimal Mrp);

public partial class PurchaseService : ServiceBase
{
    public virtual async Task<IReadOnlyList<PurchaseHistoryRow>> PurchaseHistoryAsync(
        Session s, Guid productId, int take = 100, Guid? except = null)
    {
        // The role check runs before any database context is created.
        RequireRole(s, UserRole.Manager, "Purchase history");
        await using var db = Dbs.Create();
        var skip = except ?? Guid.Empty; // exclude one document's lines
        // Ties on business date are broken by later posting time first, then by line order within
        // a document; RateWithGst is true only for tax-inclusive documents.
        var q = from l in db.DocumentLines.AsNoTracking()
                join d in db.Documents.AsNoTracking() on l.DocumentId equals d.Id
                where l.ProductId == productId && d.StoreId == s.StoreId
                   && d.Type == DocType.Purchase && d.Status == DocStatus.Posted
                   && d.Id != skip
                orderby d.BusinessDate descending, d.PostedAt descending, l.LineNo
                select new PurchaseHistoryRow(
                    d.BusinessDate, d.PartyName, d.RefNo, l.Qty, l.FreeQty, l.Unit,
                    l.UnitPrice, d.PriceMode == PriceMode.TaxInclusive,
                    l.DiscountPercent, l.Discount2Percent, l.Mrp);
        // Take follows the ordering, so only the newest rows are kept.
        return await q.Take(take).ToListAsync();
    }
}
