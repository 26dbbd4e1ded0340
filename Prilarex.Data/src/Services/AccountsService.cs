using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

/// <summary>
/// Non-stock money: who owes the store, what the store owes its suppliers, and the vouchers
/// that change those balances.
///
/// Every voucher here is a row in `Documents` plus balanced journal lines, posted inside one
/// posting scope: a voucher is idempotent on its key, so a replay returns the first result, and
/// the document, ledger, allocations and numbering commit or abort together.
/// </summary>
public partial class AccountsService : ServiceBase
{
    /// <summary>Audit action for an expense recorded by someone below manager, for the owner to review.</summary>
    public const string ExpenseReviewAction = "expense.review";

    public const string ShiftShortageAction = "cash.shift";

    public const string StandardNarrationKey = "narration.standard";

    public const int StandardNarrationCount = 8;

    public const int NarrationMax = 300;

    public AccountsService(DbFactory dbs, IClock clock) : base(dbs, clock) { }

    // ── Credit and debit notes

    /// <summary>
    /// The income and expense ledgers a note can go to, ordered by code, leaving out the ledgers
    /// no note may use.
    /// </summary>
    public virtual async Task<IReadOnlyList<NoteLedger>> NoteLedgersAsync()
    {
        await using PrilarexDb db = Dbs.Create();
        return await NoteLedgersAsync(db);
    }

    /// <summary>
    /// The NoNoteLedgers filter and ordinal ordering run in memory after the query, so the list
    /// order does not depend on database collation.
    /// </summary>
    private static async Task<List<NoteLedger>> NoteLedgersAsync(PrilarexDb db)
        => (await db.Accounts.AsNoTracking()
                .Where(a => a.Type == AccountType.Income || a.Type == AccountType.Expense)
                .ToListAsync())
            .Where(a => !NoNoteLedgers.Contains(a.Code))
            .OrderBy(a => a.Code, StringComparer.Ordinal)
            .Select(a => new NoteLedger(a.Code, a.Name))
            .ToList();

    /// <summary>
    /// Books a credit or debit note to a party, settling it against the party's outstanding bills
    /// when it lowers the balance. Manager+, and idempotent on the key.
    /// </summary>
    public virtual async Task<PostResult> PostNoteAsync(Session s, NoteRequest r)
    {
        string kind = r.Debit ? "Debit note" : "Credit note";
        RequireRole(s, UserRole.Manager, kind);
        await using PrilarexDb db = Dbs.Create();
        // The replay check runs after the role check but before any validation, so a retried key
        // returns the first result even if the request would now fail validation.
        PostResult? existing = await SalesService.ExistingAsync(db, r.IdempotencyKey);
        if (existing != null) return existing;
        decimal amount = Rounding.Money(r.Amount);
        if (amount <= 0) throw new PrilarexException("Enter an amount more than zero.", "Amount");

        // The ledger is checked against the same filtered list the picker shows, so a code outside
        // Income/Expense, or one on NoNoteLedgers, is rejected even if sent directly.
        List<NoteLedger> eligible = await NoteLedgersAsync(db);
        NoteLedger ledger = eligible.FirstOrDefault(l => l.Code == r.Ledger)
            ?? throw new PrilarexException($"Choose the ledger the {kind.ToLowerInvariant()} goes to (Ledger: Space or ↑ ↓ changes it).", "Ledger");
        string narration = Cut(r.Narration, NarrationMax);
        string reference = Cut(r.Reference, 40);
        CheckName(narration, "Narration");
        CheckName(reference, "Reference");

        // Everything from here to CommitAsync, including the document number, belongs to one
        // scope; an exception before commit leaves no number consumed and no partial voucher.
        await using PostingScope scope = await PostingScope.BeginAsync(db, s, Clock);
        Store store = await StoreAsync(db, s.StoreId);
        DateOnly date = await ResolveBusinessDateAsync(db, store, r.BusinessDate);
        Party party = await db.Parties.FindAsync(r.PartyId)
            ?? throw new PrilarexException("Party not found.", "Party");
        bool customer = party.Kind == PartyKind.Customer;
        string control = customer ? "1100" : "2000";
        // A debit note and a credit note push it opposite ways: one raises what the party owes, the
        // other lowers it.
        bool raises = r.Debit == customer;
        string fy = FinancialYear.For(date, store.FyStartMonth);
        (int number, string docNo, string series) = await scope.NextNumberAsync(r.Debit ? "DN" : "CN", fy);

        Document doc = new()
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId,
            Type = r.Debit ? DocType.DebitNote : DocType.CreditNote,
            Series = series, Fy = fy, Number = number, DocNo = docNo, BusinessDate = date,
            PostedAt = scope.Now, UserId = s.UserId,
            PartyId = party.Id, PartyName = party.Name, RefNo = reference, Total = amount,
            IdempotencyKey = r.IdempotencyKey, Narration = narration, Version = 1,
        };

        // Only a note that lowers the balance is allocated against bills; one that raises it is
        // left on account as a credit tender, so it becomes something still to be settled rather
        // than a settlement.
        if (raises)
        {
            // What the note adds to the balance is left on the party's account.
            doc.Tenders.Add(new Tender
            { Id = Guid.CreateVersion7(), DocumentId = doc.Id, Mode = TenderMode.Credit, Amount = amount, Tendered = amount, Verification = PaymentVerification.CashierConfirmed });
        }
        else
        {
            // Settle against what is still open, oldest first.
            decimal left = amount;
            // Bills come in the order OutstandingBillsAsync returns them. If the note exceeds
            // everything open, the surplus stays unallocated and still reduces the party balance
            // below. Example: ₹700 against open bills of ₹400 and ₹200 allocates 400 and 200 and
            // leaves ₹100 on account.
            foreach (OutstandingBill bill in await OutstandingBillsAsync(db, party.Id, date))
            {
                if (left <= 0) break;
                decimal take = Math.Min(left, bill.Outstanding);
                db.Allocations.Add(new Allocation { Id = Guid.CreateVersion7(), SourceDocId = doc.Id, TargetDocId = bill.DocId, Amount = take });
                left -= take;
            }
        }

        string line = $"{kind} {docNo} {(customer ? "to" : "from")} {party.Name}: {ledger.Name}";
        if (r.Debit)
            scope.Journal(doc, line, [
                new(control, party.Id, amount, 0),
                new(ledger.Code, null, 0, amount)]);
        else
            scope.Journal(doc, line, [
                new(ledger.Code, null, amount, 0),
                new(control, party.Id, 0, amount)]);
        // The balance moves by the full amount whatever was allocated, so allocations never add up
        // to more than this change.
        party.Balance += raises ? amount : -amount;
        party.UpdatedAt = scope.Now;
        db.Documents.Add(doc);
        scope.Audit(r.Debit ? "voucher.debitnote" : "voucher.creditnote", "Document", doc.Id,
            Plain(docNo, party.Name + " · " + ledger.Name, amount, "", s));
        scope.Emit("Document", doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        await scope.CommitAsync();
        return new PostResult(doc.Id, doc.DocNo, doc.Total, 0, WasDuplicate: false);
    }

    internal static string Plain(string docNo, string what, decimal amount, string mode, Session s)
        => $"{docNo} · {what} · ₹{Inv.Inr(amount)} · {(mode == "" ? "" : mode + " · ")}by {s.UserName}";

    /// <summary>
    /// Falls back to the code itself when Acc.All has no matching entry.
    /// </summary>
    private static string AccountName(string code)
        => Acc.All.FirstOrDefault(a => a.Code == code).Name ?? code;

    // ── Bills and settlements

    /// <summary>
    /// The bills of a party still to be settled, as of today in the shop's timezone. The balance on
    /// a party card says how much is owed in total; this is how the owner sees which bills it is
    /// made up of, and from there allocates a payment to the right one.
    /// </summary>
    public virtual async Task<IReadOnlyList<OutstandingBill>> OutstandingBillsAsync(Guid partyId)
    {
        await using PrilarexDb db = Dbs.Create();
        // Today is taken in the shop's timezone, not the server's, so a bill dated today is
        // included near midnight.
        return await OutstandingBillsAsync(db, partyId, FinancialYear.Today(Clock, await ShopTime.ZoneNameAsync(db)));
    }

    /// <summary>
    /// Indexing by partyId assumes the by-party lookup returns an entry for every party asked for,
    /// even one with no open bills.
    /// </summary>
    internal static async Task<List<OutstandingBill>> OutstandingBillsAsync(PrilarexDb db, Guid partyId, DateOnly today, bool asOn = false)
        => (await OutstandingBillsByPartyAsync(db, [partyId], today, asOn))[partyId];

    /// <summary>Records money received from a customer or paid to a supplier, split across bills if asked.</summary>
    public virtual async Task<PostResult> PostSettlementAsync(Session s, SettlementRequest r)
    {
        await using PrilarexDb db = Dbs.Create();
        // Unlike notes, the supplier-payment role check comes after the replay check, so replaying
        // an earlier payment does not need Manager.
        PostResult? existing = await SalesService.ExistingAsync(db, r.IdempotencyKey);
        if (existing != null) return existing;
        if (r.Amount <= 0) throw new PrilarexException("Enter an amount more than zero.", "Amount");
        if (r.Mode is TenderMode.Credit) throw new PrilarexException("Choose cash, UPI, card, bank or cheque.");
        await using PostingScope scope = await PostingScope.BeginAsync(db, s, Clock);

        Store store = await StoreAsync(db, s.StoreId);
        DateOnly date = await ResolveBusinessDateAsync(db, store, r.BusinessDate);
        Party party = await db.Parties.FindAsync(r.PartyId)
            ?? throw new PrilarexException("Party not found.");
        bool isReceipt = party.Kind == PartyKind.Customer;
        if (!isReceipt)
            RequireRole(s, UserRole.Manager, "Supplier payment");   // Paying a supplier is the guarded action
        string fy = FinancialYear.For(date, store.FyStartMonth);
        string stem = isReceipt ? "RC" : "PY";
        (int number, string docNo, string series) = await scope.NextNumberAsync(stem, fy);

        decimal amount = Rounding.Money(r.Amount);
        var doc = new Document
        {
            Id = Guid.CreateVersion7(),
            StoreId = s.StoreId, Type = isReceipt ? DocType.Receipt : DocType.Payment, Series = series, Fy = fy,
            Number = number, DocNo = docNo, BusinessDate = date, PostedAt = scope.Now,
            UserId = s.UserId, PartyId = party.Id, PartyName = party.Name, RefNo = r.Reference,
            Total = amount, IdempotencyKey = r.IdempotencyKey, Narration = r.Narration, Version = 1,
        };

        // The money goes to the party's bills — the ones the owner chose, or the oldest ones
        // still open if he named none.
        doc.Tenders.Add(new Tender
        {
            Id = Guid.CreateVersion7(), DocumentId = doc.Id, Mode = r.Mode, Amount = amount, Tendered = amount,
            Reference = r.Reference, Verification = PaymentVerification.CashierConfirmed,
        });
        // Bills are read as of the voucher's business date, not today, so a back-dated settlement
        // only sees bills open on that date.
        List<OutstandingBill> open = await OutstandingBillsAsync(db, party.Id, date);
        var plan = new List<(Guid Bill, decimal Amount)>();
        if (r.Allocations is { } chosen)
        {
            // One bill can appear twice in the request, so its amounts are summed before they are
            // checked against what is due on it.
            foreach (var group in chosen.Where(a => a.Amount > 0).GroupBy(a => a.BillId))
            {
                (Guid id, decimal amt) = (group.Key, group.Sum(x => x.Amount));
                OutstandingBill bill = open.FirstOrDefault(b => b.DocId == id)
                    ?? throw new PrilarexException("Selected bill is not outstanding.");
                if (amt > bill.Outstanding)
                    throw new PrilarexException($"{bill.DocNo}: only ₹{Inv.Inr(bill.Outstanding)} is due.");
                plan.Add((id, amt));
            }
            // The chosen allocations may total less than the amount; the rest stays unallocated
            // and still reduces the party balance.
            if (plan.Sum(p => p.Amount) > amount)
                throw new PrilarexException("Adjusted amount is more than the amount received.");
        }
        else
        {
            decimal left = amount;
            foreach (OutstandingBill bill in open)
            {
                if (left <= 0) break;
                decimal take = Math.Min(left, bill.Outstanding);
                plan.Add((bill.DocId, take));
                left -= take;
            }
        }
        foreach ((Guid bill, decimal amt) in plan)
            db.Allocations.Add(new Allocation
            {
                Id = Guid.CreateVersion7(), SourceDocId = doc.Id, TargetDocId = bill, Amount = amt,
            });

        // The tender mode picks the cash or bank ledger the money moves through.
        string account = Acc.ForTender(r.Mode);
        if (isReceipt)
        {
            scope.Journal(doc, $"Receipt {docNo} from {party.Name}", [
                new(account, null, amount, 0),
                new("1100", party.Id, 0, amount)]);
            // A receipt lowers what the customer owes, a payment lowers what the store owes; both
            // are a decrease of the same signed balance.
            party.Balance -= amount;
        }
        else
        {
            scope.Journal(doc, $"Payment {docNo} to {party.Name}", [
                new("2000", party.Id, amount, 0),
                new(account, null, 0, amount)]);
            party.Balance -= amount;   // The payable drops: the store owes less
        }
        party.UpdatedAt = scope.Now;
        db.Documents.Add(doc);
        scope.Audit(isReceipt ? "voucher.receipt" : "voucher.payment", "Document", doc.Id,
            Plain(docNo, party.Name, amount, TenderNames.Name(r.Mode), s));
        scope.Emit("Document", doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        await scope.CommitAsync();
        return new PostResult(doc.Id, doc.DocNo, amount, 0, WasDuplicate: false);
    }

    // ── Expense

    /// <summary>Records money spent on an expense head, paid in cash, UPI, card or bank.</summary>
    public virtual async Task<PostResult> PostExpenseAsync(Session s, ExpenseRequest r)
    {
        await using PrilarexDb db = Dbs.Create();
        PostResult? existing = await SalesService.ExistingAsync(db, r.IdempotencyKey);
        if (existing != null) return existing;
        if (r.Amount <= 0) throw new PrilarexException("Enter an amount more than zero.", "Amount");
        if (r.Mode is TenderMode.Credit or TenderMode.Cheque)
            throw new PrilarexException("Choose cash, UPI, card or bank.");
        if (string.IsNullOrWhiteSpace(r.Head))
            throw new PrilarexException("Pick the expense head: what the money was spent on.", "Head");

        // Cash expenses are open to any role; other modes need Manager. A cash expense by someone
        // below Manager is still saved, with an extra review audit below.
        if (r.Mode is not TenderMode.Cash)
            RequireRole(s, UserRole.Manager, "Expense paid by bank/UPI/card");

        // Where the expense lands: the ledger the head posts to, or the default expense ledger
        // for a head without one.
        string expenseAccount = "6000";
        // A ledger code that no longer exists or is no longer an expense ledger is refused rather
        // than silently falling back to 6000, so the head is picked again.
        if (r.LedgerCode is { Length: > 0 } lc)
        {
            Account? head = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Code == lc);
            if (head == null || head.Type != AccountType.Expense)
                throw new PrilarexException("That expense head is not an expense ledger any more. Pick the head again.", "Head");
            expenseAccount = head.Code;
        }

        await using PostingScope scope = await PostingScope.BeginAsync(db, s, Clock);
        Store store = await StoreAsync(db, s.StoreId);
        DateOnly date = await ResolveBusinessDateAsync(db, store, r.BusinessDate);
        string fy = FinancialYear.For(date, store.FyStartMonth);
        (int number, string docNo, string series) = await scope.NextNumberAsync("EX", fy);
        decimal amount = Rounding.Money(r.Amount);
        // The trimmed head is what the document and journal show; the audit lines below use the
        // untrimmed text.
        string head_ = r.Head.Trim();
        var doc = new Document
        {
            Id = Guid.CreateVersion7(),
            StoreId = s.StoreId, Type = DocType.Expense, Series = series, Fy = fy, Number = number, DocNo = docNo,
            BusinessDate = date, PostedAt = scope.Now, UserId = s.UserId, PartyName = head_,
            ExpenseHead = r.LedgerCode is { Length: > 0 } ? db.Fit<Document>(nameof(Document.ExpenseHead), head_)! : head_,
            Total = amount, Narration = r.Narration, IdempotencyKey = r.IdempotencyKey, Version = 1,
        };

        doc.Tenders.Add(new Tender
        {
            Id = Guid.CreateVersion7(), DocumentId = doc.Id, Mode = r.Mode,
            Amount = amount, Tendered = amount, Verification = PaymentVerification.CashierConfirmed,
        });
        scope.Journal(doc, $"Expense: {head_}",
        [
            new(expenseAccount, null, amount, 0),
            new(Acc.ForTender(r.Mode), null, 0, amount),
        ]);
        db.Documents.Add(doc);
        scope.Audit("voucher.expense", "Document", doc.Id, Plain(docNo, r.Head, amount, TenderNames.Name(r.Mode), s));
        // This second audit row is written in the same scope, so it exists only if the expense
        // commits.
        if (!s.IsAtLeast(UserRole.Manager))
            scope.Audit(
                ExpenseReviewAction,
                "Document", doc.Id,
                $"{s.UserName} paid ₹{Inv.Inr(amount)} in {TenderNames.Name(r.Mode)} for {r.Head} ({docNo}): saved, for the owner to review.");
        scope.Emit("Document", doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        await scope.CommitAsync();
        return new PostResult(doc.Id, doc.DocNo, amount, 0, WasDuplicate: false);
    }

    // ── Contra: move cash between your own cash and bank accounts

    /// <summary>Moves money between two of the store's own cash and bank accounts. Manager+.</summary>
    /// <param name="date">The date to record the transfer on, or null for the current business date.</param>
    public virtual async Task<PostResult> PostContraAsync(
        Session s, string idempotencyKey, string fromAcc, string toAcc, decimal amount, string narration, DateOnly? date = null)
    {
        RequireRole(s, UserRole.Manager, "Cash/bank transfer");
        await using PrilarexDb db = Dbs.Create();
        // Both ends must be cash/bank ledgers and different; a transfer to itself would post a
        // debit and credit that cancel.
        HashSet<string> ok = await LedgerService.CashBankCodesAsync(db);
        if (!ok.Contains(fromAcc) || !ok.Contains(toAcc) || fromAcc == toAcc)
            throw new PrilarexException("Choose two different cash/bank accounts.");
        // The amount is checked before rounding; a positive amount that rounds to zero is not
        // rejected here.
        if (amount <= 0) throw new PrilarexException("Enter an amount more than zero.", "Amount");
        // Here the replay check comes after account validation, so a retry fails if an account has
        // stopped being cash/bank since the first post.
        PostResult? existing = await SalesService.ExistingAsync(db, idempotencyKey);
        if (existing != null) return existing;
        await using PostingScope scope = await PostingScope.BeginAsync(db, s, Clock);
        Store store = await StoreAsync(db, s.StoreId);
        DateOnly when = await ResolveBusinessDateAsync(db, store, date);
        string fy = FinancialYear.For(when, store.FyStartMonth);
        (int number, string docNo, string series) = await scope.NextNumberAsync("CT", fy);
        var doc = new Document
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId, Type = DocType.Contra, Series = series,
            Fy = fy, Number = number, DocNo = docNo, BusinessDate = when, PostedAt = scope.Now,
            UserId = s.UserId, PartyName = $"{fromAcc}→{toAcc}", Total = Rounding.Money(amount),
            Narration = narration, IdempotencyKey = idempotencyKey, Version = 1,
        };
        // Money lands in toAcc as a debit and leaves fromAcc as a credit.
        scope.Journal(doc, narration == "" ? "Contra" : narration,
        [
            new(toAcc, null, doc.Total, 0),
            new(fromAcc, null, 0, doc.Total),
        ]);
        db.Documents.Add(doc);
        // Names are read from the database first and fall back to the static Acc list, then to the
        // code.
        Dictionary<string, string> names =
            await db.Accounts.AsNoTracking().Where(a => a.Code == fromAcc || a.Code == toAcc)
                .ToDictionaryAsync(a => a.Code, a => a.Name);
        scope.Audit("voucher.contra", "Document", doc.Id,
            Plain(docNo, $"{names.GetValueOrDefault(fromAcc, AccountName(fromAcc))} → {names.GetValueOrDefault(toAcc, AccountName(toAcc))}", doc.Total, "", s));
        scope.Emit("Document", doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        await scope.CommitAsync();
        return new PostResult(doc.Id, doc.DocNo, doc.Total, 0, false);
    }
}
