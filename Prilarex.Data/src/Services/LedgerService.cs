using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// The ledgers and their groups: the group tree, every ledger with its live Dr/Cr balance read off the
/// journal, the lists the voucher screens choose from, and adding, changing and deleting a ledger or a
/// group. Balances are worked out when asked for, nothing stored, so a new voucher shows at once.
/// </summary>
public class LedgerService : ServiceBase
{
    public LedgerService(DbFactory dbs, IClock clock) : base(dbs, clock) { }

    /// <summary>The groups whose ledgers hold the shop's money: cash in hand, bank accounts and bank
    /// overdrafts, with everything filed under them.</summary>
    static readonly string[] MoneyGroups = [Grp.CashInHand, Grp.BankAccounts, Grp.BankOd];

    /// <summary>The control ledgers of customers and suppliers. A line on them needs a party, so they
    /// are reached through the party lists, never picked as a plain ledger.</summary>
    static readonly string[] PartyLedgers = [Acc.Receivables, Acc.Payables];

    /// <summary>A balance the way the books show it: the amount with Dr for a debit balance and Cr for
    /// a credit one, and 0.00 for a ledger that stands at nothing.</summary>
    public static string DrCr(decimal balance) => balance == 0 ? "0.00"
        : $"{Inv.Inr(Math.Abs(balance))} {(balance > 0 ? "Dr" : "Cr")}";

    /// <summary>The primary group a group is filed under: its parents are walked up to the one that
    /// has none.</summary>
    public static AccountGroup Root(IReadOnlyList<AccountGroup> groups, AccountGroup group)
    {
        var at = group;
        var seen = new HashSet<Guid> { at.Id };
        // A parent that is not in the list ends the walk where it is, and the seen set stops a
        // parent chain that loops back on itself.
        while (at.ParentId is { } up && groups.FirstOrDefault(g => g.Id == up) is { } parent && seen.Add(parent.Id))
            at = parent;
        return at;
    }

    /// <summary>The group itself and every group filed anywhere under it.</summary>
    public static HashSet<Guid> Subtree(IReadOnlyList<AccountGroup> groups, Guid id)
    {
        var tree = new HashSet<Guid> { id };
        var next = new Queue<Guid>(tree);
        // Each group is taken in once, so a parent chain that loops back cannot run forever.
        while (next.TryDequeue(out var at))
            foreach (var child in groups.Where(g => g.ParentId == at))
                if (tree.Add(child.Id)) next.Enqueue(child.Id);
        return tree;
    }

    /// <summary>The codes of the ledgers that hold money - cash, bank and bank overdraft, and any the
    /// shop has filed under them - the ones a contra may move money between.</summary>
    public static async Task<HashSet<string>> CashBankCodesAsync(PrilarexDb db)
    {
        var chart = await ChartAsync(db);
        return chart.Accounts.Where(chart.IsMoney).Select(a => a.Code).ToHashSet();
    }

    /// <summary>Every group in tree order: each primary group, then what is filed under it, depth
    /// first, with the number of ledgers filed directly in it.</summary>
    public virtual async Task<IReadOnlyList<GroupRow>> GroupsAsync()
    {
        await using var db = Dbs.Create();
        var chart = await ChartAsync(db);
        var rows = new List<GroupRow>();
        var done = new HashSet<Guid>();
        void Add(AccountGroup g, int depth)
        {
            // A group reached twice (a parent chain that loops) is listed once.
            if (!done.Add(g.Id)) return;
            var under = g.ParentId is { } p ? chart.Groups.FirstOrDefault(x => x.Id == p)?.Name ?? "" : "";
            rows.Add(new GroupRow(g.Id, g.Code, g.Name, g.ParentId, under, g.Nature, g.Direct, g.IsSystem, depth,
                chart.Accounts.Count(a => chart.GroupOf(a)?.Id == g.Id)));
            foreach (var child in Ordered(chart.Groups.Where(x => x.ParentId == g.Id))) Add(child, depth + 1);
        }
        // A group whose parent is no longer there is shown at the top rather than lost.
        foreach (var g in Ordered(chart.Groups.Where(x => x.ParentId is not { } p || chart.Groups.All(y => y.Id != p))))
            Add(g, 0);
        return rows;
    }

    /// <summary>Ledgers by name, with their balances. <paramref name="search"/> finds the text in the
    /// name, alias or code; <paramref name="groups"/>, when any are given, keeps the ledgers filed in
    /// them or anywhere under them.</summary>
    public virtual async Task<IReadOnlyList<LedgerRow>> LedgersAsync(string? search, IReadOnlyList<Guid> groups)
    {
        await using var db = Dbs.Create();
        var chart = await ChartAsync(db);
        var text = (search ?? "").Trim();
        var within = groups.SelectMany(g => Subtree(chart.Groups, g)).ToHashSet();
        var found = chart.Accounts.Where(a => Listed(a)
            && (text == "" || Has(a, text))
            && (within.Count == 0 || chart.GroupOf(a) is { } g && within.Contains(g.Id)));
        return await RowsAsync(db, chart, found);
    }

    /// <summary>One ledger with its balance, or null when there is none with this id.</summary>
    public virtual async Task<LedgerRow?> LedgerAsync(Guid id)
    {
        await using var db = Dbs.Create();
        var chart = await ChartAsync(db);
        var rows = await RowsAsync(db, chart, chart.Accounts.Where(a => a.Id == id));
        return rows.FirstOrDefault();
    }

    /// <summary>The ledgers an expense can be booked to: the expense ledgers, less the ones only the
    /// program posts to (cost of goods, stock loss and the like).</summary>
    public virtual async Task<IReadOnlyList<LedgerRow>> ExpenseLedgersAsync()
    {
        await using var db = Dbs.Create();
        var chart = await ChartAsync(db);
        return await RowsAsync(db, chart, chart.Accounts.Where(a =>
            a.Type == AccountType.Expense && !AccountsService.NoNoteLedgers.Contains(a.Code)));
    }

    /// <summary>The ledgers that hold money - cash, bank, UPI and card settlements, overdrafts - in code
    /// order, so the seeded cash and bank accounts come first.</summary>
    public virtual async Task<IReadOnlyList<LedgerRow>> CashBankLedgersAsync()
    {
        await using var db = Dbs.Create();
        var chart = await ChartAsync(db);
        var rows = await RowsAsync(db, chart, chart.Accounts.Where(chart.IsMoney));
        return rows.OrderBy(r => r.Code, StringComparer.Ordinal).ToList();
    }

    /// <summary>The ledgers a journal voucher may name: every ledger but the money ledgers, which take
    /// a receipt, payment or contra, and the customer and supplier controls, whose lines need a party.</summary>
    public virtual async Task<IReadOnlyList<LedgerRow>> JournalLedgersAsync()
    {
        await using var db = Dbs.Create();
        var chart = await ChartAsync(db);
        return await RowsAsync(db, chart, chart.Accounts.Where(a =>
            Listed(a) && !chart.IsMoney(a) && !PartyLedgers.Contains(a.Code)));
    }

    /// <summary>The ledgers a receipt or payment can be from or to besides a party, matching the typed
    /// text: the same ledgers a journal may name, at most <paramref name="take"/> of them.</summary>
    public virtual async Task<IReadOnlyList<LedgerRow>> VoucherLedgersAsync(string text, int take)
    {
        await using var db = Dbs.Create();
        var chart = await ChartAsync(db);
        var typed = text.Trim();
        var found = chart.Accounts.Where(a => Listed(a) && !chart.IsMoney(a) && !PartyLedgers.Contains(a.Code)
                && Has(a, typed))
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).Take(take);
        return await RowsAsync(db, chart, found);
    }

    /// <summary>
    /// Posts a voucher on the ledgers the voucher screens list: a receipt credits the ledger and
    /// debits the cash or bank account the money came into, a payment debits the ledger and credits
    /// the account it went out of, and a journal debits <c>LedgerCode</c> and credits
    /// <c>CreditCode</c> with no money moving. Idempotent on the key, like every voucher.
    /// </summary>
    public virtual async Task<PostResult> PostVoucherAsync(Session s, LedgerVoucherRequest r)
    {
        var journal = r.Type == LedgerVoucherType.Journal;
        // The journal screen lists its ledgers to the owner alone. A receipt or payment on a ledger is
        // open to anyone, and money paid out by bank, UPI or card needs a manager, as an expense does.
        if (journal) RequireRole(s, UserRole.Owner, "Journal voucher");
        else if (r.Type == LedgerVoucherType.Payment && r.Mode is not TenderMode.Cash)
            RequireRole(s, UserRole.Manager, "Payment by bank/UPI/card");
        await using var db = Dbs.Create();
        // As with notes, a retried key returns the first result even if the request would now fail.
        if (await SalesService.ExistingAsync(db, r.IdempotencyKey) is { } existing) return existing;
        var amount = Rounding.Money(r.Amount);
        if (amount <= 0) throw new PrilarexException("Enter an amount more than zero.", "Amount");
        if (!journal && r.Mode is TenderMode.Credit or TenderMode.Cheque)
            throw new PrilarexException("Choose cash, UPI, card or bank.", "Mode");
        var narration = AccountsService.Cut(r.Narration, AccountsService.NarrationMax);
        var reference = AccountsService.Cut(r.Reference, 40);
        CheckName(narration, "Narration");
        CheckName(reference, "Reference");

        // The ledger side is held to the lists the screens offer, so a code sent directly cannot put
        // a line on a money ledger or on a customer or supplier control without its party.
        var chart = await ChartAsync(db);
        Account? Offered(string code) => chart.Accounts.FirstOrDefault(a => a.Code == code.Trim()
            && Listed(a) && !chart.IsMoney(a) && !PartyLedgers.Contains(a.Code));
        var ledger = Offered(r.LedgerCode) ?? throw (journal
            ? new PrilarexException("Choose the ledger to debit.", "DebitLedger")
            : new PrilarexException("Choose the ledger the money is " + (r.Type == LedgerVoucherType.Receipt ? "received from." : "paid to."), "Ledger"));
        Account other;
        if (journal)
        {
            other = Offered(r.CreditCode) ?? throw new PrilarexException("Choose the ledger to credit.", "CreditLedger");
            // One ledger on both sides would post a debit and a credit that cancel.
            if (other.Id == ledger.Id)
                throw new PrilarexException("Choose two different ledgers: one to debit, one to credit.", "CreditLedger");
        }
        else
        {
            // No account named means the mode's own account, as a party's receipt or payment takes.
            var code = r.CashOrBankCode.Trim() is { Length: > 0 } named ? named : Acc.ForTender(r.Mode);
            other = chart.Accounts.FirstOrDefault(a => a.Code == code && chart.IsMoney(a))
                ?? throw new PrilarexException("Choose the cash or bank account the money goes through.", "MoneyAccount");
        }

        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var store = await StoreAsync(db, s.StoreId);
        var date = await ResolveBusinessDateAsync(db, store, r.BusinessDate);
        var fy = FinancialYear.For(date, store.FyStartMonth);
        var (number, docNo, series) = await scope.NextNumberAsync(
            r.Type switch { LedgerVoucherType.Receipt => "RC", LedgerVoucherType.Payment => "PY", _ => "JV" }, fy);
        var doc = new Document
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId,
            Type = r.Type switch { LedgerVoucherType.Receipt => DocType.Receipt, LedgerVoucherType.Payment => DocType.Payment, _ => DocType.Journal },
            Series = series, Fy = fy, Number = number, DocNo = docNo, BusinessDate = date, PostedAt = scope.Now,
            UserId = s.UserId, PartyName = db.Fit<Document>(nameof(Document.PartyName), journal ? $"{ledger.Name} → {other.Name}" : ledger.Name),
            RefNo = reference, Total = amount, Narration = narration, IdempotencyKey = r.IdempotencyKey, Version = 1,
        };
        // Only a receipt or payment moves the drawer or the bank; a journal is book to book.
        if (!journal)
            doc.Tenders.Add(new Tender
            {
                Id = Guid.CreateVersion7(), DocumentId = doc.Id, Mode = r.Mode, Amount = amount, Tendered = amount,
                Reference = reference, Verification = PaymentVerification.CashierConfirmed,
            });
        switch (r.Type)
        {
            case LedgerVoucherType.Receipt:
                scope.Journal(doc, $"Receipt {docNo} from {ledger.Name}", [(other.Code, null, amount, 0m), (ledger.Code, null, 0m, amount)]);
                break;
            case LedgerVoucherType.Payment:
                scope.Journal(doc, $"Payment {docNo} to {ledger.Name}", [(ledger.Code, null, amount, 0m), (other.Code, null, 0m, amount)]);
                break;
            default:
                scope.Journal(doc, $"Journal {docNo}: {ledger.Name} Dr, {other.Name} Cr", [(ledger.Code, null, amount, 0m), (other.Code, null, 0m, amount)]);
                break;
        }
        db.Documents.Add(doc);
        scope.Audit(r.Type switch { LedgerVoucherType.Receipt => "voucher.receipt", LedgerVoucherType.Payment => "voucher.payment", _ => "voucher.journal" },
            nameof(Document), doc.Id,
            AccountsService.Plain(docNo, journal ? $"{ledger.Name} → {other.Name}" : ledger.Name, amount, journal ? "" : TenderNames.Name(r.Mode), s));
        scope.Emit(nameof(Document), doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        await scope.CommitAsync();
        return new PostResult(doc.Id, doc.DocNo, amount, 0, WasDuplicate: false);
    }

    /// <summary>
    /// Adds a ledger under its group, or changes an existing one's name, alias and bank details. A new
    /// ledger's opening balance (positive Dr, negative Cr) is posted against the opening balance
    /// difference, as every opening is; a save repeated with the same key after an opening finds the
    /// ledger it made instead of making a second one.
    /// </summary>
    public virtual async Task<LedgerRow> SaveLedgerAsync(Session s, LedgerEdit e)
    {
        RequireRole(s, UserRole.Manager, "Ledgers");
        // The opening is money in the books, held to the same role as every other opening.
        if (e.Id is null && e.Opening != 0) RequireRole(s, UserRole.Owner, "Opening balance");
        var name = e.Name.Trim();
        var alias = e.Alias.Trim();
        if (name == "") throw new PrilarexException("Enter the ledger name.", "Name");
        CheckName(name, "Name");
        CheckName(alias, "Alias");
        await using var db = Dbs.Create();
        if (db.TooLong<Account>(nameof(Account.Name), name) is { } longName) throw new PrilarexException(longName, "Name");
        if (db.TooLong<Account>(nameof(Account.Alias), alias) is { } longAlias) throw new PrilarexException(longAlias, "Alias");
        var bankNo = e.BankAccountNo.Trim();
        var ifsc = e.Ifsc.Trim().ToUpperInvariant();
        var branch = e.BankBranch.Trim();
        foreach (var (field, value) in new[] { (nameof(Account.BankAccountNo), bankNo), (nameof(Account.Ifsc), ifsc), (nameof(Account.BankBranch), branch) })
            if (db.TooLong<Account>(field, value) is { } longBank) throw new PrilarexException(longBank, field);

        // A repeated save of a new ledger with an opening finds the opening it posted the first time:
        // the opening document carries the key, and the ledger's code is its reference.
        if (e.Id is null && e.Opening != 0 && await SalesService.ExistingAsync(db, e.IdempotencyKey) is { } posted)
        {
            var code = await db.Documents.AsNoTracking().Where(d => d.Id == posted.DocumentId).Select(d => d.RefNo).FirstAsync();
            var made = await db.Accounts.AsNoTracking().Where(a => a.Code == code).Select(a => a.Id).FirstAsync();
            return (await LedgerAsync(made))!;
        }

        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        // Ledger names are compared without case, the way they are typed into a voucher.
        var lower = name.ToLower();
        if (await db.Accounts.AnyAsync(a => a.Name.ToLower() == lower && a.Id != e.Id))
            throw new PrilarexException($"A ledger named {name} is already saved.", "Name");

        Account acc;
        if (e.Id is { } id)
        {
            acc = await db.Accounts.FindAsync(id) ?? throw new PrilarexException("That ledger is no longer in the list.");
        }
        else
        {
            var group = await db.AccountGroups.FindAsync(e.GroupId)
                ?? throw new PrilarexException("Choose the group it is under.", "Group");
            var newId = Guid.CreateVersion7();
            acc = new Account
            {
                Id = newId,
                // The shop's own ledgers get a code the chart never uses, so a later seeded system
                // code cannot land on one; the tail of the id keeps two computers from making the same.
                Code = "L-" + newId.ToString("N")[^8..].ToUpperInvariant(),
                Type = group.Nature, GroupId = group.Id,
            };
            db.Accounts.Add(acc);
        }
        acc.Name = name;
        acc.Alias = alias;
        acc.BankAccountNo = bankNo;
        acc.Ifsc = ifsc;
        acc.BankBranch = branch;
        // Saved now, inside the transaction, so the opening's snapshot below can read the code.
        await db.SaveChangesAsync();
        scope.Audit(e.Id is null ? "ledger.create" : "ledger.update", nameof(Account), acc.Id, $"{acc.Code} {acc.Name}");

        if (e.Id is null && e.Opening != 0)
        {
            var store = await StoreAsync(db, s.StoreId);
            var date = await ResolveBusinessDateAsync(db, store, null);
            var fy = FinancialYear.For(date, store.FyStartMonth);
            var (number, docNo, series) = await scope.NextNumberAsync("OPA", fy);
            var opening = Rounding.Money(e.Opening);
            var doc = new Document
            {
                Id = Guid.CreateVersion7(), StoreId = s.StoreId, Type = DocType.Opening, Series = series,
                Fy = fy, Number = number, DocNo = docNo, BusinessDate = date, PostedAt = scope.Now,
                UserId = s.UserId, PartyName = acc.Name, RefNo = acc.Code, Narration = "Opening account balance",
                Total = opening, IdempotencyKey = e.IdempotencyKey, Version = 1
            };
            // The scope read the chart before this ledger existed.
            scope.Know(acc.Code, acc.Id);
            scope.Journal(doc, "Opening balance", [(acc.Code, null, opening, 0m), (Acc.OpeningBalanceEquity, null, 0m, opening)]);
            db.Documents.Add(doc);
            scope.Audit("opening.account", nameof(Document), doc.Id, $"{docNo} {acc.Name} {DrCr(opening)}");
            scope.Emit(nameof(Document), doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        }
        await scope.CommitAsync();
        return (await LedgerAsync(acc.Id))!;
    }

    /// <summary>Deletes a ledger the shop made that has never had an entry.</summary>
    public virtual async Task DeleteLedgerAsync(Session s, Guid id)
    {
        RequireRole(s, UserRole.Manager, "Ledgers");
        await using var db = Dbs.Create();
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var acc = await db.Accounts.FindAsync(id) ?? throw new PrilarexException("That ledger is no longer in the list.");
        if (acc.IsSystem)
            throw new PrilarexException($"{acc.Name} is one of the program's own ledgers and cannot be deleted.");
        if (await db.JournalLines.AnyAsync(l => l.AccountId == id))
            throw new PrilarexException($"{acc.Name} has entries, so it cannot be deleted.");
        db.Accounts.Remove(acc);
        scope.Audit("ledger.delete", nameof(Account), acc.Id, $"{acc.Code} {acc.Name}");
        await scope.CommitAsync();
    }

    /// <summary>Adds a group under <paramref name="parentId"/>, or renames and moves an existing one;
    /// returns its id. A group takes its parent's nature, so it lands on the same side of the
    /// statements.</summary>
    public virtual async Task<Guid> SaveGroupAsync(Session s, Guid? id, string name, Guid parentId)
    {
        RequireRole(s, UserRole.Manager, "Groups");
        var text = name.Trim();
        if (text == "") throw new PrilarexException("Enter the group name.", "Name");
        CheckName(text, "Name");
        await using var db = Dbs.Create();
        if (db.TooLong<AccountGroup>(nameof(AccountGroup.Name), text) is { } longName) throw new PrilarexException(longName, "Name");
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var groups = await db.AccountGroups.ToListAsync();
        var parent = groups.FirstOrDefault(g => g.Id == parentId)
            ?? throw new PrilarexException("Choose the group it is under.", "Group");
        if (groups.Any(g => g.Id != id && string.Equals(g.Name, text, StringComparison.OrdinalIgnoreCase)))
            throw new PrilarexException($"A group named {text} is already saved.", "Name");

        AccountGroup row;
        if (id is { } have)
        {
            row = groups.FirstOrDefault(g => g.Id == have) ?? throw new PrilarexException("That group is no longer in the list.");
            // A group under itself, or under one of its own sub-groups, would leave the tree with no
            // way back to a primary group.
            if (Subtree(groups, row.Id).Contains(parent.Id))
                throw new PrilarexException("A group cannot be under itself or one of its own sub-groups.", "Group");
            // The program's own groups keep their place: the statements and the seed find them there.
            if (row.IsSystem && row.ParentId != parent.Id)
                throw new PrilarexException($"{row.Name} is one of the program's own groups; it stays where it is.", "Group");
        }
        else
        {
            var newId = Guid.CreateVersion7();
            row = new AccountGroup
            {
                Id = newId,
                // As with ledgers, a code of the shop's own that no seeded group can take.
                Code = "U-" + newId.ToString("N")[^8..].ToUpperInvariant(),
                // After its new siblings, in the chart's order.
                Sort = groups.Where(g => g.ParentId == parent.Id).Select(g => g.Sort).DefaultIfEmpty(0).Max() + 10,
            };
            db.AccountGroups.Add(row);
        }
        row.Name = text;
        row.ParentId = parent.Id;
        row.Nature = parent.Nature;
        row.Direct = parent.Direct;
        scope.Audit(id is null ? "group.create" : "group.update", nameof(AccountGroup), row.Id, $"{row.Name} under {parent.Name}");
        await scope.CommitAsync();
        return row.Id;
    }

    /// <summary>Deletes a group the shop made, once nothing is filed under it.</summary>
    public virtual async Task DeleteGroupAsync(Session s, Guid id)
    {
        RequireRole(s, UserRole.Manager, "Groups");
        await using var db = Dbs.Create();
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var row = await db.AccountGroups.FindAsync(id) ?? throw new PrilarexException("That group is no longer in the list.");
        if (row.IsSystem)
            throw new PrilarexException($"{row.Name} is one of the program's own groups and cannot be deleted.");
        if (await db.AccountGroups.AnyAsync(g => g.ParentId == id))
            throw new PrilarexException($"{row.Name} has groups under it. Move or delete them first.");
        if (await db.Accounts.AnyAsync(a => a.GroupId == id))
            throw new PrilarexException($"{row.Name} has ledgers under it. Move or delete them first.");
        db.AccountGroups.Remove(row);
        scope.Audit("group.delete", nameof(AccountGroup), row.Id, row.Name);
        await scope.CommitAsync();
    }

    /// <summary>Chart order: by the saved sort, then by name.</summary>
    static IEnumerable<AccountGroup> Ordered(IEnumerable<AccountGroup> groups) =>
        groups.OrderBy(g => g.Sort).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>The opening balance difference only balances the openings; like the statements, the
    /// ledger lists leave it out.</summary>
    static bool Listed(Account a) => a.Code != Acc.OpeningBalanceEquity;

    /// <summary>Whether the typed text is in the ledger's name, alias or code, whatever the case.</summary>
    static bool Has(Account a, string text) =>
        a.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
        || a.Alias.Contains(text, StringComparison.OrdinalIgnoreCase)
        || a.Code.Contains(text, StringComparison.OrdinalIgnoreCase);

    /// <summary>The rows of these ledgers, by name, with the balance of every entry and the part of it
    /// that came from openings.</summary>
    static async Task<List<LedgerRow>> RowsAsync(PrilarexDb db, Chart chart, IEnumerable<Account> accounts)
    {
        var list = accounts.ToList();
        if (list.Count == 0) return [];
        // One ledger is asked for alone, so its balance is read without the rest of the books.
        Guid? one = list.Count == 1 ? list[0].Id : null;
        var balance = await Books.NetAsync(db, null, null, account: one);
        var opening = await Books.NetAsync(db, null, null, openingOnly: true, account: one);
        return list.Select(a =>
            {
                var g = chart.GroupOf(a);
                return new LedgerRow(a.Id, a.Code, a.Name, a.Alias, g?.Id, g?.Name ?? "", a.Type, a.IsSystem,
                    balance.GetValueOrDefault(a.Id), opening.GetValueOrDefault(a.Id), a.BankAccountNo, a.Ifsc, a.BankBranch);
            })
            .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The groups and ledgers, read once, with the group each ledger stands in.</summary>
    static async Task<Chart> ChartAsync(PrilarexDb db) =>
        new(await db.AccountGroups.AsNoTracking().ToListAsync(), await db.Accounts.AsNoTracking().ToListAsync());

    /// <summary>The chart as read: a ledger with no group, or one whose group is gone, stands where the
    /// chart seed would put it - a system ledger by the seed map, any other by its type.</summary>
    sealed class Chart(List<AccountGroup> groups, List<Account> accounts)
    {
        public List<AccountGroup> Groups { get; } = groups;
        public List<Account> Accounts { get; } = accounts;
        readonly HashSet<Guid> money = MoneyGroups
            .SelectMany(code => groups.Where(g => g.Code == code).Select(g => Subtree(groups, g.Id)))
            .SelectMany(t => t).ToHashSet();

        public AccountGroup? GroupOf(Account a)
        {
            if (a.GroupId is { } id && Groups.FirstOrDefault(g => g.Id == id) is { } g) return g;
            var code = a.IsSystem && Grp.SystemLedgers.TryGetValue(a.Code, out var named) ? named : Grp.DefaultFor(a.Type);
            return Groups.FirstOrDefault(x => x.Code == code);
        }

        /// <summary>Whether the ledger stands in a money group or anywhere under one.</summary>
        public bool IsMoney(Account a) => GroupOf(a) is { } g && money.Contains(g.Id);
    }
}


/// <summary>
/// A Tally ledger row: the account together with its live Dr/Cr balance.
/// <c>Balance</c> is positive for a debit balance, negative for a credit balance
/// (or bank overdraft); <see cref="BalanceDrCr"/> is the display form.
/// </summary>
public sealed record LedgerRow(Guid Id, string Code, string Name, string Alias,
    Guid? GroupId, string Group, AccountType Type, bool IsSystem,
    decimal Balance, decimal Opening, string BankAccountNo = "", string Ifsc = "", string BankBranch = "")
{
    /// <summary>
    /// Opening is formatted through the same DrCr helper as Balance, so it follows the same sign
    /// rule: positive means debit, negative means credit.
    /// </summary>
    public string BalanceDrCr => LedgerService.DrCr(Balance);
    public string OpeningDrCr => LedgerService.DrCr(Opening);
}

/// <summary>
/// Edit payload for a ledger. A null <see cref="Id"/> creates a new ledger;
/// otherwise the ledger with that id is updated.
/// </summary>
public sealed record LedgerEdit
{
    public string IdempotencyKey { get; init; } = "";
    public Guid? Id { get; init; }
    public string Name { get; init; } = "";
    public string Alias { get; init; } = "";
    /// <summary>The group the ledger sits under (create only).</summary>
    public Guid GroupId { get; init; }
    /// <summary>The opening Dr/Cr balance (create only).</summary>
    public decimal Opening { get; init; }
    /// <summary>
    /// The bank details default to empty strings rather than null, so callers fill them in only
    /// when they have bank details to give.
    /// </summary>
    public string BankAccountNo { get; init; } = "";
    public string Ifsc { get; init; } = "";
    public string BankBranch { get; init; } = "";
}

/// <summary>
/// Build a Tally-style voucher. <c>LedgerCode</c> is the ledger being entered and
/// <c>CreditCode</c> the account to credit. The tendered <c>Mode</c> together with
/// <c>CashOrBankCode</c> picks the cash or bank leg.
/// </summary>
public sealed record LedgerVoucherRequest
{
    public string IdempotencyKey { get; init; } = "";
    /// <summary>
    /// Type and Mode are enums, so an unset request carries each enum's default member rather than
    /// null.
    /// </summary>
    public LedgerVoucherType Type { get; init; }
    public string LedgerCode { get; init; } = "";
    public string CreditCode { get; init; } = "";
    public decimal Amount { get; init; }
    /// <summary>
    /// Mode is read together with CashOrBankCode to choose the cash or bank leg, so set the two
    /// consistently.
    /// </summary>
    public TenderMode Mode { get; init; }
    public string CashOrBankCode { get; init; } = "";
    public string Reference { get; init; } = "";
    public string Narration { get; init; } = "";
    public DateOnly? BusinessDate { get; init; }
}
