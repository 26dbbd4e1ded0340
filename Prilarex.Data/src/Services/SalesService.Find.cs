using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class SalesService : ServiceBase
{
    /// <summary>A saved sale with its lines and tenders, read for the counter to change it.</summary>
    public virtual async Task<Document> FindAsync(Guid docId)
    {
        await using var db = Dbs.Create();
        return await db.Documents.AsNoTracking().Include(d => d.Lines).Include(d => d.Tenders)
                   .FirstOrDefaultAsync(d => d.Id == docId && d.Type == DocType.Sale)
               ?? throw new PrilarexException("Bill not found.");
    }

    /// <summary>The store's mark at a moment: the highest version its documents had reached by
    /// then, so a later change to the store's documents can be told from this one.</summary>
    public virtual async Task<long> StoreMarkAsync(Session s, DateTime at)
    {
        await using var db = Dbs.Create();
        return await db.Documents.AsNoTracking().Where(d => d.StoreId == s.StoreId && d.PostedAt <= at)
                   .MaxAsync(d => (long?)d.Version) ?? 0;
    }
}
