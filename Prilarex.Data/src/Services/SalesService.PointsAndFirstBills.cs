using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class SalesService : ServiceBase
{
    /// <summary>
    /// Spend <paramref name="points"/> of a party's loyalty against its open credit entries,
    /// oldest business date first. Only the tracked entities are changed; the caller saves.
    /// </summary>
    private static async Task ConsumePointsAsync(PrilarexDb db, Guid partyId, decimal points)
    {
        List<LoyaltyEntry> open = await db.LoyaltyEntries
            .Where(e => e.PartyId == partyId
                        && (e.Kind == LoyaltyKind.Earn || e.Kind == LoyaltyKind.RedeemReversal)
                        && e.Remaining > decimal.Zero)
            .OrderBy(e => e.BusinessDate)
            .ThenBy(e => e.Id)
            .ToListAsync();

        decimal left = points;
        foreach (LoyaltyEntry entry in open)
        {
            if (left <= decimal.Zero)
            {
                break;
            }
            // The oldest entries are drained fully before newer ones are touched. If points exceed
            // the total remaining, the excess is dropped without error. Example: 5 and 10 open,
            // spend 8 → 0 and 7.
            decimal take = Math.Min(left, entry.Remaining);
            entry.Remaining -= take;
            left -= take;
        }
    }

    /// <summary>
    /// For each bill, the root sale of its exchange chain: a sale's original document is followed
    /// back until a document has none, at most <c>MaxExchangeLinks</c> links deep. A bill with no
    /// original maps to itself.
    /// </summary>
    private static async Task<Dictionary<Guid, Guid>> FirstBillsAsync(PrilarexDb db, IReadOnlyList<Guid> billIds)
    {
        Dictionary<Guid, Guid?> before = new();
        List<Guid> frontier = billIds.ToList();

        for (int depth = 0; depth < MaxExchangeLinks && frontier.Count > 0; depth++)
        {
            List<Guid> ids = frontier;
            var rows = await db.Documents
                .AsNoTracking()
                .Where(d => ids.Contains(d.Id))
                .Select(d => new { d.Id, d.Type, d.OriginalDocId })
                .ToListAsync();

            // Every queried id is first marked as having no parent, so ids with no matching row
            // are also recorded, and the frontier check below does not queue them again.
            foreach (Guid id in ids)
            {
                before[id] = null;
            }
            foreach (var row in rows)
            {
                before[row.Id] = row.Type == DocType.Sale ? row.OriginalDocId : null;
            }

            // Only parents not yet seen join the next round, so a cycle among exchange links stops
            // without a repeat query. Example: A→B→A queries A, then B, then stops.
            frontier = rows
                .Where(r => r.Type == DocType.Sale && r.OriginalDocId.HasValue
                            && !before.ContainsKey(r.OriginalDocId.Value))
                .Select(r => r.OriginalDocId!.Value)
                .Distinct()
                .ToList();
        }

        Dictionary<Guid, Guid> roots = new();
        foreach (Guid billId in billIds)
        {
            Guid current = billId;
            // This is capped at MaxExchangeLinks like the load above, so a cycle in the map ends
            // instead of looping. The result is then whatever id the walk reached.
            for (int hop = 0; hop < MaxExchangeLinks; hop++)
            {
                Guid? parent = before.GetValueOrDefault(current);
                if (!parent.HasValue)
                {
                    break;
                }
                current = parent.Value;
            }
            roots[billId] = current;
        }
        return roots;
    }
}
