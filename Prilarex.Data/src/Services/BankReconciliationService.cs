/*
 * Matches bank statement lines to posted documents and records the result. SuggestAsync only reads
 * and returns proposals; ConfirmAsync writes the match. RecordSettlementAsync posts a contra entry
 * for a deposit with no matching document, then calls ConfirmAsync, so it also needs Manager
 * permission. Each method opens its own context from the factory.
 */
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>Proposes which bank statement line belongs to which posted receipt (same amount, within three days),
/// confirms a match, and can record an unmatched deposit as a settlement. Confirming needs Manager permission.</summary>
public class BankReconciliationService
{
    private readonly DbFactory _dbs;
    private readonly IClock _clock;
    public BankReconciliationService(DbFactory dbs, IClock clock) { _dbs = dbs; _clock = clock; }

    public virtual async Task<IReadOnlyList<BankMatch>> SuggestAsync()
    {
        await using var db = _dbs.Create();
        // SingleAsync throws unless exactly one account has this code.
        var bank = await db.Accounts.Where(a => a.Code == "1010").Select(a => a.Id).SingleAsync();

        var unmatched = await db.BankStatementLines.AsNoTracking().Where(l => l.ReconciledAt == null).OrderBy(l => l.Date).ToListAsync();
        // Documents already matched to any statement line are excluded so that they are not
        // proposed twice.
        var used = (await db.BankStatementLines.AsNoTracking().Where(l => l.MatchedDocumentId != null).Select(l => l.MatchedDocumentId!.Value).ToListAsync()).ToHashSet();

        // Amount is Debit minus Credit on the account, so a debit of 500 gives +500 and can pair
        // with a deposit line of +500.
        var bankings = await (from l in db.JournalLines.AsNoTracking()
                              where l.AccountId == bank
                              join e in db.JournalEntries on l.EntryId equals e.Id
                              select new { e.DocumentId, e.BusinessDate, Amount = l.Debit - l.Credit })
            .Join(db.Documents.Where(d => d.Status == DocStatus.Posted), x => x.DocumentId, d => d.Id, (x, d) => new { x.DocumentId, x.BusinessDate, x.Amount, d.DocNo })
            .ToListAsync();

        used = [.. used];
        var result = new List<BankMatch>();
        foreach (var l in unmatched)
        {
            // The amount must match exactly and the dates must be at most three days apart; the
            // nearest date wins. With a line on day 10 and candidates on days 8 and 12, both are 2
            // days away and the first in list order is taken.
            var m = bankings.Where(p => p.Amount == l.Amount && !used.Contains(p.DocumentId) &&
                                     Math.Abs(p.BusinessDate.DayNumber - l.Date.DayNumber) <= 3)
                         .OrderBy(p => Math.Abs(p.BusinessDate.DayNumber - l.Date.DayNumber))
                         .FirstOrDefault();
            // Claiming the document here stops a later line in this loop from getting the same
            // suggestion.
            if (m != null) used.Add(m.DocumentId);
            result.Add(new BankMatch(l.Id, l.Date, l.Description, l.Amount, m?.DocumentId, m?.DocNo,
                m != null ? "Match" : l.Amount > 0 ? "Record as UPI/card settlement" : "Record as expense or supplier payment"));
        }
        return result;
    }

    public virtual async Task ConfirmAsync(Session s, Guid statementLineId, Guid documentId)
    {
        if (!s.IsAtLeast(UserRole.Manager)) throw new PrilarexException("Bank reconciliation needs Manager permission. Ask the manager to sign in.");
        await using var db = _dbs.Create();
        var l = await db.BankStatementLines.FindAsync(statementLineId) ?? throw new PrilarexException("Statement line not found.");
        // Any earlier match on this line is overwritten.
        l.MatchedDocumentId = documentId; l.ReconciledAt = _clock.UtcNow;
        db.AuditLogs.Add(new AuditLog { StoreId = s.StoreId, At = _clock.UtcNow, UserId = s.UserId, Action = "bank.reconcile", EntityType = "BankStatementLine", EntityId = l.Id });
        await db.SaveChangesAsync();
    }

    // Record a statement line that has no matching receipt: post a Contra from a clearing account to Bank so the
    // ledger agrees with the statement, then confirm the line as reconciled.
    public virtual async Task<PostResult> RecordSettlementAsync(Session s, AccountsService accounts, Guid statementLineId, string clearingAccount)
    {
        await using var db = _dbs.Create();
        var l = await db.BankStatementLines.AsNoTracking().SingleAsync(x => x.Id == statementLineId);
        if (l.Amount <= 0) throw new PrilarexException("Only deposits can be settlements.");
        // If a document already carries this line's key, it is confirmed again instead of posting
        // a second entry.
        var existing = await db.Documents.AsNoTracking().FirstOrDefaultAsync(d => d.IdempotencyKey == string.Format("bank:{0}", l.RowHash));
        if (existing != null) { await ConfirmAsync(s, statementLineId, existing.Id); return new PostResult(existing.Id, existing.DocNo, existing.Total, 0, true); }
        // Trim drops the leading space when Reference is empty.
        var r = await accounts.PostContraAsync(s, "bank:" + l.RowHash[..Math.Min(48, l.RowHash.Length)], clearingAccount, "1010", l.Amount, (("Bank settlement " + l.Reference) + (" " + l.Description)).Trim(), l.Date);
        await ConfirmAsync(s, statementLineId, r.DocumentId);
        return r;
    }
}
