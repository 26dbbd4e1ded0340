using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>Shared guards and helpers for the services below.</summary>
public abstract class ServiceBase
{
    /// <summary>
    /// Every service reaches the database through this factory and reads the time from this clock,
    /// so lockout and date checks follow the same clock.
    /// </summary>
    protected ServiceBase(DbFactory dbs, IClock clock) { Dbs = dbs; Clock = clock; }
    protected DbFactory Dbs { get; }
    protected IClock Clock { get; }

    public const string DateNotUnderstood = "Date not understood. Type it as dd-mm-yyyy.";

    protected static async Task<Store> StoreAsync(PrilarexDb db, Guid storeId) =>
        await db.Stores.SingleAsync(s => s.Id == storeId);

    /// <summary>
    /// Names with control characters or bidirectional overrides would be
    /// stamped into the ledger, the receipt, and every export thereafter.
    /// </summary>
    protected static void CheckName(string name, string field)
    {
        // The ranges U+202A..U+202E and U+2066..U+2069 are the bidirectional embeddings, overrides
        // and isolates; char.IsControl covers tab, CR and LF.
        if (name.Any(c => char.IsControl(c)
                          || c is >= '\u202A' and <= '\u202E'
                                or >= '\u2066' and <= '\u2069'))
            throw new PrilarexException(
                "The name has hidden or control characters (for example a line "
                + "break). Type it again.", field);
    }

    protected static void RequireRole(Session s, UserRole role, string what)
    {
        if (!s.IsAtLeast(role))
            throw new PrilarexException(
                $"{what} needs {role} permission. Ask the owner to sign in.");
    }

    /// <summary>
    /// The approver's role and PIN are checked, but the caller is never told
    /// whether the username was real or which part was wrong. Wrong guesses
    /// are counted separately by CountApprovalAsync.
    /// </summary>
    protected async Task<User?> ApproverAsync(PrilarexDb db, Session s, Approval? approval,
                                              UserRole min)
    {
        // A session that already holds the minimum role needs no second approver, and the caller
        // reads null as nothing further needed.
        if (s.IsAtLeast(min)) return null;     // he is the approval
        if (approval is null) return null;
        var user = await db.Users.FirstOrDefaultAsync(x =>
            x.Username == (approval.Username ?? "").Trim().ToLower() &&
            x.StoreId == s.StoreId && x.Active);
        // Self-approval is refused, so a user cannot supply their own PIN to lift their own role.
        if (user is null || user.Role < min || user.Id == s.UserId) return null;
        // A locked account is turned down before its PIN is checked, so guesses made during the
        // lockout cannot succeed.
        if (user.LockedUntil is { } locked && locked > Clock.UtcNow) return null;
        // The PIN must both match the hash and still meet the role's credential policy, so a
        // stored PIN that no longer qualifies is refused.
        return Secrets.Verify(approval.Pin ?? "", user.SecretHash)
            && CredentialPolicy.Meets(user.Role, approval.Pin ?? "", user.Username)
            ? user : null;
    }

    /// <summary>
    /// Count the approver's guesses on their own account. It uses its own
    /// context, so the count is saved even when the main one is rolled back.
    /// </summary>
    protected async Task CountApprovalAsync(Session s, Approval? approval, UserRole min)
    {
        // These guards repeat those of ApproverAsync, so only guesses that would have been checked
        // there are counted.
        if (s.IsAtLeast(min) || approval is null) return;
        await using var db = Dbs.Create();
        var user = await db.Users.FirstOrDefaultAsync(
            x => x.Username == (approval.Username ?? "").Trim().ToLower() &&
                 x.StoreId == s.StoreId && x.Active);
        var record = Clock.UtcNow;
        if (user is null || user.Role < min || user.Id == s.UserId) return;
        if (user.LockedUntil is { } locked && locked > record) return;
        if (Secrets.Verify(approval.Pin ?? "", user.SecretHash))
        {
            // A correct PIN with no failures pending saves nothing and writes no audit row.
            if (user.FailedAttempts == 0) return;
            user.FailedAttempts = 0;
        }
        else
        {
            // The fifth wrong guess locks the account and resets the counter, so the next round
            // after the lockout starts again from zero.
            if (++user.FailedAttempts >= 5)
            {
                user.LockedUntil = record + SetupService.LockoutDuration;
                user.FailedAttempts = 0;
            }
            db.AuditLogs.Add(new AuditLog
            {
                StoreId = user.StoreId, At = record, UserId = s.UserId,
                Action = "approval.failed", EntityType = nameof(User), EntityId = user.Id
            });
        }
        // Saving happens on this context alone, so the count and the audit row remain even if the
        // caller's transaction is rolled back.
        await db.SaveChangesAsync();
    }

    protected async Task<DateOnly> ResolveBusinessDateAsync(PrilarexDb db, Store store,
        DateOnly? requested)
    {
        var today = FinancialYear.Today(Clock, store.TimeZone);
        var d = requested ?? today;
        if (d > today)
            throw new PrilarexException("Date cannot be in the future. Check the date and try again.", "Date");
        // Frozen periods are checked before day closings, so a date in a frozen period gets the
        // freeze message first.
        await FreezeData.EnsureOpenAsync(db, d);
        // Only the latest closing not reopened counts, so every date on or before it is refused
        // even when an earlier day was reopened.
        var lastClose = await db.DayCloses
            .Where(c => c.StoreId == store.Id && !c.Reopened)
            .OrderByDescending(c => c.BusinessDate)
            .Select(c => (DateOnly?)c.BusinessDate)
            .FirstOrDefaultAsync();
        if (lastClose is { } closed && d <= closed)
            throw new PrilarexException(
                $"Day {closed:dd-MM-yyyy} is closed. Use today's date, or the owner "
              + "reopens it in Daily Reports › Day closing › Reopen this day.", "Date");
        return d;
    }
}

/// <summary>
/// Proof of an approver's PIN, carried on the one call that needs it.
/// ToString shows only the username, so the PIN stays out of logs.
/// </summary>
public sealed record Approval(string Username, string Pin)
{
    public override string ToString() => Username;
}
