/*
 * Posts opening balances, closes and reopens business days, and posts single-entry cash, bank or
 * UPI rows. Each posting method checks the caller's role, opens its own context and a
 * PostingScope, and posts the documents, journal lines, audit records and sync events there before
 * a single commit. Opening balances and single entries first look up their idempotency key, so a
 * repeated request returns the earlier result instead of posting again. A day close keeps one
 * DayClose row per store and date. It posts only the part of the cash difference that earlier
 * closes of that day have not already posted.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

public partial class AccountsService : ServiceBase
{
    public virtual async Task<PostResult> PostOpeningBalanceAsync(Session s, string idempotencyKey, Guid partyId,
        decimal amount, DateOnly? asOf = null, string reference = "")
    {
        RequireRole(s, UserRole.Owner, "Opening balance");
        await using var db = Dbs.Create();
        // The key is checked before the scope begins, so a repeat returns the stored PostResult
        // without drawing a new document number.
        var existing = await SalesService.ExistingAsync(db, idempotencyKey);
        if (existing is not null) return existing;
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var store = await StoreAsync(db, s.StoreId);
        var date = await ResolveBusinessDateAsync(db, store, asOf);
        var party = await db.Parties.FindAsync(partyId) ?? throw new PrilarexException("Party not found.");
        var fy = FinancialYear.For(date, store.FyStartMonth);
        // Besides the number and display DocNo, this returns the series actually used, and that
        // series is stored on the document.
        var (number, docNo, effective) = await scope.NextNumberAsync("OPB", fy);
        // The rounded amount is used for the total, both journal lines, the party balance and the
        // result, so all of them agree.
        var amt = Rounding.Money(amount);
        var doc = new Document
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId, Type = DocType.Opening, Series = effective,
            Fy = fy, Number = number, DocNo = docNo, BusinessDate = date, PostedAt = scope.Now,
            UserId = s.UserId, PartyId = party.Id, PartyName = party.Name, RefNo = reference,
            Total = amt, Narration = "Opening balance", IdempotencyKey = idempotencyKey, Version = 1
        };
        // A customer owing you is an asset. A supplier you owe is a liability: credit them (2000), funded from the opening capital (3100).
        if (party.Kind == PartyKind.Customer)
            scope.Journal(doc, "Opening balance", [("1100", party.Id, amt, 0m), ("3100", null, 0m, amt)]);
        else
            scope.Journal(doc, "Opening balance", [("3100", null, amt, 0m), ("2000", party.Id, 0m, amt)]);
        // The party is tracked by this context, so the balance change is committed together with
        // the document.
        party.Balance += amt; party.UpdatedAt = scope.Now;
        db.Documents.Add(doc);
        scope.Audit("opening.balance", nameof(Party), party.Id, $"{Inv.S(amt)}");
        scope.Emit(nameof(Document), doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        await scope.CommitAsync();
        return new PostResult(doc.Id, doc.DocNo, amt, 0, false);
    }

    /// <summary>
    /// An opening balance for an account not tied to a party: cash, bank, or any other asset or liability
    /// you carried over. The offset is the opening capital account (3100).
    /// </summary>
    public virtual async Task<PostResult> PostOpeningAccountAsync(Session s, string idempotencyKey, string accountCode, decimal debitBalance, DateOnly? asOf = null)
    {
        RequireRole(s, UserRole.Owner, "Opening balance");
        // 3100 is refused as well because it is the offset below, and an opening on it would debit
        // and credit the same account.
        if (new[] { "1200", "1100", "2000", "3100" }.Contains(accountCode))
            throw new PrilarexException("Stock, customer and supplier openings are entered item-wise and party-wise, not as an account total.");
        await using var db = Dbs.Create();
        var existing = await SalesService.ExistingAsync(db, idempotencyKey);
        if (existing is not null) return existing;
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var store = await StoreAsync(db, s.StoreId);
        var date = await ResolveBusinessDateAsync(db, store, asOf);
        var fy = FinancialYear.For(date, store.FyStartMonth);
        var (number, docNo, effective) = await scope.NextNumberAsync("OPA", fy);
        // The name comes from the account row when one exists and falls back to AccountName
        // otherwise.
        var name = await db.Accounts.AsNoTracking().Where(a => a.Code == accountCode).Select(a => a.Name).FirstOrDefaultAsync() ?? AccountName(accountCode);
        var doc = new Document
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId, Type = DocType.Opening, Series = effective,
            Fy = fy, Number = number, DocNo = docNo, BusinessDate = date, PostedAt = scope.Now,
            UserId = s.UserId, PartyName = name, RefNo = accountCode, Narration = "Opening account balance",
            Total = debitBalance, IdempotencyKey = idempotencyKey, Version = 1
        };
        // The account is debited and opening capital 3100 is credited by the same debitBalance, so
        // the entry always balances.
        scope.Journal(doc, "Opening balance", [(accountCode, null, debitBalance, 0m), ("3100", null, 0m, debitBalance)]);
        db.Documents.Add(doc);
        scope.Audit("opening.account", nameof(Document), doc.Id, Plain(docNo, AccountName(accountCode), debitBalance, "", s));
        scope.Emit(nameof(Document), doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        await scope.CommitAsync();
        return new PostResult(doc.Id, doc.DocNo, debitBalance, 0, false);
    }

    /// <summary>
    /// This opens its own context and delegates to the overload that takes a context. CloseDayAsync
    /// calls that overload inside its posting scope.
    /// </summary>
    public virtual async Task<DayCloseSummary> DaySummaryAsync(Session s, DateOnly date)
    {
        await using var db = Dbs.Create();
        return await DaySummaryAsync(db, s, date);
    }

    public virtual async Task<Guid> CloseDayAsync(Session s, DateOnly date, decimal countedCash, string notes)
    {
        RequireRole(s, UserRole.Manager, "Day closing");
        await using var db = Dbs.Create();
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        await FreezeData.EnsureDayOpenAsync(db, date);
        var summary = await DaySummaryAsync(db, s, date);
        // AlreadyClosed rejects a second close of the same date while it is not reopened.
        if (summary.AlreadyClosed) throw new PrilarexException($"{date:dd-MM-yyyy} is already closed.");
        var store = await StoreAsync(db, s.StoreId);
        var today = FinancialYear.Today(Clock, store.TimeZone);
        if (date > today) throw new PrilarexException("Cannot close a future date.");
        // For example, expected 10,000 and counted 9,950 give a difference of -50. If an earlier
        // close of this day already posted -30, then diff is -20 and only -20 is posted now.
        // DayClose.Difference still records the full -50.
        var prior = await PriorCashDifferenceAsync(db, date);
        var expected = summary.ExpectedCash;
        var difference = Rounding.Money(countedCash) - expected;
        // Only what an earlier close of this day has not already posted.
        var diff = difference - prior;
        if (diff != 0m)
        {
            var fy = FinancialYear.For(date, store.FyStartMonth);
            var (number, docNo, effective) = await scope.NextNumberAsync("CS", fy);
            var doc = new Document
            {
                Id = Guid.CreateVersion7(), StoreId = s.StoreId, Type = DocType.Contra, Series = effective,
                Fy = fy, Number = number, DocNo = docNo, BusinessDate = date, PostedAt = scope.Now,
                UserId = s.UserId, PartyName = diff < 0m ? "Cash short" : "Cash excess",
                Total = Math.Abs(diff), Narration = notes, Version = 1
            };
            // Cash 1000 is debited and 5300 is credited by the signed diff. A shortage therefore
            // posts negative amounts that lower cash, and debits equal credits in both cases.
            scope.Journal(doc, doc.PartyName, [("1000", null, diff, 0m), ("5300", null, 0m, diff)]);
            db.Documents.Add(doc);
            scope.Emit(nameof(Document), doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        }
        // A reopened day already has a row, and it is updated in place. Add is called only when no
        // row exists, so each store and date keeps one row.
        var found = await db.DayCloses.FirstOrDefaultAsync(c => c.StoreId == s.StoreId && c.BusinessDate == date);
        var close = found ?? new DayClose { Id = Guid.CreateVersion7(), StoreId = s.StoreId, BusinessDate = date };
        close.OpeningCash = summary.OpeningCash;
        close.ExpectedCash = expected;
        close.CountedCash = Rounding.Money(countedCash);
        close.Difference = difference;
        close.TenderTotalsJson = JsonSerializer.Serialize(summary.Tenders, Json.Options);
        close.ClosedBy = s.UserId;
        close.ClosedAt = scope.Now;
        close.Notes = notes;
        close.Reopened = false;
        if (found is null) db.DayCloses.Add(close);
        scope.Audit("day.close", nameof(DayClose), close.Id, $"{date:yyyy-MM-dd} expected={Inv.S(expected)} counted={Inv.S(countedCash)}");
        // The event version passed is 1 on every close, including a re-close of an existing row.
        scope.Emit(nameof(DayClose), close.Id, 1, "day.closed",
            new DayClosePayload(close.Id, date, close.ExpectedCash, close.CountedCash, difference, close.TenderTotalsJson, close.ClosedAt));
        await scope.CommitAsync();
        return close.Id;
    }

    /// <summary>
    /// A cash difference is told apart from other contra documents by its series: "CS" or anything
    /// beginning with "CS-". PriorCashDifferenceAsync depends on this test.
    /// </summary>
    public static bool IsCashDifference(Document d) =>
        d.Type == DocType.Contra && (d.Series == "CS" || d.Series.StartsWith("CS-"));

    /// <summary>What earlier closes of the same day already posted to cash as a short or excess.</summary>
    static async Task<decimal> PriorCashDifferenceAsync(PrilarexDb db, DateOnly date)
    {
        // SingleAsync throws unless exactly one account has code 1000.
        var cash = await db.Accounts.Where(a => a.Code == "1000").Select(a => a.Id).SingleAsync();
        // Only posted contras of the date are loaded. They are then filtered in memory with
        // IsCashDifference.
        var contras = await db.Documents.AsNoTracking()
            .Where(d => d.BusinessDate == date && d.Type == DocType.Contra && d.Status == DocStatus.Posted).ToListAsync();
        var ids = contras.Where(IsCashDifference).Select(d => d.Id).ToList();
        if (ids.Count == 0) return 0m;
        var lines = await db.JournalLines.AsNoTracking().Where(l => l.AccountId == cash)
            .Join(db.JournalEntries.Where(e => ids.Contains(e.DocumentId)), l => l.EntryId, e => e.Id, (l, e) => l).ToListAsync();
        // This is the net debit to cash from those documents. An earlier -30 shortage was posted
        // as a -30 debit, so it adds -30.
        return lines.Sum(l => l.Debit - l.Credit);
    }

    public virtual async Task ReopenDayAsync(Session s, DateOnly date, string reason)
    {
        RequireRole(s, UserRole.Owner, "Reopening a closed day");
        await using var db = Dbs.Create();
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        await FreezeData.EnsureDayOpenAsync(db, date);
        // The days are sorted newest first, so the message lists them in the order they must be
        // reopened. For example, reopening the 3rd while the 4th and 5th are closed gives "reopen
        // 05-.., then 04-.., then 03-..".
        var later = await db.DayCloses.Where(x => x.BusinessDate > date && !x.Reopened)
            .OrderByDescending(x => x.BusinessDate).Select(x => x.BusinessDate).ToListAsync();
        if (later.Count > 0)
            throw new PrilarexException((later.Count == 1 ? "A later day is" : "Later days are") + " closed: reopen "
                + string.Join(", then ", later.Append(date).Select(d => $"{d:dd-MM-yyyy}")) + ".");
        // Only a row not already reopened qualifies. A day never closed, or already reopened, gets
        // the same error.
        var close = await db.DayCloses.FirstOrDefaultAsync(x => x.BusinessDate == date && !x.Reopened)
            ?? throw new PrilarexException("That day is not closed.");
        // The row is flagged rather than deleted, so a later close finds it and updates it.
        close.Reopened = true;
        scope.Audit("day.reopen", nameof(DayClose), close.Id, $"{date:yyyy-MM-dd} reason={reason}");
        scope.Emit(nameof(DayClose), close.Id, 1, "day.reopened", new DayReopenPayload(close.Id, date, scope.Now));
        await scope.CommitAsync();
    }

    /// <summary>
    /// This returns at most take dates of days still closed, newest first.
    /// </summary>
    public virtual async Task<List<DateOnly>> ClosedDaysAsync(int take = 60)
    {
        await using var db = Dbs.Create();
        return await db.DayCloses.AsNoTracking().Where(c => !c.Reopened)
            .OrderByDescending(c => c.BusinessDate).Select(c => c.BusinessDate).Take(take).ToListAsync();
    }

    internal static string Cut(string s, int max)
    {
        // A null input is treated as empty. For example, Cut(" abcdef ", 3) trims to "abcdef" and
        // returns "abc".
        s = (s ?? "").Trim();
        return s.Length <= max ? s : s.Substring(0, max);
    }

    /// <summary>The row number of a "Row n: ..." message, or null.</summary>
    public static int? RowOf(string message)
    {
        // For "Row 12: x", the colon is at index 6 and the span from 4 of length 2 is "12", so the
        // result is 12. This reads back the row messages thrown by PostSingleEntryAsync.
        if (!message.StartsWith("Row ", StringComparison.Ordinal)) return null;
        var colon = message.IndexOf(':');
        // A colon at index 4 or earlier, as in "Row : x", leaves no digits, so the result is null.
        if (colon <= 4 || !int.TryParse(message.AsSpan(4, colon - 4), out var row)) return null;
        return row;
    }

    /// <summary>
    /// Account 1010 maps to Bank and 1020 maps to UPI. Any other code, including cash, maps to
    /// Cash.
    /// </summary>
    static TenderMode ModeOf(string account) => account switch
    {
        "1010" => TenderMode.Bank,
        "1020" => TenderMode.Upi,
        _ => TenderMode.Cash
    };

    /// <summary>The bank or UPI account's position on a date, however the postings were entered.</summary>
    public virtual async Task<CashBookPosition> CashBookAsync(string account, DateOnly date)
    {
        if (!SingleEntryAccounts.Contains(account)) throw new PrilarexException("Choose cash, bank or UPI in A/c Name.", "Account");
        await using var db = Dbs.Create();
        // The opening and today values from PositionAsync are passed into the result unchanged.
        var (opening, today) = await PositionAsync(db, account, date);
        return new CashBookPosition(account, date, opening, today);
    }

    public virtual async Task<IReadOnlyList<PostResult>> PostSingleEntryAsync(Session s, SingleEntryRequest r)
    {
        RequireRole(s, UserRole.Manager, "Single entry (cash & bank)");
        if (!SingleEntryAccounts.Contains(r.Account)) throw new PrilarexException("Choose cash, bank or UPI in A/c Name.", "Account");
        await using var db = Dbs.Create();
        // The saved-result lookup runs before validation, so a repeated request returns its
        // earlier documents.
        var saved = await SingleEntrySavedAsync(db, r.IdempotencyKey);
        if (saved is not null) return saved;
        if (r.Lines.Count == 0)
            throw new PrilarexException("Type a row first: the party or expense, the date, then what was received or paid.", "Party");
        // Every row is validated before the scope begins, so one bad row means nothing is posted.
        // Rows are numbered from 1, and the messages match the format RowOf parses.
        for (var i = 0; i < r.Lines.Count; i++)
        {
            var line = r.Lines[i];
            if (line.Receipt < 0m || line.Payment < 0m || line.Short < 0m)
                throw new PrilarexException($"Row {i + 1}: an amount cannot be less than zero.", "Receipt");
            if (line.PartyId is null && string.IsNullOrWhiteSpace(line.Head))
                throw new PrilarexException($"Row {i + 1}: choose the party or the expense.", "Party");
            if (line.Receipt > 0m && line.Payment > 0m)
                throw new PrilarexException($"Row {i + 1}: a row is either received or paid. Put the other on a row of its own.", "Payment");
        }
        var mode = ModeOf(r.Account);
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var store = await StoreAsync(db, s.StoreId);
        // This dictionary is shared by every party row of this request.
        var taken = new Dictionary<Guid, decimal>();
        var results = new List<PostResult>();
        for (var i = 0; i < r.Lines.Count; i++)
        {
            var line = r.Lines[i];
            var date = await ResolveBusinessDateAsync(db, store, line.Date);
            var fy = FinancialYear.For(date, store.FyStartMonth);
            // Row 1 keeps the bare key and later rows get "key:n", for example "abc", "abc:2" and
            // "abc:3". SingleEntrySavedAsync finds all of them by the bare key and the "abc:"
            // prefix.
            var key = i == 0 ? r.IdempotencyKey : $"{r.IdempotencyKey}:{i + 1}";
            var doc = line.PartyId is { } partyId
                ? await PartyRowAsync(db, scope, s, partyId, line, i + 1, date, fy, mode, r.Account, key, taken)
                : await ExpenseRowAsync(db, scope, s, line, i + 1, date, fy, mode, r.Account, key);
            results.Add(new PostResult(doc.Id, doc.DocNo, doc.Total, 0, false));
        }
        // All rows share one scope and are committed together.
        await scope.CommitAsync();
        return results;
    }

    /// <summary>The rows already posted under this key, in row order, or null when none were.</summary>
    static async Task<IReadOnlyList<PostResult>?> SingleEntrySavedAsync(PrilarexDb db, string key)
    {
        // A blank key throws, because the lookup and the row keys are built from it.
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Idempotency key required");
        var prefix = key + ":";
        var docs = await db.Documents.AsNoTracking()
            .Where(d => d.IdempotencyKey == key || d.IdempotencyKey.StartsWith(prefix)).ToListAsync();
        if (docs.Count == 0) return null;
        // The bare key is ordered as row 1. Other documents are ordered by the number after the
        // prefix, so "abc:10" sorts after "abc:2".
        return docs.OrderBy(d => d.IdempotencyKey == key ? 1 : RowNumberOf(d.IdempotencyKey, prefix.Length))
            .Select(d => new PostResult(d.Id, d.DocNo, d.Total, 0, true)).ToList();
    }

    /// <summary>The row number n of a "key:n" idempotency key, read after the prefix.</summary>
    static int RowNumberOf(string key, int prefixLength) =>
        // A key whose tail is not a number was not made by PostSingleEntryAsync; it sorts after the rows.
        int.TryParse(key[prefixLength..], out var n) ? n : int.MaxValue;
}
