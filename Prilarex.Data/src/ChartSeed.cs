using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Prilarex.Data;

/// <summary>
/// Lays the canonical account-group tree into the books. Parents are
/// matched by Code, so the tree survives a books file from another
/// install: a group already carrying a seeded code is left as it is,
/// and a seeded group whose name is taken gets a marked name. Ledgers
/// without a group are placed. Idempotent.
/// </summary>
public static class ChartSeed
{
    /// <summary>
    /// A retry clears the change tracker, which also drops any unsaved entities the caller had
    /// pending on this context, so call this before staging other work.
    /// </summary>
    public static async Task EnsureAsync(PrilarexDb db)
    {
        // A concurrent create fails the save. Retry once on a fresh
        // snapshot; never inside a caller's transaction.
        for (var attempt = 1; ; attempt++)
        {
            // The second attempt rereads groups from the database, so rows another writer created
            // meanwhile are found by code and skipped rather than inserted twice.
            try { await RunAsync(db); break; }
            catch (DbUpdateException) when (attempt < 2
                                            && db.Database.CurrentTransaction is null)
            { db.ChangeTracker.Clear(); continue; }
        }
    }

    private static async Task RunAsync(PrilarexDb db)
    {
        // SQLite allows one writer. Begin it at once so the existence
        // check below and the inserts that follow rest on one snapshot.
        // A caller already in a transaction keeps its own: a seed that
        // commits on its own could not be rolled back with the work
        // around it.
        List<AccountGroup> groups;
        // Nested transactions are not opened; the caller's transaction covers the seed and any
        // failure then propagates without retry.
        var atomically = db.Database.CurrentTransaction == null;
        var tx = atomically
            ? await db.Database.BeginTransactionAsync() : null;
        try
        {
        // Every group is loaded, not only system ones, because both the code map and the set of
        // taken names must see user-created rows.
        groups = await db.AccountGroups.ToListAsync();
        // ToDictionary throws if two existing rows share a Code, so Code is assumed unique in the
        // books.
        var byCode = groups.ToDictionary(g => g.Code);
        // A system group may find its name taken by another group; the
        // system copy takes a marked alternative.
        var taken = new HashSet<string>(groups.Select(g => g.Name),
                                        StringComparer.OrdinalIgnoreCase);

        // Two passes: without a parent first, so every parent exists
        // before its children link to it.
        var changed = false;
        // Parentless rows are saved before children reference their Ids; a seed row whose parent
        // is itself a child would fail the lookup below, since only two levels are handled.
        foreach (var parentless in new[] { true, false })
        {
            for (var i = 0; i < Grp.All.Length; i++)
            {
                var s = Grp.All[i];
                // An existing code is left untouched, including its name, parent and Nature, which
                // keeps user edits to seeded groups.
                if ((s.Parent == null) != parentless || byCode.ContainsKey(s.Code))
                    continue;
                // The suffix is added once only; if "Name (system)" is also taken the name still
                // collides, so name uniqueness is not guaranteed here.
                var name = taken.Contains(s.Name) ? s.Name + " (system)" : s.Name;
                var row = new AccountGroup
                {
                    Id = Guid.CreateVersion7(),
                    Code = s.Code,
                    Name = name,
                    ParentId = s.Parent == null ? null : byCode[s.Parent].Id,
                    Nature = s.Nature,
                    Direct = s.Direct,
                    IsSystem = true,
                    Sort = (i + 1) * 10,
                };
                db.AccountGroups.Add(row);
                byCode[s.Code] = row;
                taken.Add(name);
                changed = true;
            }
            // Saving per pass keeps inserts ordered parent first; changed stays true after the
            // first pass, so the second pass saves again even when it added nothing.
            if (changed) await db.SaveChangesAsync();
        }

        // A ledger without a group lands by seed map or by Nature.
        foreach (var a in await db.Accounts.Where(a => a.GroupId == null)
                                  .ToListAsync())
        {
            // Only system ledgers consult the seed map; a user ledger that happens to reuse a code
            // like "1000" is still placed by its Type.
            var code = a.IsSystem && Grp.SystemLedgers.TryGetValue(a.Code, out var named)
                ? named
                : Grp.DefaultFor(a.Type);
            // Throws if the target code is missing, which cannot happen after both passes since
            // every mapped code is among the seeded groups.
            a.GroupId = byCode[code].Id;
            changed = true;
        }
        if (changed) await db.SaveChangesAsync();
            if (tx != null) await tx.CommitAsync();
        }
        finally { if (tx != null) await tx.DisposeAsync(); }
    }
}
