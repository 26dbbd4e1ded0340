using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class QueryService
{
    /// <summary>
    /// Empty dictionary returned when no <c>billIds</c> are supplied — avoids
    /// allocating a fresh instance per caller. Callers must treat the result
    /// as read-only.
    /// </summary>
    private static readonly Dictionary<Guid, string> EmptySupplierMap = new();

    /// <summary>
    /// Returns the id of the immediately previous (or next) document in the
    /// series of the given document, so the detail view can navigate across
    /// the chain. Returns null when the document doesn't exist or has no
    /// neighbour in that direction.
    /// </summary>
    public virtual async Task<Guid?> ReboundNeighbourAsync(Guid docId, bool next)
    {
        // Each call opens and disposes its own context, so no tracked state carries over between
        // lookups.
        await using var db = dbs.Create();
        var target = await db.Documents
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == docId);
        if (target == null) return null;

        // Neighbours are found by Number only, so other revisions sharing the target's Number are
        // never returned; within the nearest Number, Revision breaks the tie (lowest going
        // forward, highest going back).
        var siblings = SeriesOf(db, target);
        var peer = next
            ? await siblings
                .Where(d => d.Number > target.Number)
                .OrderBy(d => d.Number)
                .ThenBy(d => d.Revision)
                .Select(d => (Guid?)d.Id)
                .FirstOrDefaultAsync()
            : await siblings
                .Where(d => d.Number < target.Number)
                .OrderByDescending(d => d.Number)
                .ThenByDescending(d => d.Revision)
                .Select(d => (Guid?)d.Id)
                .FirstOrDefaultAsync();

        return peer;
    }

    // ── Party-level queries ──────────────────────────────────────────────────

    /// <summary>
    /// Latest posted sale + purchase (by posting time) for one party, plus the
    /// party's kind. Either leg is null when the party hasn't traded in that
    /// direction.
    /// </summary>
    public virtual async Task<PartyActivity> PartyActivityAsync(Guid partyId)
    {
        await using var db = dbs.Create();
        // Returns count as sales here: a newer posted SaleReturn replaces an older Sale as the
        // latest sale leg.
        var sale = await db.Documents
            .AsNoTracking()
            .Where(d => d.PartyId == partyId && d.Status == DocStatus.Posted
                     && (d.Type == DocType.Sale || d.Type == DocType.SaleReturn))
            .OrderByDescending(d => d.PostedAt)
            .Select(d => new { d.BusinessDate, d.Total, d.DocNo })
            .FirstOrDefaultAsync();

        var purchase = await db.Documents
            .AsNoTracking()
            .Where(d => d.PartyId == partyId && d.Status == DocStatus.Posted
                     && (d.Type == DocType.Purchase || d.Type == DocType.PurchaseReturn))
            .OrderByDescending(d => d.PostedAt)
            .Select(d => new { d.BusinessDate, d.Total })
            .FirstOrDefaultAsync();

        // A missing party gives the default Kind rather than null, so the result alone cannot tell
        // an unknown party from one of the default kind.
        var kind = await db.Parties
            .AsNoTracking()
            .Where(p => p.Id == partyId)
            .Select(p => p.Kind)
            .FirstOrDefaultAsync();

        return new PartyActivity(
            sale?.BusinessDate, sale?.Total, sale?.DocNo,
            purchase?.BusinessDate, purchase?.Total,
            kind,
            false);
    }

    // ── Party name resolution ────────────────────────────────────────────────

    /// <summary>Build a party-id → name dictionary scoped to the suppliers
    /// that supplied at least one of the given bills.</summary>
    public virtual async Task<Dictionary<Guid, string>> GetSupplierMapForBillsAsync(IReadOnlyList<Guid> billIds)
    {
        // Returning the shared static map means every empty result is the same instance; a caller
        // that adds to it would change what all later empty lookups see.
        if (billIds.Count == 0) return EmptySupplierMap;

        await using var db = dbs.Create();
        return await GetSupplierMapForBillsAsync(db, billIds);
    }

    private async Task<Dictionary<Guid, string>> GetSupplierMapForBillsAsync(PrilarexDb db, IReadOnlyList<Guid> billIds)
    {
        // Distinct keeps one id per supplier, so ToDictionaryAsync below never sees a duplicate
        // key even when several bills share a supplier.
        var partyIds = await db.Documents
            .AsNoTracking()
            .Where(d => billIds.Contains(d.Id) && d.PartyId != null)
            .Select(d => d.PartyId!.Value)
            .Distinct()
            .ToListAsync();
        // Bills that exist but carry no PartyId, or ids that match no document, end here with the
        // shared empty map rather than a new dictionary.
        if (partyIds.Count == 0) return EmptySupplierMap;

        return await db.Parties
            .AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);
    }
}
