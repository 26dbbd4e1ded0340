using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

// Revisit flags on vouchers. A flag is a record, never a state: the audit log
// keeps every flag and every unflag with its time and its user. So these
// services only ever add rows. The newest row for a voucher, checked or
// unchecked, is its current state; no voucher carries a flag of its own.

/// <summary>The newest state of a voucher's flag, as the owner reads it.</summary>
/// <param name="Ticked">True when the newest row is a flag, false when an unflag is the newest.</param>
/// <param name="By">The user who set the flag, or the unflag if <paramref name="Ticked"/> is false; empty when none is known.</param>
/// <param name="At">When it was set.</param>
public sealed record VoucherTick(Guid DocumentId, string DocNo, bool Ticked, string By, DateTime At);

public static class VoucherChecks
{
    /// <summary>
    /// These strings are stored in the audit log and matched when reading, so changing them hides
    /// every earlier flag.
    /// </summary>
    public const string Checked = "voucher.checked";
    public const string Unchecked = "voucher.unchecked";

    public const string EntityType = "Document";

    /// <summary>Set or clear a flag on a voucher. A row is added only when the state changes; the newest row is the current state.</summary>
    public static async Task<VoucherTick> TickAsync(PrilarexDb db, Session s, IClock clock, Guid documentId, bool tick)
    {
        // The voucher is checked first so a row is never logged against a missing document.
        var doc = await db.Documents.AsNoTracking().Where(d => d.Id == documentId)
            .Select(d => new { d.Id, d.DocNo }).FirstOrDefaultAsync()
            ?? throw new PrilarexException("That voucher is not in this shop's books. Show the list again.");

        // Rows are ordered by Id, not by At, so the latest inserted row wins even when two rows
        // share a time.
        var newest = await db.AuditLogs.AsNoTracking()
            .Where(a => a.EntityType == EntityType && a.EntityId == documentId &&
                        (a.Action == Checked || a.Action == Unchecked))
            .OrderByDescending(a => a.Id).FirstOrDefaultAsync();

        // A missing row counts as unchecked, so clearing a flag that was never set adds nothing
        // and reports the empty state.
        if ((newest?.Action == Checked) == tick)
        {
            // The reported user is whoever wrote the newest row; a row without a user, or a user
            // no longer found, gives an empty name.
            var who = newest?.UserId is Guid id
                ? await db.Users.AsNoTracking().Where(x => x.Id == id).Select(x => x.Username).FirstOrDefaultAsync() ?? ""
                : "";
            // With no row at all, At is the default DateTime.
            return new VoucherTick(doc.Id, doc.DocNo, tick, who, newest?.At ?? default);
        }

        var now = clock.UtcNow;
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = s.StoreId, At = now, UserId = s.UserId,
            Action = tick ? Checked : Unchecked,
            EntityType = EntityType, EntityId = doc.Id,
            Details = $"Voucher {(tick ? "checked" : "unchecked")}: {doc.DocNo}"
        });
        // Saving here means the new row is the state the next call reads.
        await db.SaveChangesAsync();

        return new VoucherTick(doc.Id, doc.DocNo, tick, s.UserName, now);
    }

    /// <summary>
    /// The posted vouchers dated from-to whose newest flag row is not a tick, oldest first; with a
    /// user, only the ones that user made.
    /// </summary>
    public static IQueryable<Document> Unticked(PrilarexDb db, DateOnly from, DateOnly to, Guid? madeBy)
    {
        var q = db.Documents.AsNoTracking()
            .Where(d => d.Status == DocStatus.Posted && d.BusinessDate >= from && d.BusinessDate <= to);
        // Guid.Empty (a name that matched no user) matches no voucher, so the list comes back empty.
        if (madeBy is { } user) q = q.Where(d => d.UserId == user);
        // The same rule as TickAsync: the newest row by Id is the state, and no row at all is unticked.
        return q.Where(d => db.AuditLogs
                .Where(a => a.EntityType == EntityType && a.EntityId == d.Id && (a.Action == Checked || a.Action == Unchecked))
                .OrderByDescending(a => a.Id).Select(a => a.Action).FirstOrDefault() != Checked)
            .OrderBy(d => d.BusinessDate).ThenBy(d => d.PostedAt);
    }

    /// <summary>The money side a voucher of this type writes for the amount: debit, credit, or neither.</summary>
    public static (decimal? Debit, decimal? Credit) Sides(DocType type, decimal amount) => type switch
    {
        DocType.Sale or DocType.PurchaseReturn or DocType.Payment or DocType.Expense or DocType.Contra => (amount, null),
        DocType.SaleReturn or DocType.Purchase or DocType.Receipt => (null, amount),
        _ => (null, null),
    };
}
