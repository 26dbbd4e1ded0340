/*
 * Answers read-only questions about documents, ledger balances, past sales and sales bills, and
 * each method opens its own context from the injected factory and disposes it on return.
 * QueryDocumentsAsync stacks optional filters onto one IQueryable, so the database is queried only
 * once, at the final ToListAsync. The other methods look up a cash or bank balance, a party's last
 * posted sale of a product, and a sales bill together with its adjustments and posted returns.
 */
using Microsoft.EntityFrameworkCore;
namespace Prilarex.Data.Services;
public partial class QueryService(IDbContextFactory<PrilarexDb> factory) : IQueryService
{
    public sealed record DocumentQuery(
        Guid? PartyId,
        string? Kind,
        bool Open,
        bool Overdue,
        string? Status);

    public async Task<List<Document>> QueryDocumentsAsync(DocumentQuery q, Session s)
    {
        await using var db = factory.Create();
        IQueryable<Document> docs = db.Documents;
        if (q.PartyId is { } party) docs = docs.Where(d => d.PartyId == party);
        // A Kind that is not a known API name adds no filter, so every kind is returned, unlike an
        // unknown Status, which yields an empty list.
        if (q.Kind is not null && DocumentKind.ByApiName.TryGetValue(q.Kind, out int kind))
            docs = docs.Where(d => d.Type == kind);
        // An explicit Status replaces the open-status filter below, but Overdue still applies its
        // due-date join afterwards.
        if (q.Status is not null)
        {
            if (!DocumentStatus.ByApiName.TryGetValue(q.Status, out int status)) return [];
            docs = docs.Where(d => d.Status == status);
        }
        else if (q.Open || q.Overdue)
        {
            // Open and overdue both mean posted and unpaid or only partly paid.
            var openStatuses = new[] { FinancialStatus.Unpaid, FinancialStatus.Partial };
            docs = docs.Where(d => d.Status == DocumentStatus.Posted
                                   && openStatuses.Contains(d.FinancialStatus));
        }
        if (q.Overdue)
        {
            var parties = db.Parties.AsNoTracking().Select(p => new { p.Id, p.PaymentDays });
            // An inner join, so documents whose party has no row, or whose party has null
            // PaymentDays, drop out; a document dated day 10 with 30 payment days counts once
            // Today(s) is past day 40.
            docs = docs.Join(parties, d => d.PartyId, p => p.Id,
                             (d, p) => new { Doc = d, Party = p })
                       .Where(x => x.Party.PaymentDays != null
                                   && x.Doc.BusinessDate
                                          .AddDays((int)x.Party.PaymentDays!)
                                      < Today(s))
                       .Select(x => x.Doc);
        }
        // Newest business date first, with the higher DocNo first on the same day.
        return await docs.OrderByDescending(d => d.BusinessDate)
                         .ThenByDescending(d => d.DocNo)
                         .ToListAsync();
    }

    /// <summary>
    /// The balance of cash in hand (account 1000) or the bank account
    /// (account 1010). Positive = debit balance.
    /// </summary>
    public async Task<decimal> AccountBalanceAsync(string accountCode)
    {
        if (accountCode != "1000" && accountCode != "1010")
            throw new PrilarexException("Only cash in hand or the bank account.");
        await using var db = factory.Create();
        var account = await db.Accounts.AsNoTracking()
            .Where(a => a.Code == accountCode)
            .Select(a => a.Id)
            .SingleAsync();
        // Lines are loaded and summed in memory; with no lines the balance is 0, and debits of 500
        // against credits of 200 give 300.
        var lines = await db.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == account)
            .Select(l => new { l.Debit, l.Credit })
            .ToListAsync();
        return lines.Sum(l => l.Debit - l.Credit);
    }

    /// <summary>
    /// The party's most recent posted sales line that carried the product.
    /// </summary>
    public async Task<LastDeal?> LastDealAsync(Guid productId, Guid partyId)
    {
        await using var db = factory.Create();
        // Only posted, non-return sales to this party that contain the product are kept.
        var rows = await db.DocumentLines.AsNoTracking()
            .Where(l => l.ProductId == productId)
            .Join(db.Documents.Where(d => d.PartyId == partyId
                                          && d.Type == DocumentKind.Sales
                                          && d.Status == DocumentStatus.Posted
                                          && !d.Return),
                  l => l.DocumentId, d => d.Id,
                  (l, d) => new { d.BusinessDate, d.DocNo, d.PostedAt,
                                  l.UnitPrice, l.Qty })
            .ToListAsync();
        // Ordered in memory; PostedAt breaks ties between bills on the same business date.
        var best = rows.OrderByDescending(x => x.BusinessDate)
                       .ThenByDescending(x => x.PostedAt)
                       .FirstOrDefault();
        return best is null
            ? null : new LastDeal(best.BusinessDate, best.DocNo, best.UnitPrice, best.Qty);
    }

    /// <summary>
    /// The most recent sales bill whose code starts with
    /// <paramref name="name"/>, with the items dispatched against it and
    /// the returns that have come back.
    /// </summary>
    public async Task<BillStatusInfo?> BillStatusAsync(string name)
    {
        // Matching is by prefix, so an empty or blank name matches any bill that has a code.
        name = name.Trim();
        await using var db = factory.Create();
        // The bill itself is not filtered by status, so an unposted bill can match.
        var doc = await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocumentKind.Sales
                        && !d.Return
                        && d.Code != null && d.Code.StartsWith(name))
            .OrderByDescending(d => d.BusinessDate)
            .ThenByDescending(d => d.PostedAt)
            .FirstOrDefaultAsync();
        if (doc is null) return null;
        var items = await db.DocumentAdjustments.AsNoTracking()
            .Where(a => a.SourceId == doc.Id)
            .Select(a => new BillStatusInfo.ItemRef(a.PartyId, a.ProductOrderId))
            .ToListAsync();
        // Only posted returns whose ReturnFrom points at this bill are listed, newest first.
        var returns = await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocumentKind.Sales
                        && d.Status == DocumentStatus.Posted && d.Return
                        && d.ReturnFrom == doc.Id)
            .OrderByDescending(d => d.BusinessDate)
            .ThenByDescending(d => d.PostedAt)
            .ToListAsync();
        return new BillStatusInfo(doc, items, returns);
    }
}
