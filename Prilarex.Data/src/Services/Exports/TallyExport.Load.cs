/*
 * Builds the lookup tables and unique Tally names that the export later reads, then works out the
 * opening balances for the period. LoadAsync reads the store, renames, accounts, groups, revision
 * history, parties and products, and names groups, ledgers, parties and stock items, checking each
 * against a case-insensitive set of names already taken. OpeningsAsync sums journal lines and
 * saleable stock movements dated before the period onto those ledgers and items. It indexes
 * _accounts and looks up _ledgers, so LoadAsync must run first.
 */
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services.Exports;

internal sealed partial class TallyExport
{
    private async Task LoadAsync(CancellationToken ct)
    {
        await using var db = _svc.Dbs.Create();

        // FirstAsync throws if there is no store row, so the export cannot start without one.
        _store = await db.Stores.AsNoTracking().FirstAsync(ct);
        _shopState = TallyBooks.StateName(_store.StateCode);

        // A later rename for the same old name overwrites an earlier one.
        foreach (var (oldName, newName) in await TallyBooks.LoadRenamesAsync(db))
            _renames[oldName] = newName;

        var accounts = await db.Accounts.AsNoTracking().ToListAsync(ct);
        // Only code and type are kept per account, and OpeningsAsync uses them to choose a ledger
        // for each balance.
        foreach (var a in accounts) _accounts[a.Id] = (a.Code, a.Type);
        foreach (var g in await db.AccountGroups.AsNoTracking().ToListAsync(ct))
            _accountGroups[g.Id] = g;

        // Each document's highest revision already exported.
        var history = await db
            .Documents.AsNoTracking()
            .Where(d => d.Revision > 0)
            .Select(d => new { d.Type, d.DocNo, d.Revision })
            .ToListAsync(ct);
        // Keeps the highest revision per type and number; revisions 1, 3, 2 for one document leave
        // 3. Revision 0 rows are filtered out by the query.
        foreach (var h in history)
        {
            if (
                !_maxRevision.TryGetValue((h.Type, h.DocNo), out var top)
                || h.Revision > top
            )
                _maxRevision[(h.Type, h.DocNo)] = h.Revision;
        }

        // Expense heads in use get their ledger names reserved.
        var expenseHeads = await db
            .Documents.AsNoTracking()
            .Where(d => d.Type == DocType.Expense)
            .Select(d => d.ExpenseHead)
            .Distinct()
            .ToListAsync(ct);

        // Compares ignoring case, so names that differ only in case still clash. It is seeded with
        // the built-in groups, the fixed ledgers and the used expense heads, so that user names
        // are checked against them.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Profit & Loss A/c",
        };
        existing.UnionWith(TallyBooks.TallyGroups);
        foreach (var lg in TallyBooks.Ledgers)
            existing.Add(Name(lg.Key, lg.Name));
        // Blank heads are skipped. The key is built from the trimmed head, while ExpenseName
        // receives it untrimmed.
        foreach (var head in expenseHeads.Where(h => h.Trim() != ""))
            existing.Add(Name(TallyBooks.ExpenseKey(head.Trim()), TallyBooks.ExpenseName(head)));

        // System groups that map onto a built-in Tally group are not
        // recreated; every other group gets its own unique name.
        foreach (
            var ag in _accountGroups.Values.Where(g =>
                !g.IsSystem || TallyBooks.GroupFor(g.Code) == null
            )
                .OrderBy(g => g.Sort)
                .ThenBy(g => Key(g.Name), StringComparer.Ordinal)
                .ThenBy(g => g.Id)
        )
            _accountGroupNames[ag.Id] = Unique(
                existing,
                ExportText.Clean(ag.Name).Trim(),
                "Group",
                " (group)",
                ag.Id
            );

        // System accounts get no owned ledger. Sorting by name key and then id fixes which account
        // takes a contested name first, so repeated runs name accounts the same way.
        foreach (
            var a in accounts
                .Where(a => !a.IsSystem)
                .OrderBy(a => Key(a.Name), StringComparer.Ordinal)
                .ThenBy(a => a.Id)
        )
        {
            var n = Unique(
                existing,
                ExportText.Clean(a.Name).Trim(),
                "Ledger",
                " (ledger)",
                a.Id
            );
            // The Tally parent group and the predefined-group value come from the account's own
            // group and type.
            var (g, lc) = TallyGroup(a.GroupId, a.Type);
            _ledgers[n] = new LedgerUse
            {
                Name = n,
                Group = g,
                PredefinedGroup = lc,
                Source = ExportText.Clean(a.Name).Trim(),
                Owned = true,
            };
            // Maps the account id to its ledger name, for later lookups by account.
            _owned[a.Id] = n;
        }

        var partyRows = await db
            .Parties.AsNoTracking()
            .Select(p => new PartyInfo(
                p.Id,
                p.Kind,
                p.Name,
                p.Phone,
                p.Address,
                p.Gstin,
                p.StateCode,
                p.Active,
                p.RegType
            ))
            .ToListAsync(ct);
        // Parties sharing a name, or clashing with a reserved name, are told
        // apart by their phone (or their kind when there is no phone).
        var duplicate = partyRows
            .GroupBy(p => Key(p.Name))
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.Ordinal);
        // Ordering by kind, then name key, then id fixes which party of a clashing pair is
        // processed first.
        foreach (
            var p in partyRows
                .OrderBy(p => p.Kind)
                .ThenBy(p => Key(p.Name), StringComparer.Ordinal)
                .ThenBy(p => p.Id)
        )
        {
            // A party whose cleaned name is empty is named after its kind.
            var n = Short(ExportText.Clean(p.Name).Trim(), "");
            if (n == "")
                n = p.Kind == PartyKind.Customer ? "Customer" : "Supplier";
            // A name shared by several parties, or one already taken, is qualified with the phone,
            // or with the kind when the phone is empty.
            if (duplicate.Contains(Key(p.Name)) || existing.Contains(n))
                n = Short(
                    n,
                    $" ({(p.Phone != "" ? p.Phone : p.Kind == PartyKind.Customer ? "customer" : "supplier")})"
                );
            // If the qualified name is still taken, the first six hex digits of the id (the "N"
            // format has no hyphens) are appended.
            if (existing.Contains(n))
                n = Short(n, " " + p.Id.ToString("N")[..6]);
            // Adding the name makes every later party, in sort order, clash with it.
            existing.Add(n);
            _parties[p.Id] = p;
            _partyNames[p.Id] = n;
        }
        // Every active party gets its ledger.
        foreach (var p in partyRows.Where(p => p.Active))
            PartyLedger(p.Id, p.Kind);

        // Category ids are mapped to names, so each product can carry its category's name.
        var categoryNames = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // Sorting by lower-cased name and then id decides which product of a clashing pair keeps
        // the plain name and which one takes an id suffix.
        var products = await db
            .Products.AsNoTracking()
            .OrderBy(p => p.NameLower)
            .ThenBy(p => p.Id)
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.Sku,
                p.BaseUnit,
                p.IsLoose,
                p.CategoryId,
                p.TaxRate,
                p.CessRate,
                p.Hsn,
                p.Mrp,
                p.Active,
                p.GstSupply,
                p.SalePrice,
                p.LastPurchaseCost,
            })
            .ToListAsync(ct);
        // Product names are deduplicated only among themselves, in productSeen, and are not
        // checked against the party and ledger names in existing.
        var productDup = products
            .GroupBy(p => Key(p.Name))
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.Ordinal);
        var productSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in products)
        {
            var n = Short(ExportText.Clean(p.Name).Trim(), "");
            // Duplicate names are qualified with the SKU. Products without a SKU fall through to
            // the id-suffix check below.
            if (productDup.Contains(Key(p.Name)) && p.Sku != "")
                n = Short(n, $" ({ExportText.Clean(p.Sku)})");
            // An empty name becomes "Item" plus an id suffix. A name already seen, ignoring case,
            // takes the id suffix too.
            if (n == "" || productSeen.Contains(n))
                n = Short(n == "" ? "Item" : n, " " + p.Id.ToString("N")[..6]);
            productSeen.Add(n);
            _items[p.Id] = new ItemInfo(
                p.Id,
                n,
                p.Sku,
                UnitName(p.BaseUnit),
                p.IsLoose,
                p.CategoryId is { } c ? ExportText.Clean(categoryNames.GetValueOrDefault(c, "")).Trim() : "",
                p.TaxRate,
                p.CessRate,
                ExportText.Clean(p.Hsn).Trim(),
                p.Mrp,
                p.Active,
                p.GstSupply,
                p.SalePrice,
                p.LastPurchaseCost
            );
        }
        // A category's group may not share a stock item's name, so a
        // clashing category takes a qualifier.
        foreach (var c in _items.Values.Select(i => i.Category).Where(c => c != "").Distinct(StringComparer.OrdinalIgnoreCase))
            _groupNames[c] = productSeen.Contains(c) ? Short(c, " (group)") : Short(c, "");
    }

    /// <summary>
    /// The books as they stood the day before the period: each ledger's balance (Dr positive) and whether
    /// it had any entry at all, and each item's saleable stock and its value. Income and expense before
    /// the period are one profit or loss, brought forward on its own ledger, since Tally carries no
    /// opening on those ledgers. The inventory account has no ledger: its value is the items' openings.
    /// </summary>
    private async Task OpeningsAsync(CancellationToken ct)
    {
        // Uses its own context, separate from LoadAsync's.
        await using var db = _svc.Dbs.Create();
        // Amounts are stored scaled, so they are summed here rather than in the query.
        var lines = await (from l in db.JournalLines.AsNoTracking()
                           join e in db.JournalEntries.Where(e => e.BusinessDate < _r.From) on l.EntryId equals e.Id
                           select new { l.AccountId, l.PartyId, l.Debit, l.Credit })
            .ToListAsync(ct);
        // Grouping by account and party splits the receivable and payable accounts per party. A
        // group with debits of 500 and credits of 200 gives a balance of 300.
        var before = lines.GroupBy(l => (l.AccountId, l.PartyId))
            .Select(g => new { g.Key.AccountId, g.Key.PartyId, Balance = g.Sum(l => l.Debit - l.Credit) });
        foreach (var b in before)
        {
            var (code, type) = _accounts[b.AccountId];
            // Account codes "1100" and "2000" go to the party's customer or supplier ledger,
            // income and expense accounts all go to the brought-forward profit ledger, and any
            // other account goes to its own ledger.
            var ledger = code switch
            {
                "1100" => PartyLedger(b.PartyId, PartyKind.Customer),
                "2000" => PartyLedger(b.PartyId, PartyKind.Supplier),
                _ when type is AccountType.Income or AccountType.Expense => Sys("profit-bf"),
                _ => AccountLedger(b.AccountId),
            };
            // Balances with no ledger name, or with a name that is not in _ledgers, are dropped.
            if (ledger is null || !_ledgers.TryGetValue(ledger, out var use)) continue;
            // Uses += because several groups can land on one ledger; all income and expense
            // accounts, for example, add onto profit-bf.
            use.Opening += b.Balance;
            // Set even when the balance nets to zero, since it records only that an entry existed.
            use.HadBefore = true;
        }

        // Only saleable-location movements dated before the period count toward opening stock.
        var moves = await db.StockMovements.AsNoTracking()
            .Where(m => m.BusinessDate < _r.From && m.Location == StockLocation.Saleable)
            .Select(m => new { m.ProductId, m.Qty, m.Value })
            .ToListAsync(ct);
        foreach (var s in moves.GroupBy(m => m.ProductId).Select(g => new { ProductId = g.Key, Qty = g.Sum(m => m.Qty), Value = g.Sum(m => m.Value) }))
        {
            // The product is marked as having stock history even if its quantity nets to zero.
            _stockBefore.Add(s.ProductId);
            _stockOpen[s.ProductId] = (s.Qty, s.Value);
        }
    }
}
