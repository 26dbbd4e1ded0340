/*
 * Finds open loyalty lots past their expiry date, zeroes their remaining points and writes one
 * expiry document for the whole run. The lots are grouped by party: each group yields a negative
 * Expire ledger row and a balance cut, and the rounded values add up to the document total and the
 * single journal amount. Nothing is saved until the posting scope commits at the end.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class AccountsService : ServiceBase
{
    /// <summary>
    /// Expire the open earn lots whose <c>ExpiresOn</c> lies before the
    /// store's today. The elapsed points are written off on one
    /// <c>LoyaltyExpiry</c> document (<c>2200</c>→<c>5200</c>). Each party
    /// gets an <c>Expire</c> ledger row, and its points balance is reduced.
    /// Idempotent: a repeated key returns the earlier result, and a second
    /// pass finds no open elapsed lots. Returns null when nothing has
    /// elapsed.
    /// </summary>
    public virtual async Task<PostResult?> ExpireLoyaltyAsync(Session s, string idempotencyKey)
    {
        await using var db = Dbs.Create();
        // Checked before the posting scope opens, so a replayed key returns the stored result
        // without numbering a new document.
        var existing = await SalesService.ExistingAsync(db, idempotencyKey);
        if (existing is not null) return existing;

        await using var posting = await PostingScope.BeginAsync(db, s, Clock);
        var store = await StoreAsync(db, s.StoreId);
        var policy = await SettingsStore.LoadPolicyAsync(db);
        // The cutoff is strict: a lot whose ExpiresOn equals today stays open.
        var today = FinancialYear.Today(Clock, store.TimeZone);
        var elapsed = await db.LoyaltyEntries
            .Where(e => (e.Kind == LoyaltyKind.Earn || e.Kind == LoyaltyKind.RedeemReversal)
                && e.Remaining > 0 && e.ExpiresOn != null && e.ExpiresOn < today)
            .ToListAsync();
        // Returning here skips CommitAsync, so no document is posted.
        if (elapsed.Count == 0) return null;

        var date = await ResolveBusinessDateAsync(db, store, null);
        var fy = FinancialYear.For(date, store.FyStartMonth);
        var (n, doc, series) = await posting.NextNumberAsync("LX", fy);
        var document = new Document
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId,
            Type = DocType.LoyaltyExpiry, Series = series, Fy = fy, Number = n,
            DocNo = doc, BusinessDate = date,
            PostedAt = posting.Now, UserId = s.UserId,
            PartyName = "Points expiry",
            IdempotencyKey = idempotencyKey,
            Version = 1,
        };
        decimal expiredTotal = 0;
        var parties = elapsed.GroupBy(e => e.PartyId);
        foreach (var g in parties)
        {
            // For example, lots with 30 and 20 remaining give 50 points; at a point value of 0.25
            // that is 12.50 of value.
            decimal groupExpired = g.Sum(e => e.Remaining);
            foreach (var lot in g)
            {
                lot.Expired += lot.Remaining;
                lot.Remaining = 0;
            }
            var party = await db.Parties.FindAsync(g.Key);
            // Rounded per party, so expiredTotal is the sum of rounded amounts rather than a
            // rounding of the grand total.
            decimal amount = Prilarex.Core.Rounding.Money(groupExpired * policy.LoyaltyPointValue);
            db.LoyaltyEntries.Add(new LoyaltyEntry
            {
                Id = Guid.CreateVersion7(), PartyId = g.Key,
                DocumentId = document.Id, Kind = LoyaltyKind.Expire, Points = -groupExpired,
                Value = -amount, BusinessDate = date,
            });
            // A missing party still gets its Expire row; only the balance update is skipped.
            if (party != null)
            {
                party.LoyaltyPoints -= groupExpired;
            }
            expiredTotal += amount;
        }
        document.Total = expiredTotal;
        posting.Journal(document, "Loyalty points expired",
            [("2200", null, expiredTotal, 0m),
             ("5200", null, 0m, expiredTotal)]);
        db.Documents.Add(document);
        posting.Emit("Document", document.Id, document.Version, "document.posted", await Snapshots.DocumentAsync(db, document));
        await posting.CommitAsync();
        return new PostResult(document.Id, document.DocNo, expiredTotal, 0, false);
    }
}
