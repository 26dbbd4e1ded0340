using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class CatalogService : ServiceBase
{
    /// <summary>Searches active parties of a kind. Plain text searches Name, or the phones when it is all digits; a leading ? also searches phones, area, route, address and GSTIN. BalanceOnly keeps only parties with a non-zero balance.</summary>
    public virtual async Task<PartyPickList> PartyPickerAsync(PartyPickQuery q)
    {
        await using var db = Dbs.Create();
        var hub = db.Parties.AsNoTracking().Where(p => p.Kind == q.Kind && p.Active);
        var text = q.Text.Trim();
        if (text.StartsWith('?'))
        {
            var needle = text[1..].Trim().ToLower();
            if (needle != "")
            {
                // Wildcards in the user's text are escaped with backslash, the escape character
                // passed to each Like, so % and _ match literally.
                var like = "%" + EscapeLike(needle) + "%";
                hub = hub.Where(p => EF.Functions.Like(p.Name.ToLower(), like, @"\")
                    || EF.Functions.Like(p.Phone, like, @"\") || EF.Functions.Like(p.Phone2, like, @"\")
                    || EF.Functions.Like(p.Area.ToLower(), like, @"\") || EF.Functions.Like(p.Route.ToLower(), like, @"\")
                    || EF.Functions.Like(p.Address.ToLower(), like, @"\") || EF.Functions.Like(p.Gstin.ToLower(), like, @"\"));
            }
        }
        else
        {
            // An all-digit entry searches only the two phone columns, never Name.
            if (text != "" && text.All(char.IsDigit))
            {
                var like = "%" + EscapeLike(text) + "%";
                hub = hub.Where(p => EF.Functions.Like(p.Phone, like, @"\") || EF.Functions.Like(p.Phone2, like, @"\"));
            }
            else if (text != "")
            {
                var like = "%" + EscapeLike(text.ToLower()) + "%";
                hub = hub.Where(p => EF.Functions.Like(p.Name.ToLower(), like, @"\"));
            }
        }

        // Balance can be negative, so the filter tests non-zero rather than positive.
        if (q.BalanceOnly) hub = hub.Where(p => p.Balance != 0);
        if (q.Area.Trim() != "")
        {
            var area = q.Area.Trim().ToLower();
            hub = hub.Where(p => p.Area.ToLower() == area);
        }

        // Recency for the empty-box list: last supply (customers) / last purchase (suppliers), read off
        // Documents by PartyId. The reorder runs in memory, since its comparer lambda doesn't translate.
        List<Party> parties;
        if (!q.ByName)
        {
            // The 5000-row cap by name applies before the recency reorder, so a partner beyond it
            // alphabetically cannot appear even if recent.
            var ranked = await hub.OrderBy(p => p.Name).Take(5000).ToListAsync();
            var docType = q.Kind == PartyKind.Customer ? DocType.Sale : DocType.Purchase;
            // Only the 3000 newest posted documents by business date are read, so a partner whose
            // last trade is older counts as having none.
            var recentIds = await (from d in db.Documents.AsNoTracking()
                                   where d.PartyId != null && d.Type == docType && d.Status == DocStatus.Posted
                                   orderby d.BusinessDate descending
                                   select new { d.PartyId, d.PostedAt }).Take(3000).ToListAsync();
            // Several documents per party collapse to the latest PostedAt, which is the time
            // compared when ranking.
            var recent = recentIds.GroupBy(d => d.PartyId!.Value)
                .ToDictionary(g => g.Key, g => g.Max(d => d.PostedAt));
            // Parties with no posted document in the fetched window sort with DateTime.MinValue,
            // so they fall after every recent partner and then go by name.
            parties = ranked.OrderByDescending(p => recent.TryGetValue(p.Id, out var t) ? t : DateTime.MinValue)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Take(q.Take).ToList();
        }
        else
        {
            parties = await hub.OrderBy(p => p.Name).Take(q.Take).ToListAsync();
        }

        // Age of the oldest unpaid bill, for the credit follow-up column — only customers on credit
        // terms who owe are walked, not the whole party list.
        if (q.Kind == PartyKind.Customer)
        {
            var owing = parties.Where(p => p.CreditDays > 0 && p.Balance > 0).ToList();
            if (owing.Count > 0)
            {
                var tz = await ShopTime.ZoneNameAsync(db);
                // Today is taken in the shop's zone, so a bill's age does not shift with the
                // server clock's zone.
                var today = FinancialYear.Today(Clock, tz);
                var oldest = await AccountsService.OutstandingBillsByPartyAsync(
                    db, owing.Select(p => p.Id).ToList(), today);
                foreach (var p in owing)
                    p.OldestUnpaidDays = oldest[p.Id].Select(b => b.AgeDays).DefaultIfEmpty(0).Max();
            }
        }

        decimal? cash = null;
        if (q.WithCash)
        {
            // Cash balance: debits less credits over the Cash account's lines.
            var cashId = await db.Accounts.AsNoTracking().Where(a => a.Code == "1000").Select(a => a.Id).FirstAsync();
            cash = (await db.JournalLines.AsNoTracking().Where(l => l.AccountId == cashId)
                .Select(l => new { l.Debit, l.Credit }).ToListAsync()).Sum(l => l.Debit - l.Credit);
        }
        return new PartyPickList(cash, parties);
    }
}
