using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>Read-side queries. Everything returns plain DTOs; no entities leak out.</summary>
public partial class QueryService
{
    /// <summary>
    /// History for one bill in time order: its versions together with its print events,
    /// plus the paper-copy count summed over the versions.
    /// </summary>
    public virtual async Task<BillHistory> BillHistoryAsync(Guid docId)
    {
        await using var db = dbs.Create();

        var anchor = await db.Documents.AsNoTracking().FirstOrDefaultAsync(d => d.Id == docId);
        // An unknown id yields an empty history with zero copies rather than an error.
        if (anchor == null) return new BillHistory([], 0);

        var versions = await VersionsOf(db, anchor)
            .OrderBy(d => d.Revision)
            .Select(d => new { d.Id, d.Revision, d.UserId, d.PostedAt, d.PrintCount })
            .ToListAsync();

        // Cast to Guid? so Contains can compare against the nullable EntityId.
        var ids = versions.Select(v => (Guid?)v.Id).ToList();
        var prints = await db.AuditLogs.AsNoTracking()
            .Where(a => a.Action == "document.print" && ids.Contains(a.EntityId))
            .OrderBy(a => a.Id)
            .Select(a => new { a.UserId, a.At, a.Details })
            .ToListAsync();

        var userIds = versions.Select(v => v.UserId)
            .Concat(prints.Where(p => p.UserId != null).Select(p => p.UserId!.Value))
            .Distinct().ToList();
        // A user id with no matching row gets a null name from GetValueOrDefault.
        var names = await db.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Name);

        // Revision 0 is the bill as first made; every later revision is a change to it. OrderBy is
        // stable, so on equal times versions stay ahead of prints, and prints keep their log-id order.
        var rows = versions.Select(v => new BillHistoryRow(v.Revision == 0 ? BillEvent.Created : BillEvent.Modified, names.GetValueOrDefault(v.UserId), v.PostedAt, ""))
            .Concat(prints.Select(p => new BillHistoryRow(BillEvent.Printed, p.UserId != null ? names.GetValueOrDefault(p.UserId!.Value) : null, p.At, p.Details)))
            .OrderBy(r => r.At)
            .ToList();

        // The total sums only the versions' PrintCount, so the print-event rows are not counted
        // twice.
        return new BillHistory(rows, versions.Sum(v => v.PrintCount));
    }
}
