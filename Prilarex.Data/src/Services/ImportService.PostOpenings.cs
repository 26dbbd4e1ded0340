using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public sealed partial class ImportService
{
    /// <summary>Posts the plan's opening stock and opening balances, leaving out whatever an earlier run of the same import already posted, then drops the pending plan.</summary>
    private async Task<ImportOutcome> PostOpeningsAsync(string hash, PendingOpenings plan, Session s, Guid batchId, int created, int updated, int skipped)
    {
        List<OpeningStockLine> stock = plan.Stock;
        DateOnly? asOf = plan.AsOf;
        List<(Guid Party, decimal Amount)> dues = plan.Dues.Select(d => (d.Party, d.Amount)).ToList();

        HashSet<string> existing;
        await using (PrilarexDb db = dbs.Create())
        {
            // Loads every key this import already posted, using a separate short-lived context.
            // Rerunning the same plan then posts only what is missing.
            List<string> keys = await db.Documents.AsNoTracking().Where(d => d.IdempotencyKey.StartsWith(ImportKey(hash, ""))).Select(d => d.IdempotencyKey).ToListAsync();
            existing = keys.ToHashSet();
        }

        string? docNos = null;
        const int chunk = 500;
        if (stock.Count > 0 && !existing.Contains($"{ImportKey(hash, "stock")}:{(stock.Count - 1) / chunk}"))
        {
            // Chunks of 500 lines each get a key built on the "stock" key, posted in order. Only
            // the last chunk's key means all are done; a chunk posted by an earlier run comes back
            // as already posted.
            IReadOnlyList<PostResult> posted = await inventory.PostOpeningStockChunkedAsync(s, ImportKey(hash, "stock"), stock, asOf, chunk);
            docNos = string.Join(", ", posted.Select(r => r.DocNo));
        }

        foreach ((Guid party, decimal amount) in dues)
        {
            // A party whose key exists was posted by an earlier run and is skipped, so reruns
            // never double a balance.
            if (existing.Contains(ImportKey(hash, party.ToString("N")))) continue;
            _ = await accounts.PostOpeningBalanceAsync(s, ImportKey(hash, party.ToString("N")), party, amount, asOf, "migrated");
        }

        await using (PrilarexDb db = dbs.Create())
        {
            _ = await db.Settings.Where(x => x.Key == PendingKey(hash)).ExecuteDeleteAsync();
        }

        // Totals cover the whole plan, including skipped entries, not just what this run posted.
        decimal stockValue = stock.Sum(l => Rounding.Money(l.Qty * l.UnitCost));
        decimal dueValue = dues.Sum(x => x.Amount);
        return new ImportOutcome(batchId, created, updated, skipped, 0, stockValue, dueValue, docNos);
    }
}
