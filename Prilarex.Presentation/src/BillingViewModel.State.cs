using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Prilarex.Presentation;

/// <summary>The retail sale bill.</summary>
public sealed partial class BillingViewModel : ObservableObject
{
    private readonly BillingServices _s;
    private readonly Session _session;
    private readonly StorePolicy _policy;
    private readonly Store _store;

    /// <summary>Shown where a trial receipt would be. Not an opening date, not a drawer key.</summary>
    public const string PracticeWords = "DEMO — practice bill, not the shop's real data";
    /// <summary>Non-null while editing a saved bill that had payments.</summary>
    private TenderMode? _modifyMode;

    // Header and current line — plain text, two-way bound.
    [ObservableProperty] private string _billNoText = "";
    [ObservableProperty] private string _dateText = "";
    [ObservableProperty] private string _partyText = "";
    [ObservableProperty] private Party? _party;
    [ObservableProperty] private string _itemText = "";
    [ObservableProperty] private string _qtyText = "";
    [ObservableProperty] private string _rateText = "";
    [ObservableProperty] private string _discText = "";
    [ObservableProperty] private string _billDiscText = "";

    [ObservableProperty] private int _row;                              // Lines.Count = the new row
    [ObservableProperty] private BillField _focus = BillField.Date;
    [ObservableProperty] private PopupKind _popup = PopupKind.None;
    [ObservableProperty] private int _popupIndex;
    [ObservableProperty] private PromptSpec? _prompt;

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private Severity _statusSeverity = Severity.Info;
    [ObservableProperty] private BillResult? _totals;
    [ObservableProperty] private bool _saving;

    // Payment.
    [ObservableProperty] private string? _lastBillText;
    [ObservableProperty] private string _payCash = "";
    [ObservableProperty] private string _payUpi = "";
    [ObservableProperty] private string _payUpiRef = "";
    [ObservableProperty] private string _payCard = "";
    [ObservableProperty] private string _payCredit = "";
    [ObservableProperty] private string _payPoints = "";
    [ObservableProperty] private decimal _returnCredit;
    [ObservableProperty] private string _approverUser = "";          // manager-override login
    [ObservableProperty] private string _approverPin = "";            // its PIN
    /// <summary>What the secret box is asking for, saying who may type it.</summary>
    public const string ApproverSecretLabel = "PIN or passphrase";
    /// <summary>Names the record it goes into, not the person approving it.</summary>
    public const string ManagerSecretLabel = "Manager PIN or passphrase";

    public ObservableCollection<BillLine> Lines { get; } = new();

    public ObservableCollection<ReturnedRow> Returned { get; } = new();

    public ObservableCollection<RecentBill> RecentBills { get; } = new();

    private readonly HashSet<string> _approved = new();

    private Func<Task>? _promptContinuation;

    private Func<char, Task>? _promptHandler;

    public IndexedProduct? LabelProduct { get; private set; }

    private string _idempotencyKey = Guid.NewGuid().ToString("N");

    /// <summary>Kept only for saving. It never prints.</summary>
    private string? _walkInMobile;

    private bool _pendingScanned;
    /// <summary>The challan to bill's keys while that is open; otherwise none.</summary>
    public IReadOnlyList<KeyHint>? HelpKeys
    {
        get { return ChallanBill != null ? ChallanBillMode.Hints : null; }
    }

    public BulkObservableCollection<object> PopupItems { get; } = new();

    /// <summary>Non-null while editing a saved bill.</summary>
    public Document? Modifying { get; private set; }
    public string? PendingCreateCode { get; private set; }

    [ObservableProperty] private string _pickerDetail = "";
    [ObservableProperty] private string _pickerTitle = "";
    private bool _pickByName;
    private bool _pickBalanceOnly;
    private bool _showingBills;
    private string _pickArea = "";
    private string _pickQuery = "";
    private Prilarex.Data.Party? _partyBefore;
    private string _partyTextBefore = "";
    private AccountsService? _accounts;
    private const string PickerHint = "Up and Down choose · Enter takes it · type a name to jump to it, 3 or more digits for a mobile, ? first to search every detail · F2 = new customer · Esc = close";

    [ObservableProperty] private string _buyerName = "";
    [ObservableProperty] private string _buyerAddress = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BuyerStateName))]
    private string _buyerState = "";

    // Home delivery, taken at payment where the shop has it on; a blank address is a counter sale.
    [ObservableProperty] private string _deliveryAddress = "";
    [ObservableProperty] private string _deliveryPhone = "";
    [ObservableProperty] private string _deliveryNotes = "";

    /// <summary>True once this bill's delivery boxes were gone through, so the save asks them once.</summary>
    private bool _deliveryAsked;

    private bool _freshFocus;
    private string? _lastListSearch;
    private bool _searchPending;
    private int _searchSeq;
    private bool _numLockSaid;
    private bool _suppressPartySearch;
    private string? _partyListDismissedFor;
    private Task? _partySearch;
    private int _partySeq;
    private int _repriced;
    public const string CreditNeedsCustomer = "Credit needs a customer. Type their mobile number or name in the Mobile / Customer box (F1 lists them) and press Enter, then Ctrl+W to pay.";
    private Action<Batch>? _pendingBatchCallback;
    private const string SaveBarcodeTitle = "Save barcode?";
    private bool _askQtyNext;
    private (string, string)? _weightHint;
    private Task? _marginCheck;
    private (int, BillLine)? _lastRemoved;
    private BillDraft? _discarded;
    private bool _returnToPaymentAfterPrompt;
    private string? _cashPrefill;
    private bool _cashRefused;
    private bool _savedAfterError;
    private int _failedSaves;
    private CancellationTokenSource? _autosaveCts;
    private Task? _autosave;
    private bool _recoveryOffered;
    public const string ModifyCannotHold = "A bill being changed can't be held. Finish the change (End) or leave it (Esc).";
    private List<string> _returnDocNos = new();
    public const string CopyBillKey = "copy-bill";
    private BillClipboard? _ownClipboard;
    private PasteRun? _paste;
    private Guid? _lastItemId;
    private DateTime? _wholeListOf;
    private ItemDetailPane? _detail;
    [ObservableProperty] private string _freeText = "";
    [ObservableProperty] private string _lotTitle = "";
    private LotAsk? _lotAsk;
    [ObservableProperty] private string _unitText = "";

    public event Action<string>? Navigate;

    public IReadOnlyList<KeyHint> Hints => ScreenKeys.SaleBill.Hints;

    /// <summary>Shown where a trial receipt would be. Empty for a real bill. Not an opening date,
    /// not a drawer key.</summary>
    public string PracticeMark => _store.IsDemo ? PracticeWords : "";

    /// <summary>Non-null while billing a challan to bill.</summary>
    public ChallanBillMode? ChallanBill { get; private set; }

    public BillingProfile Profile { get; }

    /// <summary>Which columns this bill has (<see cref="BillColumns"/>).</summary>
    public IReadOnlyList<BillColumn> Columns => BillColumns.For(_policy, _store.Regime);

    public BillPanels Panels { get; }

    /// <summary>The manager who approved this bill's discounts or extra lines, or null.</summary>
    public Guid? ApproverId { get; private set; }

    /// <summary>The approval the bill was made under, or null.</summary>
    public Approval? Approval { get; private set; }

    /// <summary>
    /// The approval is tied to product, rate, discount, free quantity and quantity together.
    /// Changing any one of them gives a different key, so the earlier approval no longer matches.
    /// </summary>
    private static string OverrideKey(BillLine l)
        => ManagerApproval.Key(l.ProductId, l.Rate, l.DiscPercent, l.TypedFree, l.Qty);

    public string PickerKeys => PartyPicker.Help;

    public ListFind PartyFind { get; }

    public Party? EditParty { get; private set; }
    public string? NewPartyText { get; private set; }
    public string? NewPartyAddress { get; private set; }
    public string? NewPartyState { get; private set; }

    /// <summary>
    /// Created only when first needed, and reused after that.
    /// </summary>
    private AccountsService Accounts => _accounts ??= _s.Accounts ?? new AccountsService(_s.Dbs, _s.Clock);

    public string BuyerStateName => GstStates.Name(BuyerState.Trim());

    private (DiskLevel Level, string Text) Disk => _s.Disk?.Check() ?? (DiskLevel.Ok, "");

    public decimal Total => Totals?.Total ?? 0m;
    /// <summary>
    /// This can be negative when the return credit exceeds the bill total.
    /// </summary>
    public decimal NetDue => Total - ReturnCredit;

    /// <summary>What the bill saves the customer, against the sale prices the shelf
    /// carries (<see cref="ReceiptService.MrpSaving"/>).</summary>
    public decimal MrpSaving => Totals != null
        ? ReceiptService.MrpSaving(Lines.Select(l => (l.Mrp, l.Qty, l.Amount)))
        : 0m;

    /// <summary>The tax line's words: a tax-free bill reads zero, not blank.</summary>
    public string GstText
    {
        get
        {
            var add = Totals;
            if (add is null) return "0.00";
            // The parts actually charged. CGST+SGST for an intra-state line, IGST for an
            // inter-state one, and Cess where the rate bears it — a never-registered
            // shop is charged none at all, so all three stay zero.
            var parts = new List<string>();
            // CGST and SGST always appear as a pair, even when only one of them is non-zero.
            if (add.Cgst != 0 || add.Sgst != 0) parts.Add($"CGST {add.Cgst:0.00} + SGST {add.Sgst:0.00}");
            if (add.Igst != 0) parts.Add($"IGST {add.Igst:0.00}");
            if (add.Cess != 0) parts.Add($"Cess {add.Cess:0.00}");
            return parts.Count > 0 ? string.Join(" + ", parts) : "0.00";
        }
    }

    public decimal TenderedOthers => N(PayUpi) + N(PayCard) + N(PayCredit) + PointsValue;
    /// <summary>
    /// Points are converted at the store's point value and rounded to money. At 0.25 a point, 200
    /// points are worth 50.00.
    /// </summary>
    public decimal PointsValue => Rounding.Money(N(PayPoints) * _policy.LoyaltyPointValue);

    /// <summary>Cash due after the non-cash tenders. Extra money taken is shown as change.</summary>
    public decimal CashDue => Math.Max(0m, NetDue - TenderedOthers);

    /// <summary>Change is cash received more than cash due, plus whatever is left when a bill
    /// is given in goods: a negative <see cref="NetDue"/> is quantity going back, and what is
    /// left over of it is owed like any other change.</summary>
    public decimal Change => Math.Max(0m, N(PayCash) - CashDue) + Math.Max(0m, -NetDue);

    /// <summary>True when the cursor is on the not-yet-created bottom row.</summary>
    public bool IsNewRow => Row >= Lines.Count;
    /// <summary>
    /// Null on the new row, so callers must check it before use.
    /// </summary>
    public BillLine? CurrentLine => IsNewRow ? null : Lines[Row];

    private static decimal N(string s)
    {
        // NumberStyles.Number accepts , as a group separator and a leading / trailing
        // sign. No exceptions: TryParse only, so a malformed value never throws.
        if (!decimal.TryParse(s.Replace(",", "").Trim(), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var v)) return 0m;
        // Rounded to money so every tender sum and comparison works on the same precision.
        return Rounding.Money(v);
    }

    private DateOnly Today => FinancialYear.Today(_s.Clock, _store.TimeZone);

    // ── New bill / focus ─────────────────────────────────────────────────────

    public void NewBill()
    {
        Lines.Clear();
        _lastRemoved = null;
        ItemText = ""; QtyText = ""; RateText = ""; DiscText = ""; BillDiscText = "";
        PartyText = ""; FreeText = "";
        PayCash = PayUpi = PayUpiRef = PayCard = PayCredit = PayPoints = "";
        // All edit, challan, exchange and approval state is cleared here, so nothing from the last
        // bill carries into the next.
        Modifying = null; _modifyMode = null; ChallanBill = null; PendingCreateCode = null; _pendingScanned = false; Party = null; ReturnCredit = 0m;
        _returnDocNos = new List<string>(); ExchangeLink = null; Returned.Clear();
        ApproverId = null; Approval = null; _approved.Clear();
        _cashPrefill = null; _cashRefused = false;
        _walkInMobile = "";
        Row = 0; Popup = PopupKind.None; Prompt = null;
        BuyerName = ""; BuyerAddress = ""; BuyerState = "";
        DeliveryAddress = DeliveryPhone = DeliveryNotes = ""; _deliveryAsked = false;
        _pickBalanceOnly = false; _pickArea = ""; _showingBills = false; _partyBefore = null; _partyTextBefore = "";
        PickerDetail = ""; PartyFind.Text = ""; PartyFind.NotFound = false;
        DateText = Today.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        // Every new bill gets a fresh key, so it is never saved under the key of the bill before
        // it.
        _idempotencyKey = Guid.NewGuid().ToString("N");
        BillNoText = "New bill";
        // The first field follows the profile: date, else customer, else straight to items.
        Focus = Profile.AskDate ? BillField.Date : Profile.AskParty ? BillField.Party : BillField.Item;
        Recalculate();
        // The product index is refreshed only if older than three minutes, so rapid new bills do
        // not reload it each time.
        _s.Index.RefreshIfOlderThan(TimeSpan.FromMinutes(3));
    }

    private void Say(string msg, Severity sev = Severity.Info)
    {
        Status = msg;
        StatusSeverity = sev;
    }

    // ── Typing — header and current-line fields ─────────────────────────────

    public async Task TypeAsync(string text)
    {
        // The first key after focus lands replaces the box's text instead of appending to it. The
        // flag is used once and then cleared.
        var fresh = _freshFocus; _freshFocus = false;
        switch (Focus)
        {
            case BillField.Date:
                DateText = A(DateText); break;
            case BillField.Party:
                PartyText = A(PartyText);
                // Latest only: a list written later must not be drawn while the first is
                // still reading.
                var typed = _partySearch; if (typed is not null) await typed;
                break;
            case BillField.Item:
                ItemText = A(ItemText); break;
            case BillField.Qty:
                QtyText = A(QtyText); break;
            case BillField.Free:
                FreeText = A(FreeText); break;
            case BillField.Rate:
                RateText = A(RateText); break;
            case BillField.Disc:
                DiscText = A(DiscText); break;
            case BillField.BillDisc:
                BillDiscText = A(BillDiscText); break;
            case BillField.PayCash:
                PayCash = M(PayCash); break;
            case BillField.PayUpi:
                PayUpi = M(PayUpi); break;
            case BillField.PayUpiRef:
                PayUpiRef = A(PayUpiRef); break;
            case BillField.PayCard:
                PayCard = M(PayCard); break;
            case BillField.PayCredit:
                PayCredit = M(PayCredit); break;
            case BillField.PayPoints:
                PayPoints = A(PayPoints); break;
            case BillField.BuyerName:
                BuyerName = A(BuyerName); break;
            case BillField.BuyerAddress:
                BuyerAddress = A(BuyerAddress); break;
            case BillField.BuyerState:
                BuyerState = A(BuyerState); break;
            case BillField.DeliveryAddress:
                DeliveryAddress = A(DeliveryAddress); break;
            case BillField.DeliveryPhone:
                DeliveryPhone = A(DeliveryPhone); break;
            case BillField.DeliveryNotes:
                DeliveryNotes = A(DeliveryNotes); break;
        }

        string A(string v) => fresh ? text : v + text;
        // The amount fields refuse what is not money.
        string M(string v) => Num.IsMoney(A(v)) ? A(v) : v;
    }

    private void OnItemTextChanged()
    {
        var w = ItemText.Trim();
        // Only name-like text is remembered as the last list search. A scanned code never replaces
        // it.
        if (w != "" && !w.All(char.IsDigit)) _lastListSearch = w;

        // Empty or all-digit text is a code or barcode, not a name. No list is searched, and a
        // search still waiting is cancelled so it cannot pop a list up later.
        if (w == "" || w.All(char.IsDigit)) { _searchPending = false; if (Popup == PopupKind.ItemList) Popup = PopupKind.None; return; }
        // With no delay set, the search runs on every keystroke, synchronously.
        if (SearchDelayMs <= 0) { ShowSearch(w); return; }

        _searchPending = true;
        var seq = ++_searchSeq;
        var ctx = SynchronizationContext.Current;
        // Debounce. Each keystroke bumps _searchSeq, and only the callback whose seq still matches
        // runs, so a burst of typing searches once, for the final text. The result is posted back
        // to the captured context because it touches bound properties. ctx is assumed non-null, so
        // this must be entered on the UI thread.
        Task.Delay(SearchDelayMs).ContinueWith(_ => ctx!.Post(_ =>
        {
            // ItemText is read again here rather than captured, so the search uses what the box
            // holds when the pause ends.
            if (_searchPending && seq == _searchSeq) { _searchPending = false; ShowSearch(ItemText.Trim()); }
        }, null), TaskScheduler.Default);
    }

    /// <summary>How long typing pauses before the search runs, in milliseconds. Only a pause: every
    /// keystroke still finds every item, just not on its own heels.</summary>
    public int SearchDelayMs { get; set; }

    /// <summary>Runs a search that was waiting, now — for Enter, which would otherwise
    /// read a list that has not caught up with what was typed.</summary>
    private void FlushSearch()
    {
        if (!_searchPending) return;
        _searchPending = false;
        var w = ItemText.Trim();
        // A waiting search is dropped, not run, once focus has left the item box or the text has
        // become a code.
        if (Focus != BillField.Item || w == "" || w.All(char.IsDigit)) return;
        ShowSearch(w);
    }

    /// <summary>Finds the search and shows what it found. A search that found nothing says so:
    /// a new item is <c>F2</c>.</summary>
    private void ShowSearch(string t)
    {
        var matches = _s.Index.Search(t, take: 40);
        if (matches.Count > 0) ShowFound(t, matches);
        else
        {
            if (Popup == PopupKind.ItemList) Popup = PopupKind.None;
            Say($"No item matches '{t}'. Press F2 to create it as a new item (you can scan its barcode there).",
                Severity.Warn);
        }
    }

    /// <summary>Shows a list of items as the item-search popup.</summary>
    private void ShowItems(IReadOnlyList<IndexedProduct> items)
    {
        PopupItems.ReplaceAll(items);
        PopupIndex = 0;
        Popup = PopupKind.ItemList;
        ItemListShown(items.Count);
    }

    /// <summary>Follows a balance as it is typed. It is the amount still to be paid, so the
    /// moment another tender is added the cash box must show what is left over,
    /// not what was first asked for. Only while nothing else has been typed: a number put
    /// there by hand is never overwritten.</summary>
    private void RefillCash()
    {
        // The cash box is only refilled while it still holds exactly the value this method last
        // put there. Anything typed by hand, including clearing it, stops the refill.
        if (Popup != PopupKind.Payment || _cashPrefill is null || PayCash != _cashPrefill) return;
        // With nothing left to pay, the box is emptied rather than showing 0.00.
        PayCash = _cashPrefill = CashDue > 0 ? CashDue.ToString("0.00", CultureInfo.InvariantCulture) : "";
    }

    // ── Key handling ─────────────────────────────────────────────────────────

    public async Task<bool> KeyAsync(KeyInput k)
    {
  // While a save is running every key is swallowed, so nothing can edit the bill under it.
  if (Saving) return true;
        // Nothing that edits the bill reaches it while a challan has to be finished first.
        if (ChallanBill?.Refuses(k, Popup, Focus) is { } refused) { Say(refused, Severity.Warn); return true; }
        if (k.NumLockOff && !_numLockSaid) { _numLockSaid = true; Say("Num Lock is off. The number pad still types numbers.", Severity.Warn); }
        // Any key other than plain typing first runs a search still waiting. Enter or an arrow
        // then acts on a list that matches the box.
        if (k.Key != K.Char || k.Ctrl || k.Alt) FlushSearch();
        // The confirmation that asks to save a barcode is one question, not a popup:
        // a number typed over it goes on onto the line, and F3 saves that barcode from
        // the list. Answered, it behaves as before.
        if (Popup == PopupKind.Prompt && Prompt?.Title == SaveBarcodeTitle
            && k.Key == K.Char && !k.Ctrl && !k.Alt && (char.IsDigit(k.Ch) || k.Ch == '.'))
        {
            ClosePrompt();
            _promptHandler = null;
            Say("Barcode not saved (you went on typing). F3 in the item list saves it later.",
                Severity.Warn);
            // False lets the same digit fall through to the field, so the number typed over the
            // question is not lost.
            return false; // the key goes on onto the line, not into the prompt
        }
        if (Popup == PopupKind.Prompt) return await PromptKeyAsync(k);
        // These popups only display. Every key is consumed, and Esc or Enter just closes them.
        if (Popup is PopupKind.Profit or PopupKind.TaxDetail or PopupKind.Help)
        {
            // These read and close.
            if (k.Key is K.Esc or K.Enter) Popup = PopupKind.None;
            return true;
        }
        if (Popup == PopupKind.Payment) return await PaymentKeyAsync(k);
        if (Popup is PopupKind.Buyer or PopupKind.Delivery) return await BuyerKeyAsync(k);

        // The party list is open: Up/Down move the highlight, Enter picks, Esc closes.
        if (Popup == PopupKind.PartyList && Focus == BillField.Party && await PartyListKeyAsync(k))
            return true;

        // The modal item list is open: arrows move, Enter picks, Esc closes.
        if ((Popup is PopupKind.ItemList or PopupKind.BatchList or PopupKind.HeldList) && await ListKeyAsync(k)) return true;

        // ---- Function keys (global, work in every field) --------------------
        if (k.Key == K.Char && k.Ctrl && !k.Alt && k.Ch == 'L') { await OpenPartyListAsync(); return true; }

        // Ctrl+W / End: take the line and open payment.
        if ((k.Key == K.Char && k.Ctrl && k.Ch == 'W') ||
            (k.Key == K.End && Focus == BillField.Item && IsNewRow && ItemText == ""))
        {
            // Payment opens only if the row being typed was taken. On failure the cursor stays on
            // the row so the message can be read.
            if (await TakeEntryRowAsync()) OpenPayment();
            return true;
        }
        if (k.Key == K.F4 && !k.Alt)
        {
            // False means the line was refused, so focus stays on its cells.
            if (!await TakeTypedLineAsync()) return true; // rate said back to the cells; don't move on
            Focus = BillField.BillDisc;
            Say("Bill discount: type amount, or a % (e.g. 5%), then Enter", Severity.Info);
            return true;
        }
        if (k.Key == K.F11)  // finish *and* take the cash leg at once
        {
            if (await TakeEntryRowAsync())
            {
                OpenPayment();
                Focus = BillField.PayCash;
            }
            return true;
        }
        if (k.Key == K.F10 && k.Alt) { ShowProfit(); return true; }
        if (k.Key == K.F10) { Popup = PopupKind.TaxDetail; return true; }
        if (k.Key == K.F1 && k.Ctrl) { Popup = PopupKind.Help; return true; }
        if (k.Key == K.F12 && k.Mods == Mods.None) { Navigate?.Invoke("calculator"); return true; }
        if (k.Key == K.Char && k.Alt && k.Ch == 'H') { await HoldAsync(); return true; }
        // Alt+R and Ctrl+P both open the held bills list.
        if (k.Key == K.Char && (k.Alt ? k.Ch == 'R' : k.Ctrl && k.Ch == 'P')) { await ShowHeldAsync(); return true; }  // "hold & reload"
        if (k.Key == K.Char && k.Alt && k.Ch == 'L') { await LastDealAsync(); return true; }
        if (k.Key == K.Char && k.Ctrl && k.Ch == 'D')
        {
            if (IsNewRow) Say(Lines.Count == 0 ? "No lines to remove." : "Choose the line first: ↑ ↓ or click it, then Ctrl+D.", Severity.Info);
            else AskDeleteLine();
            return true;
        }
        if (k.Key == K.Char && k.Ctrl && k.Ch == 'Z') { await UndoAsync(); return true; }
        if (k.Key == K.Char && k.Ctrl && ScreenKeys.SaleBill.Find(k) == CopyBillKey) { await CopyBillAsync(); return true; }
        // Delete removes a line only while focus is on an existing line's cell. In a header or
        // payment box it stays an editing key.
        if (k.Key == K.Delete && !IsNewRow && OnLine(Focus))
        {
            AskDeleteLine();
            return true;
        }
        if (k.Key == K.Char && k.Alt && k.Ch == 'W')
        {
            await ReadScaleAsync();
            return true;
        }
        if (k.Key == K.Esc) { EscapeBill(); return true; }

        // ---- Per-field ------------------------------------------------------
        return Focus switch
        {
            BillField.Date => await DateKeyAsync(k),
            BillField.Party => await PartyKeyAsync(k),
            BillField.Item => await ItemKeyAsync(k),
            BillField.Qty or BillField.Rate or BillField.Disc or BillField.Free or BillField.Unit => await CellKeyAsync(k),
            BillField.BillDisc => BillDiscKey(k),
            _ => false,
        };
    }

    private async Task<bool> DateKeyAsync(KeyInput k)
    {
        if (k.Key is not (K.Enter or K.Down)) return false;
        if (!TryParseDate(DateText, out var d))
        {
            Say("Date not understood. Type it as dd-mm-yyyy.", Severity.Error);
            return true;
        }
        // Today comes from the store's time zone, not the machine's, so "future" is judged by the
        // shop's date.
        if (d > Today)
        {
            Say("Date cannot be in the future.", Severity.Error);
            return true;
        }
        // The date is written back in one fixed form, whatever shorthand was typed.
        DateText = d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        Focus = Profile.AskParty ? BillField.Party : BillField.Item;
        // The list opens quietly on arrival from the date, so it does not replace the status line
        // with picker text.
        if (Focus == BillField.Party) await OpenPickerAsync(quiet: true);
        return true;
    }

    /// <summary>Fast date capture: 150226, 150 226, 15/02/26, 15-02-2026, 15.02.26, 15 feb,
    /// feb 15 — all read day-first (Indian convention), centuries and abbreviations expand.</summary>
    private bool TryParseDate(string s, out DateOnly d) => Dates.TryParse(s, Today, out d);

    /// <summary>Recalculates every line's <see cref="BillLine.MasterRate"/> after an option change, and
    /// re-prices lines that were still on the old option. Returns how many were re-priced.</summary>
    private int Reprice()
    {
        var n = 0;
        foreach (var l in Lines)
        {
            var p = _s.Index.Get(l.ProductId);
            if (p is null) continue;
            var (master, name) = MasterFor(p, l.Factor, l.PackPrice, l.IsPack, l.BatchPrice, l.LotMrp);
            // When the master rate has not moved, only the name is refreshed. For example, a level
            // name can change while the amount stays the same.
            if (master == l.MasterRate) { l.RateName = name; continue; }  // unchanged, but keep the name in step
            // This must be read before MasterRate is overwritten. A line counts as "on master"
            // only when its rate exactly equals the old master.
            var wasOnMaster = l.Rate == l.MasterRate;
            l.MasterRate = master;
            l.RateName = name;
            // Worked example: the master goes from 100 to 95. A line at 100 follows it to 95 and
            // is counted. A line typed at 98 keeps 98 and only gets the new MasterRate.
            if (wasOnMaster) { l.Rate = master; n++; }  // a hand-typed rate is left alone
        }
        return n;
    }

    private (decimal Master, string RateName) MasterFor(IndexedProduct p, decimal factor, decimal? packPrice,
        bool isPack, decimal batchPrice, decimal lotMrp = 0m)
        => MasterFor(p, Party?.RateLevel ?? PriceLevel.None, factor, packPrice, isPack, batchPrice, lotMrp);

    /// <summary>The shelf rate for a product at a price <i>level</i>, and the level's name.</summary>
    public static (decimal Master, string RateName) MasterFor(IndexedProduct p, PriceLevel level,
        decimal factor, decimal? packPrice,
        bool isPack, decimal batchPrice, decimal lotMrp = 0m)
    {
        var levelRate = Prices.LevelRate(level, p.RateA, p.RateB, p.RateC);
        var master = Prices.Master(p.SalePrice, levelRate, factor, packPrice, isPack, batchPrice);
        // MRP is the ceiling (MrpLots.WithinMrp): when the picked lot carries its own MRP,
        // the computed master is held to it.
        if (lotMrp > 0m) master = MrpLots.WithinMrp(master, new Batch { BatchNo = "", Mrp = lotMrp }, factor);
        // A pack price has no level name, and a level with no rate (0) falls back to the sale
        // price, so no name is shown then either.
        var rateName = packPrice is null && levelRate > 0 ? Prices.Name(level) : "";
        return (master, rateName);
    }

    private async Task OpenPickerAsync(bool quiet = false)
    {
        _pickBalanceOnly = false; _pickArea = "";
        PartyFind.Text = ""; PartyFind.NotFound = false;
        // The task is kept in _partySearch so typing in the customer box can wait for it.
        _partySearch = ShowPartiesAsync("", quiet, Party?.Id); await _partySearch;
    }

    // ── Ctrl+L: named customer list ─────────────────────────────────────────

    /// <summary>Opens the customer list. A line still being typed is taken first; if it cannot
    /// be, the cursor stays where it is.</summary>
    private async Task OpenPartyListAsync()
    {
        if (Focus != BillField.Party)
        {
            // If the line being typed cannot be taken, nothing moves and the list stays shut.
            if (!await TakeTypedLineAsync()) return;
            Popup = PopupKind.None;
            // The row is parked on the new bottom row before focus moves to the customer box.
            Row = Lines.Count;
            Focus = BillField.Party;
        }
        await OpenPickerAsync();
    }

    /// <summary>
    /// Null unless the customer list is open and the index is in range, so a stale index never
    /// reads past the items.
    /// </summary>
    private object? Highlighted => Popup == PopupKind.PartyList
        && PopupIndex >= 0 && PopupIndex < PopupItems.Count ? PopupItems[PopupIndex] : null;

    private void ShowPickerDetail()
    {
        PickerDetail = Highlighted switch
        {
            CashLedger c => PartyPicker.CashDetail(c),
            Party c => PartyPicker.Detail(c),
            _ => "",
        };
    }

    private void SetPickerIndex(int i)
    {
        // Setting PopupIndex to its current value raises no change, so the detail is redrawn here
        // directly instead.
        if (PopupIndex == i) { _showingBills = false; ShowPickerDetail(); }
        else PopupIndex = i;
    }

}
