using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>Sale return screen logic.</summary>
public sealed partial class ReturnViewModel : ObservableObject
{
    private readonly SalesService sales;
    private readonly CatalogService catalog;
    private readonly QueryService queries;
    private readonly Session session;

    // Customer prompt
    [ObservableProperty] private bool _partyListOpen;
    private string? _partyListDismissedFor;
    [ObservableProperty] private int _partyIndex;

    // Bill picker
    [ObservableProperty] private ReturnField _focus;
    [ObservableProperty] private string _partyText;
    [ObservableProperty] private Party? _party;
    [ObservableProperty] private string _billNoText;
    [ObservableProperty] private Document? _bill;
    [ObservableProperty] private int _row;
    [ObservableProperty] private string _reason;
    [ObservableProperty] private TenderMode _refundMode;
    [ObservableProperty] private string _status;
    [ObservableProperty] private bool _billListOpen;
    [ObservableProperty] private int _billIndex;
    [ObservableProperty] private Approval? _approval;
    private string _key;

    /// <summary>Status after a return adjusted in a bill (exchange) has been saved.</summary>
    public const string AdjustedInBill = "Adjusted against this bill (cash)";

    // Set when the bill looked up was changed into a newer one: the old number and
    // the id of the bill it became.
    private (string OldNo, Guid NewId)? _changedInto;

    // Setting Party fills PartyText, and the customer list is live; it must not
    // take that as the cashier typing a second word.
    private bool _settingParty;

    private Task? _partySearch;
    private int _partySeq;

    public ReturnViewModel(SalesService sales, CatalogService catalog, QueryService queries, Session session)
    {
        this.sales = sales;
        this.catalog = catalog;
        this.queries = queries;
        this.session = session;
        Lines = new ObservableCollection<ReturnLine>();
        Bills = new ObservableCollection<Document>();
        PartyMatches = new ObservableCollection<Party>();
        _partyText = "";
        _billNoText = "";
        _reason = "";
        _status = "";
        // The key goes with every save attempt and is replaced only after a save succeeds, so a
        // retry after a failed or unconfirmed save sends the same key and can come back marked
        // WasDuplicate instead of posting a second return.
        _key = Guid.NewGuid().ToString("N");
        Returned = Array.Empty<ReturnedRow>();
    }

    public ObservableCollection<ReturnLine> Lines { get; }
    public ObservableCollection<Document> Bills { get; }
    public ObservableCollection<Party> PartyMatches { get; }
    public IReadOnlyList<KeyHint> Hints => HintsFor(InBill);

    /// <summary>
    /// The screen's keys. Outside a bill the cashier chooses how the money goes
    /// back; inside one the return adjusts the bill and no refund key is shown.
    /// </summary>
    public static IReadOnlyList<KeyHint> HintsFor(bool inBill)
    {
        var hints = new List<KeyHint>
        {
            new("↓ / F1", "Pick bill"),
            new("Space / + / number", "Return"),
            new("D / E / R", "Damaged / Expired / Restock"),
            new("Enter / Ctrl+W", "Reason"),
        };
        if (!inBill) hints.Add(new("C U K A", "Refund cash/UPI/card/account"));
        hints.Add(new("End", "Save"));
        hints.Add(new("Esc", "Back"));
        return hints;
    }

    /// <summary>True when reached from F4 on a bill: the result adjusts that bill.</summary>
    public bool InBill { get; init; }

    /// <summary>Linked to the return when it is saved inside a bill; not used outside one.</summary>
    public Guid? ExchangeLink { get; init; }

    /// <summary>What to say after a return is saved: the adjustment, not a refund.</summary>
    public static string SavedLine(PostResult r, bool inBill)
        => $"Return saved {r.DocNo} · ₹{r.Total:0.00} "
           + (inBill ? "adjusted against this bill" : "refund")
           + (r.WasDuplicate ? " (already saved earlier)" : "");

    public PostResult? Result { get; private set; }

    public IReadOnlyList<ReturnedRow> Returned { get; private set; }
    public event Action<PostResult?>? Completed;

    /// <summary>Refund is always computed, never typed.</summary>
    public decimal Total => Lines.Sum(static l => l.Amount);

    /// <summary>Loads a sale and lists its lines for return.</summary>
    public async Task LoadBillAsync(Guid docId)
    {
        var doc = await queries.DocumentAsync(session, docId);
        if (doc is null || doc.Type != DocType.Sale) { Status = "Bill not found."; return; }
        if (doc.Status == DocStatus.Cancelled) { Status = doc.DocNo + " is cancelled."; return; }

        // Cleared on every load, so an earlier redirect cannot send Enter to the wrong bill.
        _changedInto = null;
        // Looked up before the returned quantities: a bill that was changed into
        // another one is returned against the newer bill.
        var current = await ChangedIntoAsync(doc.Id);
        if (current is not null)
        {
            // Clearing Bill makes SaveAsync refuse until the newer bill is loaded. The old number
            // is kept in the box so that Enter can match it.
            Bill = null; Lines.Clear(); BillNoText = doc.DocNo; Focus = ReturnField.BillNo;
            _changedInto = (doc.DocNo, current.Id);
            Status = $"{doc.DocNo} was changed into {current.DocNo}. Make the return against {current.DocNo}. Enter = open {current.DocNo}.";
            return;
        }

        var returnedBefore = await queries.ReturnedQuantitiesAsync(doc.Id);
        // The free-return query runs only when some line was sold with free units. Otherwise the
        // empty map gives 0 for every line.
        var returnedFreeBefore = doc.Lines.Any(static l => l.TypedFreeQty > 0)
            ? await queries.ReturnedFreeAsync(doc.Id)
            : new();

        Bill = doc; BillNoText = doc.DocNo; Lines.Clear();
        foreach (var l in doc.Lines.OrderBy(static l => l.LineNo))
        {
            Lines.Add(new ReturnLine
            {
                OriginalLineId = l.Id, Name = l.ProductName, Unit = l.Unit,
                Sold = l.Qty, ReturnedBefore = returnedBefore.GetValueOrDefault(l.Id),
                Mrp = l.Mrp, Rate = l.UnitPrice, LineTotal = l.LineTotal,
                FreeSold = l.TypedFreeQty, FreeReturnedBefore = returnedFreeBefore.GetValueOrDefault(l.Id),
            });
        }
        // Any change to a line, such as its quantity, free units or disposition, raises Total, so
        // the refund shown follows the grid.
        foreach (var l in Lines) l.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Total));

        if (doc.PartyId is { } pid)
        {
            SetParty(await queries.PartyAsync(pid));
            // The refund goes to the customer's account by default only outside a bill. Inside
            // one, the mode is ignored and cash is sent.
            if (!InBill) RefundMode = TenderMode.Credit; // default refund to the credit account
        }
        // A cash bill has no customer to refund to: an earlier bill's customer and account refund go.
        else { SetParty(null); PartyText = ""; if (RefundMode == TenderMode.Credit) RefundMode = TenderMode.Cash; }
        Row = 0; OnFree = false; Focus = ReturnField.Grid;
        // Raised by hand because the setter does not notify when Row is already 0. Setting Row
        // directly also skips OnRowChanged.
        OnPropertyChanged(nameof(Row));
        Status = $"{doc.DocNo} dated {doc.BusinessDate:dd-MM-yyyy} · ₹{doc.Total:0.00}."
                 + " Space = return all of an item, or type quantity." + (HasFree ? FreeHint : "");
    }

    /// <summary>Follow the note forward: old bill, then any bill made from it.</summary>
    private async Task<Document?> ChangedIntoAsync(Guid billId)
    {
        Document? latest = null;
        var id = billId;
        // The limit of 100 hops stops the walk if the replacement notes ever loop back on
        // themselves.
        for (var hops = 0; hops < 100; hops++)
        {
            var next = await queries.ReplacedByAsync(id);
            if (next is null) break;
            var current = await queries.LatestRevisionAsync(next.NewBillId);
            // Stops when there is no latest revision, or when the revision is the bill already
            // reached, so the walk cannot stand still and repeat.
            if (current is null || current.Id == id) break;
            latest = current;
            id = current.Id;
        }
        return latest;
    }

    private async Task SearchPartiesAsync(string text)
    {
        // Each search takes a number. A reply that arrives after a newer search has started is
        // dropped at the check below, so an older, slower search cannot overwrite newer matches.
        var seq = ++_partySeq;
        var found = await catalog.SearchPartiesAsync(PartyKind.Customer, text, 30, false);
        if (seq != _partySeq || Focus != ReturnField.Party) return; // superseded or already jumping
        PartyMatches.Clear();
        foreach (var p in found) PartyMatches.Add(p);
        PartyIndex = 0;
        PartyListOpen = found.Count > 0;
        OnPropertyChanged(nameof(PartyIndex));
        Status = found.Count > 0
            ? "↑↓ choose · Enter = take · Esc then Enter = no customer (all bills)"
            : "No customer matches '" + text.Trim() + "'. Enter = go on without a customer.";
    }

    partial void OnPartyTextChanged(string value)
    {
        // SetParty writes PartyText itself. Without this guard, choosing a customer would start a
        // fresh search and reopen the list.
        if (_settingParty || Focus != ReturnField.Party) return;
        // Editing the text away from the chosen customer's name drops that customer. Stale bills
        // must not stay tied to a name that is no longer shown.
        if (Party is not null && value != Party.Name) Party = null;
        // Fewer than two non-blank characters start no search. For example, "a" closes the list
        // and "ab" searches.
        _partySearch = value.Trim().Length >= 2 ? SearchPartiesAsync(value) : null;
        if (_partySearch is null) PartyListOpen = false;
    }

    private void SetParty(Party? p)
    {
        _settingParty = true;
        try { Party = p; if (p is not null) PartyText = p.Name; }
        finally { _settingParty = false; }
        PartyListOpen = false;
    }

    /// <summary>Text pasted or keyed into the customer box (scan/autocomplete lands
    /// here too, not in KeyAsync).</summary>
    public async Task TypeAsync(string text)
    {
        // Awaits the search that the typing started, so the caller sees the list already filled
        // in.
        if (Focus == ReturnField.Party) { PartyText += text; if (_partySearch is { } s) await s; }
        else if (Focus == ReturnField.Reason) Reason += text;
    }

    private async Task LoadBillListAsync()
    {
        var bills = await queries.PostedSalesAsync(Party?.Id, 50);
        Bills.Clear();
        foreach (var d in bills) Bills.Add(d);
        BillIndex = 0; BillListOpen = Bills.Count > 0;
        OnPropertyChanged(nameof(BillIndex));
        if (Bills.Count == 0) Status = "No bills found.";
    }

    // A click in a box moves the keyboard focus there.
    public void ClickedInto(ReturnField f)
    {
        if ((f == ReturnField.Party || f == ReturnField.BillNo || f == ReturnField.Reason) && Focus != f)
            Focus = f;
    }

    public void ClickedLine(int i)
    {
        // Clicks on lines are ignored while a picker list is open, so the list keeps the keyboard.
        if (i < 0 || i >= Lines.Count || PartyListOpen || BillListOpen) return;
        Row = i;
        Focus = ReturnField.Grid;
    }

    public async Task<bool> KeyAsync(KeyInput k)
    {
        if (PartyListOpen)
        {
            switch (k.Key)
            {
                case K.Down: PartyIndex = Math.Min(PartyMatches.Count - 1, PartyIndex + 1); return true;
                case K.Up: PartyIndex = Math.Max(0, PartyIndex - 1); return true;
                // Remembers the text the list was closed for. Enter on that same text then goes on
                // without a customer instead of opening the same list again.
                case K.Esc: PartyListOpen = false; _partyListDismissedFor = PartyText.Trim();
                    Status = "Enter = go on without a customer (all bills)."; return true;
                case K.Enter: SetParty(PartyMatches[PartyIndex]); Focus = ReturnField.BillNo; return true;
            }
        }
        if (BillListOpen)
        {
            switch (k.Key)
            {
                case K.Down: BillIndex = Math.Min(Bills.Count - 1, BillIndex + 1); return true;
                case K.Up: BillIndex = Math.Max(0, BillIndex - 1); return true;
                case K.Esc: BillListOpen = false; return true;
                case K.Enter: BillListOpen = false; await LoadBillAsync(Bills[BillIndex].Id); return true;
            }
            // While the bill list is open, every other key is swallowed. The customer list lets
            // unhandled keys fall through to the focused field.
            return true;
        }
        if (k.Key == K.Esc)
        {
            if (Focus is ReturnField.Refund or ReturnField.Reason) Focus = ReturnField.Grid;
            else Completed?.Invoke(null);
            return true;
        }

        switch (Focus)
        {
            case ReturnField.Party:
                if (k.Key == K.Enter && Party is not null && PartyText == Party.Name) { Focus = ReturnField.BillNo; return true; }
                // A search may still be in flight from the typing before Enter; once it
                // is done, an open list is taken at its current choice.
                if (k.Key == K.Enter && _partySearch is { IsCompleted: false } sp)
                {
                    await sp;
                    if (PartyListOpen) { SetParty(PartyMatches[PartyIndex]); Focus = ReturnField.BillNo; return true; }
                }
                // Enter is the cashier asking which customer: show matches, never choose one.
                if (k.Key == K.F1 || (k.Key == K.Enter && PartyText.Trim() != "" && _partyListDismissedFor != PartyText.Trim()))
                {
                    await SearchPartiesAsync(PartyText);
                    if (PartyListOpen || k.Key == K.F1) return true;
                    Party = null; Focus = ReturnField.BillNo; return true;
                }
                if (k.Key is K.F1 or K.Enter) { Party = null; Focus = ReturnField.BillNo; return true; }
                return false;

            case ReturnField.BillNo:
                if (k.Key is K.Down or K.F1) { await LoadBillListAsync(); return true; }
                // Enter on the old number opens the bill it was changed into.
                if (k.Key == K.Enter && _changedInto is { } c && string.Equals(BillNoText.Trim(), c.OldNo, StringComparison.OrdinalIgnoreCase))
                { await LoadBillAsync(c.NewId); return true; }
                // Enter is the cashier asking where the bill is: show recent bills, never guess one.
                if (k.Key == K.Enter && BillNoText.Trim() == "") { await LoadBillListAsync(); return true; }
                if (k.Key == K.Enter)
                {
                    // Bill numbers are looked up in upper case, so "s12" and "S12" find the same
                    // bill.
                    var num = BillNoText.Trim().ToUpperInvariant();
                    var doc = await queries.FindSaleByNumberAsync(num);
                    if (doc is null) { Status = $"Bill {num} not found. ↓ shows recent bills."; return true; }
                    await LoadBillAsync(doc.Id);
                    return true;
                }
                return false;

            case ReturnField.Grid:
                return await GridKeyAsync(k);

            case ReturnField.Reason:
                // End with Ctrl, Alt or Shift counts as an ordinary key here. Only a plain End
                // saves.
                if (k.Key != K.End || k.Mods != Mods.None)
                {
                    if (k.Key == K.Enter)
                    {
                        if (Reason.Trim() == "") { Status = "Reason is required (e.g. damaged, wrong item)."; return true; }
                        Focus = ReturnField.Refund;
                        Status = InBill
                            ? "Refund: Adjusted against this bill (cash). End = save."
                            : "Refund: C = cash, U = UPI, K = card, A = adjust in customer account. End = save.";
                        return true;
                    }
                    return false;
                }
                if (Reason.Trim() == "") { Status = TypeTheReason; return true; }
                await SaveAsync();
                return true;

            case ReturnField.Refund:
                if (k.Key == K.Char)
                {
                    TenderMode? picked = char.ToUpperInvariant(k.Ch) switch
                    {
                        'C' => TenderMode.Cash, 'U' => TenderMode.Upi,
                        'K' => TenderMode.Card, 'A' => TenderMode.Credit, _ => null,
                    };
                    // Inside a bill, every refund key leaves the mode at cash. UPI, card and
                    // account only explain where to go instead.
                    if (picked is not null && InBill)
                    { Status = picked == TenderMode.Cash ? "Adjusted against this bill (cash). End = save." : "Adjusted against this bill (cash): a return made with * in a bill is an exchange. For a UPI, card or account refund, use Sale Return from the menu."; return true; }
                    if (picked is { } m)
                    {
                        // An account refund needs a customer. A bill without one can only be
                        // refunded by cash, UPI or card.
                        if (m == TenderMode.Credit && Party is null) { Status = "Cash bill: refund in cash, UPI or card."; return true; }
                        RefundMode = m;
                        Status = $"Refund by {TenderNames.Name(m)}. End = save.";
                    }
                    return true;
                }
                if (k.Key is K.Enter or K.End) { await SaveAsync(); return true; }
                return true;
        }
        return false;
    }

    /// <summary>"Free" is a column in the return grid, not a switch the rep remembers turning on.</summary>
    public static string FreeCell(string name, decimal left, string unit)
        => $"{name}: free units coming back, up to {left.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} {unit} (refund ₹0). ← = return qty.";

    public bool HasFree => Lines.Any(static l => l.FreeSold > 0);

    /// <summary>Anything to send back? One line marked, or one quantity typed.</summary>
    public const string NothingMarked = "Mark at least one item (Space) or type a quantity.";

    [ObservableProperty] private bool _onFree;

    /// <summary>→ = the item's free units coming back. Refund ₹0.</summary>
    public const string FreeHint = " → = the item's free units (refund ₹0).";

    /// <summary>Asked for before saving when the reason is still blank.</summary>
    public const string TypeTheReason = "Type the reason, then End";

    /// <summary>The quantity being typed. A dropped line must not wake with the old number in it.</summary>
    private string _qtyBuffer = "";

    /// <summary>
    /// Moving to another row starts with an empty number and the return-quantity column, so digits
    /// typed on one line never carry over to the next.
    /// </summary>
    partial void OnRowChanged(int value)
    {
        _qtyBuffer = "";
        OnFree = false;
    }

    private bool ToReason()
    {
        if (Lines.All(static l => !l.Marked)) { Status = NothingMarked; return true; }
        _qtyBuffer = "";
        Focus = ReturnField.Reason;
        Status = TypeTheReason;
        return true;
    }

    private async Task<bool> GridKeyAsync(KeyInput k)
    {
        if (Lines.Count == 0) return false;
        var line = Lines[Row];
        switch (k.Key)
        {
            case K.Down: Row = Math.Min(Lines.Count - 1, Row + 1); return true;
            case K.Up: Row = Math.Max(0, Row - 1); return true;
            case K.Space:
            case K.Plus:
                // Toggles the whole remaining quantity, free units included.
                bool allIn = line.Qty == line.Remaining && line.Free == line.FreeRemaining;
                line.Qty = allIn ? 0 : line.Remaining;
                line.Free = allIn ? 0 : line.FreeRemaining;
                return true;
            case K.Right:
                if (!HasFree) break;
                _qtyBuffer = "";
                // A line with no free units left cannot enter the free column. The status shows
                // how many were sold and how many are left instead.
                if (line.FreeRemaining <= 0) { OnFree = false; Status = FreeAtCounter.FreeLeft(line.Name, line.FreeSold, line.FreeRemaining, line.Unit); return true; }
                OnFree = true;
                Status = FreeCell(line.Name, line.FreeRemaining, line.Unit);
                return true;
            case K.Left:
                if (!OnFree) break;
                _qtyBuffer = "";
                OnFree = false;
                Status = line.Name + ": type the quantity coming back.";
                return true;
            case K.Char:
                if (k.Ctrl && k.Ch == 'W') return ToReason();
                // '+' returns all of the line, free units included.
                if (k.Ch == '+') { line.Qty = line.Remaining; line.Free = line.FreeRemaining; return true; }
                switch (char.ToUpperInvariant(k.Ch))
                {
                    case 'D': line.Disposition = ReturnDisposition.Damaged; return true;
                    case 'E': line.Disposition = ReturnDisposition.Expired; return true;
                    case 'R': line.Disposition = ReturnDisposition.Restock; return true;
                }
                if (char.IsDigit(k.Ch) || k.Ch == '.')
                {
                    // Typing builds the number one character at a time.
                    var text = _qtyBuffer + k.Ch;
                    // The buffer adds each key to what was typed. For example, with 5 left, "1"
                    // sets 1 and then "2" gives 12, which is refused; the buffer empties and the
                    // quantity stays at 1.
                    if (decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var q))
                    {
                        if (OnFree)
                        {
                            // Free units over what is left are refused the same way. The buffer is
                            // reset and the free quantity is left unchanged.
                            if (q > line.FreeRemaining) { Status = FreeAtCounter.FreeLeft(line.Name, line.FreeSold, line.FreeRemaining, line.Unit); _qtyBuffer = ""; return true; }
                            _qtyBuffer = text; line.Free = q; return true;
                        }
                        if (q > line.Remaining) { Status = $"{line.Name}: only {line.Remaining:0.###} can be returned."; _qtyBuffer = ""; return true; }
                        _qtyBuffer = text; line.Qty = q;
                    }
                    return true;
                }
                break;
            case K.Enter: return ToReason();
            case K.End when k.Mods == Mods.None:
                // Saving from the grid needs at least one marked line and a reason. A blank reason
                // sends focus to the reason box instead of saving.
                if (Lines.All(static l => !l.Marked)) { Status = NothingMarked; return true; }
                if (Reason.Trim() == "") { Focus = ReturnField.Reason; Status = TypeTheReason; return true; }
                await SaveAsync(); return true;
            // Backspace clears the whole number in the active column, not the last digit.
            case K.Backspace: _qtyBuffer = ""; if (OnFree) line.Free = 0; else line.Qty = 0; return true;
        }
        return false;
    }

    /// <summary>Posts the marked lines as a sale return.</summary>
    public async Task SaveAsync()
    {
        if (Bill is null) { Status = "Choose the bill first."; return; }
        try
        {
            Result = await sales.ReturnAsync(session, new SaleReturnRequest
            {
                IdempotencyKey = _key, OriginalDocId = Bill.Id,
                RefundMode = InBill ? TenderMode.Cash : RefundMode, Reason = Reason.Trim(),
                Approval = Approval, ExchangeLinkId = InBill ? ExchangeLink : null,
                Lines = Lines.Where(static l => l.Marked)
                    .Select(l => new ReturnLineRequest(l.OriginalLineId, l.Qty, l.Disposition, Reason.Trim(), l.Free))
                    .ToList(),
            });
            Status = InBill
                ? SavedLine(Result, true)
                : $"Saved {Result.DocNo} · refund ₹{Result.Total:0.00} by {TenderNames.Name(RefundMode)}." + (Result.WasDuplicate ? " (already saved earlier — not saved twice)" : "");
            // Only lines with a paid quantity are listed, so a line returning only free units is
            // posted but not shown here.
            Returned = [.. Lines.Where(static l => l.Qty > 0)
                .Select(l => new ReturnedRow(Result.DocNo, l.Name, l.Qty, l.Unit, l.Rate, l.Amount))];
            // A new key only after success: the next return on this screen must not be taken as a
            // repeat of the one just saved.
            _key = Guid.NewGuid().ToString("N");
            Completed?.Invoke(Result);
        }
        // Inside a bill, a bill not paid in full cannot take the return as an adjustment;
        // the cashier is sent to Sale Return to settle it in the customer's account.
        catch (PrilarexException ex) when (InBill && ex.Code == "refund.not-paid-in-full")
        {
            Status = $"{Bill?.DocNo} was not paid in full. Use Sale Return from the menu to adjust this return in the customer's account.";
            Focus = ReturnField.Grid;
        }
        catch (PrilarexException ex) { Status = ex.Message; Focus = ReturnField.Grid; }
        catch (Exception ex) when (ex is IOException or Microsoft.Data.Sqlite.SqliteException or Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            // The outcome of the save is unknown here. Focus and the lines are left as they are so
            // the same save can be retried.
            Status = SaveMessages.Unconfirmed(ex);
        }
    }
}
