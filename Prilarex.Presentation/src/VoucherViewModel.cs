using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// One bookkeeping entry: a receipt, payment, expense, contra or journal voucher.
/// <see cref="Kind"/> holds which one.
/// </summary>
public sealed partial class VoucherViewModel : ObservableObject
{
    public const string ChooseCustomer = "Choose the customer first: type the name or mobile number in the Customer box, then press Enter.";
    public const string ChooseSupplier = "Choose the supplier first: type the name or mobile number in the Supplier box, then press Enter.";

    private AppServices _app;
    private Session _session;

    public LeavePrompt Leave { get; }

    public VoucherViewModel(AppServices app, Session session, VoucherKind kind)
    {
        _app = app;
        _session = session;
        Leave = new LeavePrompt();
        Kind = kind;
        PartyMatches = new ObservableCollection<Party>();
        LedgerMatches = new ObservableCollection<LedgerRow>();
        Bills = new ObservableCollection<SelectableBill>();
        // A NEFT transfer and a payment gateway both land in the bank, so both are the one Bank mode.
        Modes = [TenderMode.Cash, TenderMode.Bank, TenderMode.Upi, TenderMode.Card];
        Heads = new ObservableCollection<string>(AccountsService.ExpenseHeads);
        ContraAccounts = new ObservableCollection<string> { "1000", "1010", "1020", "1030" };
        JournalLedgers = new ObservableCollection<string>();
        MoneyAccounts = new ObservableCollection<LedgerRow>();
    }

    public VoucherKind Kind { get; }

    /// <summary>Parties matching the Name box.</summary>
    public ObservableCollection<Party> PartyMatches { get; }
    /// <summary>Ledgers matching the Name box, for receipts and payments.</summary>
    public ObservableCollection<LedgerRow> LedgerMatches { get; }
    public ObservableCollection<SelectableBill> Bills { get; }
    /// <summary>The tender modes <see cref="ToggleMode"/> steps through, in order.</summary>
    public TenderMode[] Modes { get; }
    /// <summary>Expense heads: the fixed list plus the expense ledgers.</summary>
    public ObservableCollection<string> Heads { get; }
    public ObservableCollection<string> ContraAccounts { get; }
    public ObservableCollection<string> JournalLedgers { get; }
    /// <summary>The Cash/Bank ledgers; the chosen one is the money side of the voucher.</summary>
    public ObservableCollection<LedgerRow> MoneyAccounts { get; }
    private readonly HashSet<string> _cashCodes = ["1000"];
    private bool _moneyChosen;

    /// <summary>Lists the accounts a contra voucher can use.</summary>
    [ObservableProperty]
    private string _contraHint = "Accounts: 1000 Cash, 1010 Bank, 1020 UPI pending settlement, 1030 Card pending settlement";

    /// <summary>Receipts and payments may name a ledger instead of a party, from cashier up.</summary>
    private bool LedgersToo => Kind is VoucherKind.Receipt or VoucherKind.Payment
                               && _session.IsAtLeast(UserRole.Cashier);

    [ObservableProperty]
    private string _partyText = "";
    [ObservableProperty]
    private Party? _party;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountShown))]
    private LedgerRow? _ledger;
    [ObservableProperty]
    private string _debitLedger = "";
    [ObservableProperty]
    private string _creditLedger = "";
    [ObservableProperty]
    private string _focusField = "";

    private readonly Dictionary<string, string> _expenseLedgers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _journalCodes = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty]
    private string _amount = "";
    [ObservableProperty]
    private TenderMode _mode;
    [ObservableProperty]
    private string _reference = "";
    [ObservableProperty]
    private string _narration = "";
    [ObservableProperty]
    private string _head = "";
    [ObservableProperty]
    private string _fromAccount = "1020";
    [ObservableProperty]
    private string _toAccount = "1010";
    [ObservableProperty]
    private string _status = "";
    [ObservableProperty]
    private int _partyIndex = -1;

    private string _key = Guid.NewGuid().ToString("N");
    private string _autoNarration = "";

    [ObservableProperty]
    private LedgerRow? _moneyAccount;

    public bool AccountShown => Ledger != null;

    /// <summary>
    /// Party text counts only for receipts and payments, the kinds that show the Name box.
    /// </summary>
    public bool HasUnsavedInput =>
        Amount.Trim() != "" || Reference.Trim() != "" || Narration.Trim() != ""
        || (Kind is VoucherKind.Receipt or VoucherKind.Payment && PartyText.Trim() != "");

    public static bool IsSaveKey(KeyInput k)
        => BookKeys.SavesForm(k)
           || (k.Key is K.End or K.F10 && k.Mods == 0 && !k.NumLockOff);

    // A chosen cash ledger sets the mode to Cash; choosing a bank ledger while the mode
    // is Cash moves it to the matching tender.
    partial void OnMoneyAccountChanged(LedgerRow? value)
    {
        // DefaultMoney sets this flag while it writes the account, so a default account is not
        // recorded as the user's choice and does not push the mode around.
        if (_settingMoney) return;           // our own DefaultMoney
        _moneyChosen = value != null;
        if (value == null) return;

        // Moving the mode off Cash to the tender that suits the account means OnModeChanged then
        // finds the account matching and keeps it.
        if (_cashCodes.Contains(value.Code))
        { if (Mode != TenderMode.Cash) Mode = TenderMode.Cash; }
        else if (Mode == TenderMode.Cash)
            Mode = value.Code switch { "1020" => TenderMode.Upi, "1030" => TenderMode.Card, _ => TenderMode.Bank };
    }

    partial void OnModeChanged(TenderMode value)
    {
        // A chosen account that already matches the mode stays; otherwise the mode's default is taken.
        if (_moneyChosen && MoneyAccount is { } a && _cashCodes.Contains(a.Code) == (value == TenderMode.Cash)) return;
        DefaultMoney();
    }

    /// <summary>Set while <see cref="DefaultMoney"/> writes the money account, so the
    /// change is not taken as the user's choice.</summary>
    private bool _settingMoney;

    /// <summary>Selects the default money account for the current tender mode.</summary>
    private void DefaultMoney()
    {
        var code = Acc.ForTender(Mode);
        _settingMoney = true;
        try { MoneyAccount = MoneyAccounts.FirstOrDefault(a => a.Code == code); } finally { _settingMoney = false; }
        // Cleared after the write, because the default account is not the user's choice and a
        // later mode change may replace it.
        _moneyChosen = false;
    }

    /// <summary>Steps to the next tender mode in <see cref="Modes"/>, wrapping round.</summary>
    public void ToggleMode()
    {
        // A mode not in Modes gives IndexOf -1, so the step lands on Modes[0].
        Mode = Modes[(Array.IndexOf(Modes, Mode) + 1) % Modes.Length];
    }

    /// <summary>Fills the ledger lists the voucher kind uses.</summary>
    public async Task LoadLedgersAsync()
    {
        switch (Kind)
        {
            case VoucherKind.Expense:
                foreach (var l in await _app.Ledgers.ExpenseLedgersAsync())
                    if (!Heads.Contains(l.Name, StringComparer.OrdinalIgnoreCase)) { Heads.Add(l.Name); _expenseLedgers[l.Name] = l.Code; }
                break;
            case VoucherKind.Contra:
                {
                    var cb = await _app.Ledgers.CashBankLedgersAsync();
                    foreach (var l in cb) if (!ContraAccounts.Contains(l.Code)) ContraAccounts.Add(l.Code);
                    ContraHint = "Accounts: " + string.Join(", ", cb.Select(l => l.Code + " " + l.Name));
                }
                break;
            case VoucherKind.Journal:
                if (_session.IsAtLeast(UserRole.Owner))
                {
                    // Only admins get journal ledgers; for anyone else the list stays empty.
                    foreach (var l in await _app.Ledgers.JournalLedgersAsync()) { JournalLedgers.Add(l.Name); _journalCodes[l.Name] = l.Code; }
                }
                break;
            case VoucherKind.Receipt:
            case VoucherKind.Payment:
                if (LedgersToo)
                {
                    // Ledgers under the cash group count as cash; the rest are banks.
                    var money = await _app.Ledgers.CashBankLedgersAsync();
                    var groups = await _app.Ledgers.GroupsAsync();
                    var cashGroups = new HashSet<Guid>();
                    // A single pass finds child groups only when their parent comes earlier in the
                    // list; a child listed before its parent is not counted as cash.
                    foreach (var g in groups)   // Cash-in-Hand branches count as cash too
                        if (g.Code == "G-CASH" || (g.ParentId is { } p && cashGroups.Contains(p)))
                            cashGroups.Add(g.Id);
                    foreach (var l in money)
                    { MoneyAccounts.Add(l); if (l.GroupId is { } gid && cashGroups.Contains(gid)) _cashCodes.Add(l.Code); }
                    // An account the user picked before the ledgers arrived is kept; otherwise the
                    // mode's default is chosen now that MoneyAccounts is filled.
                    if (!_moneyChosen) DefaultMoney();
                }
                break;
        }
    }

    /// <summary>Party matches plus ledger matches, one list in the Name bar.</summary>
    public int MatchCount => PartyMatches.Count + LedgerMatches.Count;

    /// <summary>Typing refreshes the matches live; only Enter chooses.</summary>
    private int _searchSeq;
    private async Task LiveSearchAsync(string text)
    {
        // Each call takes a new number; after the awaits, only the call whose number is still
        // current may replace the match lists, so a slow reply for older text never overwrites
        // rows for newer text.
        var seq = ++_searchSeq;                  // superseded searches must not overwrite
        var kind = Kind == VoucherKind.Payment ? PartyKind.Supplier : PartyKind.Customer;
        var parties = await _app.Catalog.SearchPartiesAsync(kind, text, 30, false);
        var ledgers = LedgersToo && text.Trim() != ""
            ? await _app.Ledgers.VoucherLedgersAsync(text, 20) : Array.Empty<LedgerRow>();
        if (seq != _searchSeq) return;           // a newer search has its own rows
        PartyMatches.Clear(); foreach (var p in parties) PartyMatches.Add(p);
        LedgerMatches.Clear(); foreach (var l in ledgers) LedgerMatches.Add(l);
        // Raised again by hand because the generated setter stays silent when the index is
        // unchanged, and the view must still move its cursor to the refreshed top row.
        PartyIndex = MatchCount > 0 ? 0 : -1;    // cursor on top of whatever matched
        OnPropertyChanged(nameof(PartyIndex));
    }

    partial void OnPartyTextChanged(string value)
    {
        // the chosen party's or ledger's own name being written back starts no search
        if (Party != null && value == Party.Name) return;
        if (Ledger != null && value == Ledger.Name) return;
        Party = null;
        Ledger = null;
        _ = LiveSearchAsync(value);
    }

    public async Task FindPartyAsync()
    {
        if (PartyIndex >= 0 && PartyIndex < PartyMatches.Count)
        {
            await SelectPartyAsync(PartyMatches[PartyIndex]);
            return;
        }
        // Indexes past the party rows point into the ledger rows; with 3 parties and 2 ledgers,
        // index 4 selects LedgerMatches[1].
        if (PartyIndex >= PartyMatches.Count && PartyIndex < MatchCount)
        {
            SelectLedger(LedgerMatches[PartyIndex - PartyMatches.Count]);
            return;
        }
        // With no row under the cursor, the search runs again and a choice is made only when
        // exactly one party or one ledger matches; otherwise the lists are left for the user to
        // pick from.
        var kind = Kind == VoucherKind.Payment ? PartyKind.Supplier : PartyKind.Customer;
        var parties = await _app.Catalog.SearchPartiesAsync(kind, PartyText, 30, false);
        var ledgers = LedgersToo && PartyText.Trim() != ""
            ? await _app.Ledgers.VoucherLedgersAsync(PartyText, 20) : Array.Empty<LedgerRow>();
        PartyMatches.Clear(); foreach (var p in parties) PartyMatches.Add(p);
        LedgerMatches.Clear(); foreach (var l in ledgers) LedgerMatches.Add(l);
        if (parties.Count == 1 && ledgers.Count == 0)
            await SelectPartyAsync(parties[0]);
        else if (parties.Count == 0 && ledgers.Count == 1)
            SelectLedger(ledgers[0]);
    }

    public async Task SelectPartyAsync(Party p)
    {
        // Ledger is cleared before Party is set and before PartyText is written, so the name check
        // in OnPartyTextChanged sees this party and keeps it.
        Ledger = null;
        Party = p;
        PartyText = p.Name;
        Bills.Clear();
        foreach (var b in await _app.Accounts.OutstandingBillsAsync(p.Id))
            Bills.Add(new SelectableBill(b));
        Status = $"{p.Name}: due ₹{Inv.Inr(p.Balance)} in {Counts.Of(Bills.Count, "bill", null)}. Space selects bills to adjust; none selected = oldest first.";
    }

    public void SelectLedger(LedgerRow l)
    {
        Party = null;
        Ledger = l;
        // Matching Ledger.Name here makes OnPartyTextChanged keep the ledger and start no search.
        PartyText = l.Name;                      // so Enter does not run the search again
        Bills.Clear();
        PartyMatches.Clear();
        LedgerMatches.Clear();
        PartyIndex = -1;
        Status = Kind == VoucherKind.Payment
            ? l.Name + " (" + l.Group + "): money paid is debited to this ledger, out of the Cash / Bank account at the top. Type the amount."
            : l.Name + " (" + l.Group + "): money received is credited to this ledger, into the Cash / Bank account at the top. Type the amount.";
    }

    /// <summary>Writes the selected bills into the narration unless it was typed over, and
    /// fills an empty amount with what they owe.</summary>
    public void UpdateNarration()
    {
        var nos = Bills.Where(b => b.Selected).Select(b => b.Bill.DocNo).ToList();
        var auto = nos.Count == 0 ? "" : "Ag. " + string.Join(", ", nos);
        // A narration is replaced only while it is empty or still holds the last automatic text,
        // so text the user typed survives bill changes.
        if (Narration == "" || Narration == _autoNarration) Narration = auto;
        _autoNarration = auto;
        var owed = Bills.Where(b => b.Selected).Sum(b => b.Bill.Outstanding);
        // The amount is filled only when it reads as zero; bills owing 1500 and 250.5 give
        // "1750.50", written with invariant culture.
        if (owed > 0 && Num.D(Amount) == 0) Amount = owed.ToString("0.00", CultureInfo.InvariantCulture);
    }

    public void Clear()
    {
        Party = null;
        Ledger = null;
        PartyText = "";
        Bills.Clear();
        PartyMatches.Clear();
        LedgerMatches.Clear();
        PartyIndex = -1;
        DebitLedger = "";
        CreditLedger = "";
        Amount = "";
        Reference = "";
        Narration = "";
        _autoNarration = "";
        // Cleared before the mode is set, so the money account follows Cash again.
        _moneyChosen = false;                    // a fresh voucher follows its mode again
        Mode = TenderMode.Cash;
        DefaultMoney();
    }

    /// <summary>Fills the narration from the standard list for a narration key; returns
    /// false when the key names no slot.</summary>
    public async Task<bool> PickNarrationAsync(KeyInput k, AppServices services)
    {
        var slot = NarrationPresets.Slot(k);
        if (slot is null) return false;
        var lines = await services.Accounts.StandardNarrationsAsync();
        // A slot past the end of the list, or one holding an empty line, shows a message and
        // leaves the narration as it is; either way the key counts as handled.
        if (slot.Value < lines.Count && lines[slot.Value].Length > 0)
            Narration = lines[slot.Value];
        else
            Status = NarrationPresets.Empty(slot.Value);
        return true;
    }

    /// <summary>The party-pane key for a key press, or null for a narration key pressed
    /// inside the narration.</summary>
    public static string? PartyKey(KeyInput k, bool inNarration)
        => inNarration && NarrationPresets.Slot(k) is not null ? null : ScreenKeys.VoucherParty.Find(k);
}
