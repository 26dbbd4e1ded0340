using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>
/// The audit rows kept for the owner's review: the "*.review" actions a cashier's bill change,
/// expense, refund, credit bill, cancelled challan or stock adjustment leave behind.
/// </summary>
public static class ReviewReport
{
    /// <summary>
    /// The rows with one of <paramref name="actions"/>, newest first. A null bound, or a null user,
    /// leaves that side open; <paramref name="to"/> is exclusive.
    /// </summary>
    public static Task<List<AuditLog>> InAsync(PrilarexDb db, DateTime? from, DateTime? to, Guid? userId, params string[] actions)
    {
        var q = db.AuditLogs.AsNoTracking().Where(a => actions.Contains(a.Action));
        if (from is { } f) q = q.Where(a => a.At >= f);
        if (to is { } t) q = q.Where(a => a.At < t);
        if (userId is { } u) q = q.Where(a => a.UserId == u);
        // Id breaks ties between rows stamped at the same instant, as in the audit log report.
        return q.OrderByDescending(a => a.At).ThenByDescending(a => a.Id).ToListAsync();
    }
}
