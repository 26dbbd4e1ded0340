using System.Globalization;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class SetupService
{
    /// <summary>The shop's record of who signed in, for a period of shop days, read from the
    /// audit rows sign-in already writes, most recent first.</summary>
    public virtual async Task<ReportTable> LoginHistoryAsync(
        Session s, DateOnly from, DateOnly to, string user)
    {
        RequireRole(s, UserRole.Owner, "Login history");
        await using var db = Dbs.Create();
        var zone = await ShopTime.ZoneNameAsync(db);

        // Shop days: a sign-in at five past midnight belongs to the day it happened in the shop.
        var f = ShopTime.DayStartUtc(from, zone);
        // The end is the start of the day after to, used as an exclusive bound so the whole last
        // day is included.
        var t = ShopTime.DayStartUtc(to.AddDays(1), zone);
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Username);
        var wanted = user.Trim().ToLowerInvariant();
        // A name with no match gives Guid.Empty as the key, so the report shows no rows instead of
        // everyone's.
        var cid = wanted is "" ? (Guid?)null : users.FirstOrDefault(u => u.Value == wanted).Key;

        var logins = db.AuditLogs.AsNoTracking()
            .Where(a => a.At >= f && a.At < t)
            .Where(a => a.Action == "signin"
                     || ((a.Action == "signin.failed" || a.Action == "signin.approval")
                         && a.UserId != null));
        if (cid != null) logins = logins.Where(a => a.UserId == cid);
        // All rows are read before the cap so the note can give the full count.
        var rows = await logins.OrderByDescending(a => a.At).ThenByDescending(a => a.Id)
            .Select(a => new { a.At, a.UserId, a.Action, a.Details })
            .ToListAsync();
        var table = new ReportTable
        {
            Title = $"Login history {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns =
            [
                new("Date", ColKind.Date), new("Time", ColKind.Text),
                new("Who", ColKind.Text), new("Result", ColKind.Text),
                new("At computer", ColKind.Text)
            ],
            Basis = rows.Count > LogbookCap
                ? $"Showing the most recent {LogbookCap:#,##0} of {rows.Count:#,##0} logins: choose a shorter period."
                : ""
        };
        foreach (var r in rows.Take(LogbookCap))
        {
            table.Rows.Add(new ReportRow([
                DateOnly.FromDateTime(ShopTime.Local(r.At, zone)),
                ShopTime.Local(r.At, zone).ToString("HH:mm"),
                r.UserId is { } id ? users.GetValueOrDefault(id, "?") : "unknown",
                r.Action == "signin"        ? "signed in"
                    : r.Action == "signin.approval" ? "checked by a login"
                    : "wrong password",
                r.Details ?? ""
            ]));
        }
        return table;
    }

    /// <summary>Who is signed in now, for the band above the operator logbook: each person on each computer
    /// whose last sign-in there, within <see cref="OperatorLog.SignedInFor"/>, has no sign-out after it.
    /// A row's cells are the operator, the computer, the time signed in and the time of the last entry
    /// since, empty when nothing was entered. Owner only, like the logbook.</summary>
    public virtual async Task<ReportTable> SignedInNowAsync(Session s)
    {
        RequireRole(s, UserRole.Owner, "Operator logbook");
        await using var db = Dbs.Create();
        var zone = await ShopTime.ZoneNameAsync(db);
        var since = Clock.UtcNow - OperatorLog.SignedInFor;
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Username);
        var logins = await db.AuditLogs.AsNoTracking()
            .Where(a => a.At >= since && a.UserId != null
                        && (a.Action == OperatorLog.SignIn || a.Action == OperatorLog.SignOut))
            .OrderBy(a => a.At).ThenBy(a => a.Id)
            .Select(a => new { a.At, UserId = a.UserId!.Value, a.Action, a.Details })
            .ToListAsync();
        // Sign-in and sign-out both name the computer in their details, so the last of the two for a
        // person on a computer says whether they are still there.
        var standing = logins.GroupBy(a => (a.UserId, a.Details)).Select(g => g.Last())
            .Where(a => a.Action == OperatorLog.SignIn).OrderBy(a => a.At).ToList();
        string Time(DateTime at) => ShopTime.Local(at, zone).ToString("HH:mm", CultureInfo.InvariantCulture);

        var table = new ReportTable
        {
            Title = "Signed in now",
            Columns =
            [
                new("Operator", ColKind.Text), new("Computer", ColKind.Text),
                new("Signed in", ColKind.Text), new("Last entry", ColKind.Text)
            ],
        };
        foreach (var a in standing)
        {
            // The last entry is whichever came later since the sign-in: a logbook row other than a
            // login, or a posted document.
            var audit = await db.AuditLogs.AsNoTracking()
                .Where(x => x.UserId == a.UserId && x.At > a.At && !OperatorLog.Logins.Contains(x.Action))
                .MaxAsync(x => (DateTime?)x.At);
            var posted = await db.Documents.AsNoTracking()
                .Where(d => d.UserId == a.UserId && d.PostedAt > a.At)
                .MaxAsync(d => (DateTime?)d.PostedAt);
            var last = posted is null || audit > posted ? audit : posted;
            table.Rows.Add(new ReportRow([
                users.GetValueOrDefault(a.UserId, "?"),
                a.Details != "" ? a.Details : OperatorLog.UnnamedCounter,
                Time(a.At),
                last is { } l ? Time(l) : ""
            ]));
        }
        return table;
    }

    /// <summary>The operator logbook for a period of shop days: the audit rows and the posted
    /// documents, in shop time, filtered by operator and time of day. Owner only.</summary>
    public virtual async Task<ReportTable> OperatorLogbookAsync(Session s, LogbookQuery q)
    {
        RequireRole(s, UserRole.Owner, "Operator logbook");
        // Dates given backwards are swapped instead of refused.
        var (from, to) = q.To < q.From ? (q.To, q.From) : (q.From, q.To);
        await using var db = Dbs.Create();
        var zone = await ShopTime.ZoneNameAsync(db);

        var f = ShopTime.DayStartUtc(from, zone);
        var t = ShopTime.DayStartUtc(to.AddDays(1), zone);
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Username);
        var wanted = q.User.Trim().ToLowerInvariant();
        var cid = wanted is "" ? (Guid?)null : users.FirstOrDefault(u => u.Value == wanted).Key;

        var audit = db.AuditLogs.AsNoTracking().Where(a => a.At >= f && a.At < t);
        var docs = db.Documents.AsNoTracking().Where(d => d.PostedAt >= f && d.PostedAt < t);
        if (cid is { } operatorId)
        {
            audit = audit.Where(a => a.UserId == operatorId);
            docs = docs.Where(d => d.UserId == operatorId);
        }
        // Each source is cut at 20000 rows before merging and the time-of-day filter, so the
        // merged list can miss entries near the end of a long period.
        var work = await audit.OrderBy(a => a.At).ThenBy(a => a.Id).Take(20000)
            .Select(a => new { a.At, a.UserId, a.Action, a.Details })
            .ToListAsync();
        var posted = await docs.OrderBy(d => d.PostedAt).Take(20000)
            .Select(d => new { d.PostedAt, d.UserId, d.Type, d.DocNo, d.Total, d.CostTotal, d.Status })
            .ToListAsync();

        var entries = work
            .Select(a => (When: a.At, UserId: a.UserId, Work: OperatorLog.Work(a.Action, a.Details)))
            .Concat(posted.Select(d => (When: d.PostedAt, UserId: (Guid?)d.UserId,
                Work: OperatorLog.Work(d.Type, d.DocNo,
                    d.Type == DocType.Opening && d.Total == 0 ? d.CostTotal : d.Total, d.Status))))
            .Select(e => (When: ShopTime.Local(e.When, zone), e.UserId, e.Work))
            .Where(e => OperatorLog.InTime(TimeOnly.FromDateTime(e.When), q.FromTime, q.ToTime))
            .OrderBy(e => e.When)
            .ToList();

        var table = new ReportTable
        {
            Title = $"Operator logbook {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns =
            [
                new("Date", ColKind.Date), new("Time", ColKind.Text),
                new("Operator", ColKind.Text), new("Work done", ColKind.Text)
            ],
            Basis = entries.Count > LogbookCap
                ? $"Showing the first {LogbookCap:#,##0} entries: choose fewer days or one operator."
                : ""
        };
        foreach (var e in entries.Take(LogbookCap))
        {
            table.Rows.Add(new ReportRow([
                DateOnly.FromDateTime(e.When),
                e.When.ToString("HH:mm", CultureInfo.InvariantCulture),
                e.UserId is { } id ? users.GetValueOrDefault(id, "?") : "system",
                e.Work
            ]));
        }
        return table;
    }
}
