using System.Security.Cryptography;
using System.Text;

namespace Prilarex.Data.Services.Exports;

// A Tally export, saved for the shop's accountant to import into Tally: two masters files (one for a new
// Tally company, one for a company that already has earlier periods), the vouchers, and a sheet of the
// ledger names used, all written to the export folder.
internal sealed partial class TallyExport
{
    public const string InvoiceView = "Invoice Voucher View";
    public const string AccountingView = "Accounting Voucher View";
    public const string ConsumptionView = "Consumption Voucher View";
    public const string GstFrom = "20170701";
    public const string MainLocation = "Main Location";
    public const string PrimaryBatch = "Primary Batch";
    public const string SpecifiedHere = "Specify Details Here";

    private readonly ExportService _svc;
    private readonly TallyExportRequest _r;
    private readonly Dictionary<string, string> _renames = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LedgerUse> _ledgers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, PartyInfo> _parties = [];
    private readonly Dictionary<Guid, string> _partyNames = [];
    private readonly Dictionary<Guid, ItemInfo> _items = [];
    private readonly Dictionary<string, string> _groupNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<Guid> _itemsUsed = [];
    private readonly HashSet<Guid> _stockBefore = [];
    private readonly Dictionary<Guid, (decimal Qty, decimal TaxableValue)> _stockOpen = [];
    private readonly Dictionary<Guid, (string Code, AccountType Type)> _accounts = [];
    private readonly Dictionary<Guid, string> _owned = [];
    private readonly Dictionary<Guid, AccountGroup> _accountGroups = [];
    private readonly Dictionary<Guid, string> _accountGroupNames = [];
    private readonly Dictionary<Guid, (string Name, string Parent)> _tallyGroupOf = [];
    private readonly List<(string Name, string Parent)> _groupMasters = [];
    private readonly Dictionary<(DocType Type, string BackDate), int> _maxRevision = [];
    private readonly List<string> _notes = [];
    private readonly HashSet<string> _noteNames = new(StringComparer.Ordinal);
    private readonly List<(DateOnly OnDate, string Kind, string Party, string Number)> _notSent = [];
    private readonly SortedDictionary<string, int> _counts = new(StringComparer.Ordinal);
    private readonly SortedSet<string> _kinds = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, decimal> _freeBack = [];
    private readonly SortedSet<string> _taxableAtZero = new(StringComparer.Ordinal);
    private readonly List<string> _table8 = [];
    private readonly List<string> _gstVouchers = [];
    private readonly List<string> _noHsn = [];
    private readonly SortedSet<string> _noHsnItems = new(StringComparer.Ordinal);
    private readonly List<string> _gstAccepted = [];
    // Vouchers with a line whose tax rate differs from its item's: Tally keeps one rate per item, so such a
    // voucher is not marked GST-accepted.
    private readonly List<string> _rateChanged = [];
    private bool _acceptedManyHsn;
    private decimal _freight;
    private Store _store = null!;
    private string _shopState = "";
    private int _vouchers;
    private int _cancelled;

    public TallyExport(ExportService svc, TallyExportRequest r)
    {
        _svc = svc;
        _r = r;
    }

    public async Task<ExportResult> RunAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(_r.Folder);
        var period = _r.From == _r.To
            ? $"{_r.From:dd-MM-yyyy}"
            : $"{_r.From:dd-MM-yyyy} to {_r.To:dd-MM-yyyy}";
        // The 1a and 1b masters, the vouchers and the names sheet all share the period in their
        // names, so files from different runs sit side by side and a rerun of the same period
        // overwrites its own four.
        var masters1 = Path.Combine(_r.Folder, ExportService.Safe($"Tally 1a masters for a new company (openings as on {_r.From:dd-MM-yyyy}) {period}") + ".xml");
        var masters2 = Path.Combine(_r.Folder, ExportService.Safe($"Tally 1b masters for a company that already has earlier periods {period}") + ".xml");
        var vouchers = Path.Combine(_r.Folder, ExportService.Safe($"Tally 2 vouchers {period}") + ".xml");
        var map = Path.Combine(_r.Folder, ExportService.Safe($"Tally ledger names {period}") + ".xlsx");
        // All four are written beside their final name and renamed into place once they are all whole, so
        // an export stopped half way through cannot leave Tally a masters file and a vouchers file from
        // two different runs.
        var parts = new[] { masters1 + ".part", masters2 + ".part", vouchers + ".part", map + ".part" };
        try
        {
            await LoadAsync(ct);
            // The vouchers are written before VoucherNotes, because the notes read what the
            // vouchers gathered: rate changes, missing HSN codes and items taxable at zero.
            await using (var stream = new FileStream(parts[2], FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                await WriteVouchersAsync(stream, ct);
            // The vouchers are written first: they add the ledgers and items the masters then carry.
            VoucherNotes();
            // The openings are read after the vouchers and before either masters file, so both
            // masters see the same ledgers and items the vouchers used.
            await OpeningsAsync(ct);
            await using (var stream = new FileStream(parts[0], FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                WriteMasters(stream, true);
            await using (var stream = new FileStream(parts[1], FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                WriteMasters(stream, false);
            await using (var stream = new FileStream(parts[3], FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                WriteMap(stream);
            // The moves run only after all four parts are closed. A failure between two moves
            // still leaves some final files from this run and some from an earlier one, since each
            // move is separate.
            File.Move(parts[0], masters1, true);
            File.Move(parts[1], masters2, true);
            File.Move(parts[2], vouchers, true);
            File.Move(parts[3], map, true);
        }
        catch
        {
            // Any failure, cancellation included, removes every part. A part that was already
            // moved is gone from the part name, so deleting it does nothing.
            foreach (var part in parts)
                ExportService.TryDelete(part);
            throw;
        }

        var voucherParts = $"{_vouchers} vouchers";

        var into = _r.Version == TallyVersion.TallyPrime ? "TallyPrime" : "Tally.ERP 9";
        var summary = $"Saved for {into} in {_r.Folder}: {Path.GetFileName(masters1)}, {Path.GetFileName(masters2)}, {Path.GetFileName(vouchers)} ({voucherParts}) " +
            $"and {Path.GetFileName(map)}. In Tally, import Tally 1a masters (a new Tally company) or Tally 1b masters (a company that already has earlier periods from Prilarex), then Tally 2 vouchers. " +
            "If the Tally company already has any of these masters (from an earlier import, or made by hand), set Behaviour to \"Modify with New Data\" on Tally's import screen: its default, Combine Opening Balances, adds the openings to those already there, and importing the same file twice doubles every opening balance." +
            (_r.Version == TallyVersion.TallyPrime ? "" : " These files were checked by importing them into TallyPrime 7.2 only, not Tally.ERP 9: check the first import with your CA.");
        return new ExportResult([masters1, masters2, vouchers, map], _vouchers, summary, _notes, _noteNames);
    }

    // Tally keys ledgers, groups, stock items and services on their exact name, so a second ledger that
    // differs only in casing or spacing is a different ledger to Prilarex and the same one to Tally.
    private static string Key(string s) => ExportText.Clean(s).Trim().ToLowerInvariant();

    // A name cut to 100 characters, the suffix kept whole.
    private static string Short(string name, string suffix = "") =>
        (name.Length > 100 - suffix.Length ? name[..(100 - suffix.Length)].TrimEnd() : name) + suffix;

    // A unit is written upper case; a blank one goes to PCS.
    private static string UnitName(string unit)
    {
        var u = ExportText.Clean(unit).Trim().ToUpperInvariant();
        return u == "" ? "PCS" : u;
    }

    /// <summary>
    /// A rename that is blank or only spaces is ignored and the fallback is used, so a ledger can
    /// never be renamed to an empty name.
    /// </summary>
    private string Name(string key, string fallback) =>
        _renames.TryGetValue(key, out var custom) && custom.Trim() != "" ? ExportText.Clean(custom).Trim() : fallback;

    private string Sys(string key)
    {
        var ledger = TallyBooks.Find(key) ?? throw new InvalidOperationException("No Tally ledger for " + key);
        var name = SysName(key);
        // The first use of a name fixes its group and source. A later key that resolves to the
        // same name, ignoring case, keeps the first entry.
        if (!_ledgers.ContainsKey(name))
            _ledgers[name] = new LedgerUse { Name = name, Group = ledger.Group, Source = ledger.PrilarexName, DutyHead = ledger.DutyHead, TaxType = ledger.TaxType, CostOfStock = ledger.CostOfStock };
        return name;
    }

    private string SysName(string key) =>
        Name(key, (TallyBooks.Find(key) ?? throw new InvalidOperationException("No Tally ledger for " + key)).Name);

    private string ExpenseLedger(string head)
    {
        var h = head.Trim();
        var name = Name(TallyBooks.ExpenseKey(h), TallyBooks.ExpenseName(h));
        // An empty expense name falls back to the shop-expenses ledger, so an expense line always
        // has a ledger.
        if (name == "")
            return Sys("shop-expenses");
        if (!_ledgers.ContainsKey(name))
            _ledgers[name] = new LedgerUse { Name = name, Group = "Indirect Expenses", Source = "Expense head: " + h };
        return name;
    }

    // A party's own ledger, under Sundry Debtors or Sundry Creditors, else the general one for its kind.
    private string PartyLedger(Guid? id, PartyKind kind)
    {
        // A party that has no name in _partyNames, or no id at all, falls back to the general
        // debtors or creditors ledger for its kind.
        if (id is { } party && _partyNames.TryGetValue(party, out var name))
        {
            if (!_ledgers.ContainsKey(name))
            {
                var p = _parties[party];
                _ledgers[name] = new LedgerUse { Name = name, Group = p.Kind == PartyKind.Customer ? "Sundry Debtors" : "Sundry Creditors", Source = (p.Kind == PartyKind.Customer ? "Customer" : "Supplier") + ": " + p.Name, Party = p };
            }
            return name;
        }

        return Sys(kind == PartyKind.Customer ? "debtors-other" : "creditors-other");
    }

    private PartyInfo? PartyOf(Guid? id) => id is { } x ? _parties.GetValueOrDefault(x) : null;

    // A party's own ledger, or one made under Sundry Debtors or Sundry Creditors.
    private bool IsParty(string ledger) =>
        _ledgers.TryGetValue(ledger, out var u) && (u.Party is not null || u.Predefined == "Sundry Debtors" || u.Predefined == "Sundry Creditors");

    private bool IsCashBank(string ledger) =>
        _ledgers.TryGetValue(ledger, out var u) && TallyBooks.CashBankGroups.Contains(u.Predefined);

    // A name that fits Tally and is not yet taken: a clash takes the suffix, a second clash a piece of the id.
    private static string Unique(HashSet<string> taken, string name, string blank, string suffix, Guid id)
    {
        // For example, a clash on "Ravi" becomes "Ravi" plus the suffix. If that also clashes, the
        // six hex digits of the id are added to the shortened name instead, which still fits in
        // 100 characters.
        name = Short(name);
        if (name == "")
            name = blank;
        if (taken.Contains(name))
            name = Short(name, suffix);
        if (taken.Contains(name))
            name = Short(name, " " + id.ToString("N")[..6]);
        taken.Add(name);
        return name;
    }

    // The ledger of an account: its own, else the system ledger for its code.
    private string? AccountLedger(Guid accountId)
    {
        if (_owned.TryGetValue(accountId, out var name))
            return name;
        // An account with no own ledger and no system key returns null. Callers must handle a line
        // that has no ledger.
        var key = TallyBooks.KeyForAccount(_accounts[accountId].Code);
        return key == null ? null : Sys(key);
    }

    // The name of the ledger an account posts to, without adding it: the party's own for the two term
    // accounts (else the general one), else the account's own or its system ledger.
    private string? LedgerNameOf(string code, Guid account, Guid? party)
    {
        // 1100 and 2000 are the debtors and creditors term accounts, as LedgerOf shows. Unlike
        // LedgerOf, this adds nothing to _ledgers, so it can be used to look up names before or
        // after the vouchers are written.
        if (code is "1100" or "2000")
            return party is { } id && _partyNames.TryGetValue(id, out var name)
                ? name
                : SysName(code == "1100" ? "debtors-other" : "creditors-other");
        if (_owned.TryGetValue(account, out var own))
            return own;
        return TallyBooks.KeyForAccount(code) is { } key ? SysName(key) : null;
    }

    // The Tally group an account group lands in, with the root it hangs from. A system group with a Tally
    // group of its own is its own root; any other chart group is added as a group master under its
    // parent's group. A missing group, or one nested too deep, takes the type's default group.
    private (string Name, string Parent) TallyGroup(Guid? id, AccountType type, int depth = 0)
    {
        // The depth limit of 32 stops a loop in the parent chain from recursing forever. Such a
        // group takes the type's default group.
        if (id is not { } gid || !_accountGroups.TryGetValue(gid, out var group) || depth > 32)
        {
            var kept = TallyBooks.GroupFor(Grp.DefaultFor(type));
            return (kept, kept);
        }
        if (_tallyGroupOf.TryGetValue(gid, out var made))
            return made;

        (string Name, string Parent) result;
        if (group.IsSystem && TallyBooks.GroupFor(group.Code) is { } own)
            result = (own, own); // its own root
        else
        {
            // The parent is looked up with the group's own Nature, so an unknown parent falls back
            // to the default for this group's nature.
            var parent = TallyGroup(group.ParentId, group.Nature, depth + 1);
            var name = _accountGroupNames.GetValueOrDefault(gid) ?? Short(ExportText.Clean(group.Name).Trim());
            // A group master is added once per name.
            if (!_groupMasters.Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
                _groupMasters.Add((name, parent.Name));
            result = (name, parent.Parent);
        }
        // The result is cached per id, so each group is resolved once even when many accounts sit
        // under it.
        _tallyGroupOf[gid] = result;
        return result;
    }

    // The ledger a tender goes to: the mode's own, else the party's.
    private string Tender(TenderMode m, Guid? party, PartyKind kind) => m switch
    {
        TenderMode.Cash => Sys("cash"),
        TenderMode.Upi => Sys("upi"),
        TenderMode.Card => Sys("card"),
        TenderMode.Bank or TenderMode.Cheque => Sys("bank"),
        TenderMode.Loyalty => Sys("loyalty-liability"),
        _ => PartyLedger(party, kind),
    };

    // The ledger an account line posts to: the party's for the two term accounts, the expense head's for
    // 6000 when the document names one, else the account's own.
    private string? LedgerOf(Guid accountId, Guid? party, Document context)
    {
        var code = _accounts[accountId].Code;
        if (code == "1100")
            return PartyLedger(party, PartyKind.Customer);
        if (code == "2000")
            return PartyLedger(party, PartyKind.Supplier);
        if (code == "6000" && context.ExpenseHead.Trim() != "")
            return ExpenseLedger(context.ExpenseHead);
        return AccountLedger(accountId);
    }

    // A fixed id made from another id and a part name.
    private static Guid Derived(Guid id, string part) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes($"{id:N}/{part}")).AsSpan(0, 16));

    // The state a supply goes to: for an inter-state one the party's state (its own, else from its GSTIN),
    // else the shop's.
    private string PlaceOfSupply(Document d)
    {
        // An inter-state supply whose state code cannot be found falls back to the shop's own
        // state.
        if (d.Supply == Prilarex.Core.SupplyType.InterState)
        {
            string code;
            if (d.PartyId is { } id && _parties.TryGetValue(id, out var p))
                code = p.StateCode != "" ? p.StateCode : p.Gstin.Length >= 2 ? p.Gstin[..2] : "";
            else
                code = d.PartyGstin.Length < 2 ? "" : d.PartyGstin[..2];
            var state = TallyBooks.StateName(code);
            if (!string.IsNullOrEmpty(state))
                return state;
        }

        return _shopState;
    }

    private VItem ItemLine(DocumentLine l, decimal dr, string ledger, decimal actual, decimal billed, bool debit, bool gst)
    {
        _itemsUsed.Add(l.ProductId);
        var item = _items.GetValueOrDefault(l.ProductId);
        var name = item?.Name ?? Short(ExportText.Clean(l.ProductName).Trim());
        LineGst? tax = null;
        if (gst)
        {
            var charged = GstCommon.Charged(l);
            var supply = item?.Supply ?? GstSupply.Taxable;
            // A line that pays no tax even though its item is taxable is noted by item name for
            // the accountant.
            if (!charged && supply == GstSupply.Taxable)
                _taxableAtZero.Add(name);
            tax = new LineGst(charged, supply, l.TaxRate, l.Cgst, l.Sgst, l.Igst);
        }

        return new VItem(name, item?.Unit ?? UnitName(l.Unit), actual, billed, dr, ledger, debit, tax);
    }

    // Names the voucher's party ledger and moves its entry to the top.
    private static void SetParty(Voucher v, string ledger)
    {
        v.PartyLedger = ledger;
        // If the ledger has no entry, for example because its tender amount was zero, only
        // PartyLedger is set and the order of the entries is left as it is.
        var index = v.Ledgers.FindIndex(e => string.Equals(e.Ledger, ledger, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return;
        var entry = v.Ledgers[index] with { Party = true };
        v.Ledgers.RemoveAt(index);
        v.Ledgers.Insert(0, entry);
    }

    private static IEnumerable<TallyGst.Line> GstLines(Voucher v)
    {
        foreach (var item in v.Items)
        {
            if (item.Gst is { } g)
                yield return new TallyGst.Line(g.Rate, item.Debit ? item.Dr : -item.Dr, g.Cgst, g.Sgst, g.Igst);
        }
    }

    // A sale or a sale return as an invoice voucher: the tenders, the output taxes and rounding, and one
    // item line per document line (a return leaves out its free lines).
    private Voucher SaleSide(Document d, int sign, string type, string itemsKey, string number, DateOnly date, Guid remoteId, string narration)
    {
        var v = new Voucher
        {
            Type = type,
            Number = number,
            Date = date,
            RemoteId = remoteId,
            Invoice = true,
            PartyName = d.PartyName,
            BuyerName = d.PartyName,
            Gstin = d.PartyGstin,
            State = PlaceOfSupply(d),
            Reference = d.Type == DocType.SaleReturn ? d.RefNo : "",
            Narration = narration,
            Registration = Registration(PartyOf(d.PartyId), d.PartyGstin, true),
        };
        // Zero tenders are dropped so they neither post empty entries nor affect which tender
        // leads the voucher.
        var tenders = d.Tenders.Where(t => t.Amount != 0m).ToList();
        foreach (var t in tenders)
            v.Add(Tender(t.Mode, d.PartyId, PartyKind.Customer), sign * t.Amount);
        // The taxes and rounding take the sign opposite to the tenders, so that, with the item
        // lines, the voucher balances.
        v.Add(Sys("output-cgst"), -sign * d.Cgst);
        v.Add(Sys("output-sgst"), -sign * d.Sgst);
        v.Add(Sys("output-igst"), -sign * d.Igst);
        v.Add(Sys("output-cess"), -sign * d.Cess);
        v.Add(Sys("round-off"), -sign * d.RoundOff);

        var itemsLedger = Sys(itemsKey);
        var regular = d.Regime == Prilarex.Core.TaxRegime.Regular;
        // Lines are ordered by LineNo, so the item order matches the printed document whatever
        // order the lines were loaded in.
        foreach (var line in d.Lines.Where(l => d.Type != DocType.SaleReturn || !FreeLine(l)).OrderBy(l => l.LineNo))
        {
            // Billed excludes the quantity typed as free, converted to base units. Actual is the
            // full base quantity, so Tally sees both the goods that moved and the quantity charged
            // for.
            var billed = line.BaseQty - FreeAtCounter.BaseQty(0m, line.TypedFreeQty, line.UnitFactor);
            v.Items.Add(ItemLine(line, -sign * line.Taxable, itemsLedger, line.BaseQty, billed, sign < 0, regular));
        }

        var taxes = v.Items.Select(i => i.Gst).OfType<LineGst>().ToList();
        // A voucher with a non-GST line, or with both taxed and untaxed lines, is listed for Table
        // 8.
        if (taxes.Any(g => !g.Taxed && g.Supply == GstSupply.NonGst) || taxes.Any(g => g.Taxed) && taxes.Any(g => !g.Taxed))
            _table8.Add(number);

        if (regular)
        {
            var lines = d.Lines.Where(l => d.Type != DocType.SaleReturn || !FreeLine(l)).ToList();
            var withoutHsn = lines
                .Select(l => _items.GetValueOrDefault(l.ProductId))
                .OfType<ItemInfo>()
                .Where(i => i.Hsn == "")
                .Select(i => i.Name)
                .ToList();
            if (withoutHsn.Count > 0)
            {
                _noHsn.Add(number);
                _noHsnItems.UnionWith(withoutHsn);
            }
            RateChanged(lines, number);
            // Marking a voucher GST-accepted is done only for TallyPrime, and only when Tally's
            // own tax calculation would differ. Every line must also have an HSN code and its
            // item's rate, so the value Tally accepts matches the item master.
            if (_r.Version == TallyVersion.TallyPrime
                && TallyGst.Differences(GstLines(v), d.Supply).Count > 0
                && lines.All(l => _items.TryGetValue(l.ProductId, out var i) && i.Hsn != "" && i.TaxRate == l.TaxRate))
            {
                v.GstAccepted = true;
                _gstAccepted.Add(number);
                // More than one HSN code on an accepted voucher sets a flag once for the whole
                // export, not per voucher.
                if (lines.Select(l => _items[l.ProductId].Hsn).Distinct(StringComparer.Ordinal).Count() > 1)
                    _acceptedManyHsn = true;
            }
        }

        // On credit the party's ledger leads the voucher, else the largest tender's.
        var partyLedger = tenders.Any(t => t.Mode == TenderMode.Credit)
            ? PartyLedger(d.PartyId, PartyKind.Customer)
            : tenders.OrderByDescending(t => Math.Abs(t.Amount)).Select(t => Tender(t.Mode, d.PartyId, PartyKind.Customer)).FirstOrDefault() ?? Sys("cash");
        SetParty(v, partyLedger);
        return v;
    }

    private void RateChanged(IEnumerable<DocumentLine> lines, string number)
    {
        // Each voucher number is listed only once, even when RateChanged is called for it more
        // than once.
        if (lines.Any(l => _items.TryGetValue(l.ProductId, out var i) && i.TaxRate != l.TaxRate) && !_rateChanged.Contains(number))
            _rateChanged.Add(number);
    }
}
