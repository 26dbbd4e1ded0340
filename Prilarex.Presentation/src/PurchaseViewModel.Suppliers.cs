namespace Prilarex.Presentation;

using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;

/// <summary>Receive goods from a supplier: a header, then a grid of lines typed
/// the way the paper bill reads — pack, batch, expiry, quantity, free, rate.</summary>
public sealed partial class PurchaseViewModel : ObservableObject
{
    /// <summary>Every line's GST (its typed figures, else the posting's own working of it)
    /// and their sum.</summary>
    private (TaxFigures[] Each, TaxFigures Total) WorkedAll()
    {
        // Unpriced lines keep their typed GST or none; only lines with a quantity go to the
        // poster, so its result lines are indexed by position in the priced list, not in Lines.
        var each = Lines.Select(l => l.Tax ?? TaxFigures.None).ToArray();
        var priced = Lines.Select((l, i) => (Line: l, Index: i)).Where(x => x.Line.Qty > 0m).ToList();
        if (priced.Count > 0)
        {
            try
            {
                // The result's Lines follow the order of the priced inputs, so work.Lines[i]
                // belongs to priced[i]; a line with typed GST keeps it over the poster's working.
                var work = PurchaseService.Work(priced.Select(x => Input(x.Line)).ToList(), Mode, Supply, BillDiscount, 0m);
                for (var i = 0; i < priced.Count; i++)
                    each[priced[i].Index] = priced[i].Line.Tax ?? SupplierTax.Of(work.Lines[i]);
            }
            catch (BillingException)
            {
                // a bill the poster refuses keeps the figures typed so far
            }
        }
        // The total is always the sum of the per-line figures, typed or worked, so the bill-level
        // check compares against what the lines themselves would post.
        return (each, new TaxFigures(each.Sum(f => f.Cgst), each.Sum(f => f.Sgst), each.Sum(f => f.Igst), each.Sum(f => f.Cess)));
    }

    /// <summary>Ctrl+G: on an item line, opens that line's GST cells to type the figures
    /// printed on the supplier's bill; anywhere else, the bill's GST totals.</summary>
    private bool TaxKey()
    {
        var line = Current;
        if (line is not null && IsLineField(Focus))
        {
            // A cell that fails its own commit keeps the focus where it is; true still tells the
            // caller the key was handled.
            if (!Commit(line)) return true;
            line.TaxShown = true;
            StartCell(LineTaxFields[0]);
            Status = line.Name + ": GST as printed on the supplier's bill. Prilarex's figures are filled in; type theirs over them (empty = Prilarex's). Enter = next, End = item done.";
            return true;
        }
        // With no lines there is nothing to total, so the bill's GST cells are never opened on an
        // empty bill.
        if (Lines.Count == 0)
        {
            Status = "Add the items first. Then Ctrl+G on the item box types the GST printed on the supplier's bill.";
            return true;
        }
        ListOpen = false;
        // The blank row past the last line leaves Current null, so no item line appears selected
        // while the bill's totals are edited.
        Row = Lines.Count;
        StartBillTax(BillTaxFields[0]);
        Status = "GST on the supplier's bill, all items: the items' own totals are filled in; type the totals printed on the bill over them (empty = the items' own). Enter = next, End or Esc = back to the items.";
        return true;
    }

    private void StartBillTax(PurchaseField f)
    {
        Focus = f;
        // A fresh cell means the first character typed replaces the prefilled figure instead of
        // being appended to it.
        _fresh = true;
        CellText = ShowBillTax(f);
    }

    private bool BillTaxKey(KeyInput k)
    {
        var order = BillTaxFields.ToList();
        // An unknown focus counts as the first cell, so a stray focus never gives an index of -1.
        var i = Math.Max(0, order.IndexOf(Focus));
        if (k.Key == K.End)
        {
            if (CommitBillTax()) BackToItems();
            return true;
        }
        if ((k.Key is K.Enter or K.Tab or K.Right) && !k.Shift)
        {
            if (!CommitBillTax()) return true;
            // Enter on the last GST cell goes back to the items instead of wrapping round.
            if (i >= order.Count - 1) BackToItems(); else StartBillTax(order[i + 1]);
            return true;
        }
        if (k.Key == K.Left || (k.Key == K.Tab && k.Shift))
        {
            // Going left from the first cell still commits it but stays put.
            if (CommitBillTax() && i > 0) StartBillTax(order[i - 1]);
            return true;
        }
        return false; // any other key: the grid's own editing
    }

    private void BackToItems()
    {
        CellText = "";
        // Back on the blank row with the item box, ready for the next item.
        Row = Lines.Count;
        Focus = PurchaseField.Item;
        Notify();
        var tax = BillTax;
        Status = tax is not null
            ? "The purchase carries the supplier's GST: " + (tax.Igst != 0m ? "IGST ₹" + Inv.Inr(tax.Igst) : "CGST ₹" + Inv.Inr(tax.Cgst) + ", SGST ₹" + Inv.Inr(tax.Sgst))
                + (tax.Cess != 0m ? ", cess ₹" + Inv.Inr(tax.Cess) : "") + ". End saves."
            : "The items' own GST is used. End saves.";
    }

    /// <summary>Commit a cell of the bill's GST: empty clears it, a figure left as the items'
    /// own is no override, and one too far from the items' own is refused.</summary>
    private bool CommitBillTax()
    {
        var text = CellText.Trim();
        // An empty cell drops the whole bill override, not only this figure.
        if (text == "") { BillTax = null; return true; }
        var own = WorkedAll().Total;
        // Typing one figure starts from the current override if any, else from the items' own
        // totals, so the other three figures carry over.
        var typed = With(BillTax ?? own, Focus, N(text));
        if (BillTax is null && typed == own) return true; // asked, changed nothing — not our business now
        // The allowed gap grows with the line count, since each line's rounding can add to the gap
        // between the printed total and the items' own.
        var check = SupplierTax.Check("The bill", typed, own, Supply, SupplierTax.BillTolerance(Lines.Count));
        if (check is not null) { Status = check; return false; }
        BillTax = typed;
        return true;
    }

    /// <summary>Commit a line's GST cell: empty goes back to Prilarex's own figures, a figure left
    /// as Prilarex's is no override, and one more than a rupee away from Prilarex's is refused.</summary>
    private bool CommitTax(PurchaseLine l, string text, decimal value)
    {
        // Empty here means the caller already trimmed the text; it drops this line's override
        // whole.
        if (text == "")
        {
            if (l.Tax is not null) { l.Tax = null; Status = l.Name + ": Prilarex's GST figures again."; }
            return true;
        }
        var own = Worked(l);
        // Same pattern as the bill's cells: only the focused figure changes, the rest come from
        // the override or Prilarex's working.
        var typed = With(l.Tax ?? own, Focus, value);
        if (l.Tax is null && typed == own) return true; // asked, changed nothing — not an override
        // A line may differ from Prilarex's working by at most one rupee per check; larger gaps are
        // refused with the check's message in the status line.
        var check = SupplierTax.Check(l.Name, typed, own, Supply, 1.00m);
        if (check is not null) { Status = check; return false; }
        l.Tax = typed;
        return true;
    }

    /// <summary>Which of a saved bill's lines carry the supplier's own GST: a line's saved
    /// figures are kept only where they differ from the posting's own working of it.</summary>
    private static TaxFigures?[] SavedSupplierTax(Document doc, IReadOnlyList<DocumentLine> lines)
    {
        // The figures as saved; whether each is the supplier's or the posting's own is decided by
        // comparing against a fresh working.
        var own = lines.Select(l => new TaxFigures(l.Cgst, l.Sgst, l.Igst, l.Cess)).ToArray();
        var stored = new TaxFigures?[lines.Count];
        try
        {
            // The same inputs, price mode, supply and bill discount as when posted, so a line
            // saved unchanged works out equal and is left null.
            var check = PurchaseService.Work(lines.Select(l => PurchaseService.LineInput(
                l.Qty, l.UnitPrice, l.DiscountPercent, l.TaxRate, l.CessRate, l.Discount2Percent)).ToList(),
                doc.PriceMode, doc.Supply, doc.BillDiscount, 0m);
            for (var i = 0; i < lines.Count; i++)
                if (own[i] != SupplierTax.Of(check.Lines[i])) stored[i] = own[i];
        }
        catch (BillingException)
        {
            // the poster refuses this bill whole — trust every line as saved
            for (var i = 0; i < lines.Count; i++) stored[i] = own[i];
        }
        return stored;
    }

    public IReadOnlyList<KeyHint> Hints => ScreenKeys.Purchase.Hints;

    public PostResult? Result { get; private set; }

    /// <summary>Set when this pane was opened on an already-posted bill.</summary>
    public Document? Modifying { get; private set; }

    /// <summary>Asks the window to open another screen over this one.</summary>
    public event Action<string>? Navigate;

    public string? PendingCreateCode { get; private set; }

    private DateOnly Today => FinancialYear.Today(_clock, _zone);

    /// <summary>The supplier list open on the header.</summary>
    public bool SupplierListOpen => ListOpen && Focus == PurchaseField.Supplier;

    /// <summary>The item list open under the item box.</summary>
    public bool ItemListOpen => ListOpen && Focus == PurchaseField.Item;

    /// <summary>What the list's sort keys do here, for its shortcuts line.</summary>
    public string PickerKeys => PartyPicker.Help;

    /// <summary>The highlighted supplier, waiting to open in the ledger or the
    /// master screen.</summary>
    public Party? EditParty { get; private set; }

    public ObservableCollection<ImportNewItem> ImportNewItems { get; } = [];

    private string _storeStateCode = "";

    /// <summary>The key this bill is filed under.</summary>
    private string _key = Guid.NewGuid().ToString("N");

    /// <summary>The bill being worked on: rows of goods.</summary>
    public ObservableCollection<PurchaseLine> Lines { get; } = [];

    /// <summary>The open list's rows.</summary>
    public ObservableCollection<object> PopupItems { get; } = [];

    public ListFind SupplierFind { get; } = new ListFind("Type the name:", FindMode.Seek);

    private string _pickArea = "";

    private string _pickQuery = "";

    private bool _fresh = true;

    public bool SaleRateIncludesGst { get; set; } = true;

    public PurchaseViewModel(PurchaseService purchases, CatalogService catalog, ProductIndex index,
        Session session, IClock clock, bool batches, DraftService? drafts = null, QueryService? queries = null,
        string? timeZone = null, AccountsService? accounts = null)
    {
        _purchases = purchases; _catalog = catalog; _index = index; _session = session; _clock = clock; _batches = batches;
        _drafts = drafts; _queries = queries; _accounts = accounts; _zone = timeZone ?? "Asia/Kolkata";
        // The date is taken in the given zone, defaulting to Asia/Kolkata, so a machine on another
        // zone still opens on the shop's today.
        _dateText = Today.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        _billDate = _dateText;
    }

    /// <summary>Two discount cells per line instead of one.</summary>
    public bool TwoDiscounts { get; set; }

    public static IReadOnlyList<(string Header, string Path, double Width, string? Format)> GridColumns(bool twoDiscounts) =>
        twoDiscounts
            ? [
                ("Item", "Name", 0, null),
                ("MRP", "Mrp", 80, "0.00"),
                ("Qty", "Qty", 70, "0.###"),
                ("Free", "Free", 60, "0.###"),
                ("Rate", "Rate", 85, "0.00"),
                ("Dis 1%", "Disc", 58, "0.##"),
                ("Dis 2%", "Disc2", 58, "0.##"),
                ("Amount", "Amount", 100, "0.00"),
                ("Unit", "Unit", 55, null),
                ("Batch", "Batch", 80, null),
                ("Expiry", "Expiry", 70, null),
                ("GST%", "Gst", 55, "0.##"),
                ("Sale rate", "SaleRate", 85, "0.00"),
            ]
            : [
                ("Item", "Name", 0, null),
                ("Unit", "Unit", 55, null),
                ("Batch", "Batch", 80, null),
                ("Expiry", "Expiry", 70, null),
                ("Qty", "Qty", 70, "0.###"),
                ("Free", "Free", 60, "0.###"),
                ("Rate", "Rate", 85, "0.00"),
                ("P.Disc%", "Disc", 62, "0.##"),
                ("GST%", "Gst", 55, "0.##"),
                ("MRP", "Mrp", 80, "0.00"),
                ("Sale rate", "SaleRate", 85, "0.00"),
                ("Amount", "Amount", 100, "0.00"),
            ];

    public PurchaseField? MasterDetailFrom => TwoDiscounts ? PurchaseField.Mrp : null;

    /// <summary>Whether a field is one of an item line's cells.</summary>
    private static bool IsLineField(PurchaseField f)
    {
        // This depends on the enum's declared order: every field from Unit to RateC, plus Mfg,
        // counts as an item line's cell.
        return f is >= PurchaseField.Unit and <= PurchaseField.RateC || f == PurchaseField.Mfg;
    }

    /// <summary>The rate level cells.</summary>
    private static bool IsMasterDetail(PurchaseField f) => f is >= PurchaseField.RateA and <= PurchaseField.RateC;

    /// <summary>The bill's payable total.</summary>
    public decimal Total => Lines.Sum(l => l.Amount) + N(Freight) - BillDiscount + BillTaxDifference;

    /// <summary>
    /// Commas are dropped before parsing under the invariant culture; anything unparsable,
    /// including empty, counts as zero.
    /// </summary>
    private static decimal N(string s) => decimal.TryParse(s.Replace(",", "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>The currently selected line (for the foot note), or null on the blank row.</summary>
    public PurchaseLine? Current => Row < Lines.Count ? Lines[Row] : null;

    /// <summary>The cells an item line has, in order.</summary>
    private PurchaseField[] LineFields(PurchaseLine l)
    {
        // Pack, batch and expiry only cost cells where this company asks for
        // batches and the product carries packs.
        var f = new List<PurchaseField>();
        // The returned order is the Enter order through a line's cells, so inserting a field here
        // moves it in the walk too.
        if (l.Packs.Count > 0) f.Add(PurchaseField.Unit);
        var tracked = l.TrackBatches && _batches;
        if (tracked) f.AddRange([PurchaseField.Batch, PurchaseField.Expiry, PurchaseField.Mfg]);
        f.AddRange([PurchaseField.Qty, PurchaseField.Free, PurchaseField.Rate, PurchaseField.Disc]);
        if (TwoDiscounts || l.Disc2 != 0m) f.Add(PurchaseField.Disc2);
        f.Add(PurchaseField.Gst);
        if (l.TaxShown || l.Tax is not null)
            f.AddRange(LineTaxFields); // tax cells only once this line is tax-billed
        // Without batches, the maker cell shows only when asked for or already filled; with
        // batches it already sits after expiry.
        if (!tracked) { if (l.MfgShown || l.Mfg != "") f.Add(PurchaseField.Mfg); }
        f.AddRange([PurchaseField.Mrp, PurchaseField.SaleRate]);
        // && binds before ||, so changed level rates show the rate cells even without two
        // discounts.
        if (TwoDiscounts && l.HasLevelRates || l.LevelRatesChanged)
            f.AddRange([PurchaseField.RateA, PurchaseField.RateB, PurchaseField.RateC]);
        return [.. f];
    }

    /// <summary>Type a character into the current cell.</summary>
    public async Task TypeAsync(string text)
    {
        // A digit typed on the pack cell commits the pack as it stands, moves to the next cell and
        // types the digit there by a recursive call.
        if (Focus == PurchaseField.Unit && Current is { } line && text != "")
        {
            // a number on the pack cell keeps the pack and goes on to the next cell with it
            if (text.All(c => char.IsDigit(c) || c == '.'))
            {
                // The unit is put back into the cell so the commit keeps the pack unchanged.
                CellText = line.Unit;
                var order = LineFields(line);
                if (Commit(line))
                {
                    var i = Array.IndexOf(order, PurchaseField.Unit);
                    if (i >= 0 && i + 1 < order.Length)
                    {
                        StartCell(order[i + 1]);
                        await TypeAsync(text);
                    }
                }
                return;
            }
        }
        // Read before clearing so only the first character after entering a cell replaces its
        // text.
        var fresh = _fresh;
        _fresh = false;
        switch (Focus)
        {
            case PurchaseField.Date: DateText = Append(DateText, text, fresh); break;
            case PurchaseField.Supplier:
                SupplierText = Append(SupplierText, text, fresh);
                if (_supplierSearch is { } s) await s; // a character never pops up against an older answer
                break;
            case PurchaseField.BillNo: BillNo = Append(BillNo, text, fresh); break;
            case PurchaseField.BillDate: BillDate = Append(BillDate, text, fresh); break;
            case PurchaseField.Item: ItemText = Append(ItemText, text, fresh); break;
            case PurchaseField.Freight: Freight = Append(Freight, text, fresh); break;
            case PurchaseField.PaidNow: PaidNow = Append(PaidNow, text, fresh); break;
            default: CellText = Append(CellText, text, fresh); break;
        }
        await Task.CompletedTask;
    }

    /// <summary>A box's text after a typed character: the character alone when the box was just entered (its
    /// prefilled text gives way to the first key), else added to the end.</summary>
    private static string Append(string current, string text, bool fresh) => (fresh ? "" : current) + text;

    /// <summary>Look the typed text up among the suppliers and show the list; an older
    /// answer than the latest keystroke's is dropped.</summary>
    private async Task SearchSuppliersAsync(string text, bool always = false, bool quiet = false, Guid? highlight = null)
    {
        // Each call takes a new sequence number; only the call still holding the latest number may
        // touch the list or the status line.
        var seq = ++_supplierSeq;
        var t = text.Trim();
        var filter = PartyPicker.FilterText(t);
        PartyPickList supplierResult;
        try
        {
            // Purchases picks among suppliers only, and Alt+2 narrows to the money they owe the shop.
            supplierResult = await _catalog.PartyPickerAsync(new PartyPickQuery(PartyKind.Supplier, filter, _pickBalanceOnly, _pickByName, false, _pickArea, 500));
        }
        catch (PrilarexException ex) { if (seq == _supplierSeq) Status = ex.Message; return; } // stale: quiet — the newer match owns the list and the note
        // The list is also left alone if focus has left the supplier box while the lookup ran.
        if (seq != _supplierSeq || Focus != PurchaseField.Supplier) return; // a newer keystroke, or the list closed since asked
        _pickQuery = filter;
        if (supplierResult.Parties.Count == 0)
        {
            ListOpen = false; // nothing to jump to; typed text stays
            if (always || t != "") Status = t == "" && !_pickBalanceOnly && _pickArea == ""
                ? "No supplier is saved yet. F2 = new supplier."
                : "No supplier matches '" + t + "'. F2 = new supplier.";
            return;
        }
        PickerTitle = PartyPicker.Title("SUPPLIERS", _pickByName, _pickBalanceOnly, _pickArea);
        ShowList(supplierResult.Parties);
        SupplierFind.CountText = ListFind.Count(supplierResult.Parties.Count, "supplier", "suppliers");
        // The highlighted party is found by id, since names repeat; -1 when absent or not asked
        // for.
        var i = highlight is { } h ? supplierResult.Parties.Select(p => p.Id).ToList().IndexOf(h) : -1;
        SetListIndex(Math.Max(0, i));
        // When the filter is empty but text was typed, the text is a name prefix to seek within
        // the full list rather than a filter.
        if (i < 0 && filter == "" && t != "") { SeekSupplier(quiet); return; }
        SupplierFind.Text = t;
        SupplierFind.NotFound = false;
        if (!quiet) Status = PickerHint;
    }

    /// <summary>Jump to the first supplier whose name starts with the typed text; a
    /// command, a mobile number or nothing at all seeks nothing.</summary>
    private void SeekSupplier(bool quiet = false)
    {
        var t = SupplierText.Trim();
        SupplierFind.Text = t;
        // A '?' command, an all-digit mobile number or empty text leaves the highlight where it
        // is.
        if (t == "" || t.StartsWith('?') || t.All(char.IsDigit)) { SupplierFind.NotFound = false; return; }
        SetListIndex(SupplierFind.Seek(PopupItems.Select(PartyPicker.Name).ToList(), ListIndex));
        if (SupplierFind.NotFound)
        {
            ListOpen = false; // typed text stays
            Status = "No supplier's name starts with '" + t + "'. F2 = new supplier.";
            return;
        }
        if (!quiet) Status = PickerHint;
    }

    /// <summary>Move the pick; staying on the same row refreshes its detail line.</summary>
    private void SetListIndex(int i)
    {
        // Ctrl+A's bills are the detail of the row they were asked for.
        if (ListIndex == i) { _showingBills = false; ShowSupplierDetail(); } else ListIndex = i;
    }

    /// <summary>The supplier the picker is pointing at — null whenever the supplier
    /// list is not the one open, so a detail line never wears another popup's text.</summary>
    private Party? HighlightedSupplier =>
        SupplierListOpen && ListIndex >= 0 && ListIndex < PopupItems.Count
            ? PopupItems[ListIndex] as Party : null;

    private void ShowSupplierDetail()
    {
        var party = HighlightedSupplier;
        PickerDetail = party is null ? "" : PartyPicker.Detail(party);
    }

    /// <summary>Only the keys that ride a pick: Enter picks, F1 reloads, and the
    /// picker's shared shortcuts. Every other key is typed query.</summary>
    private async Task<bool> SupplierListKeyAsync(KeyInput k)
    {
        // && binds before 'or' here, so Enter and Tab both need neither Ctrl nor Alt.
        if (k.Key is K.Enter or K.Tab && !k.Ctrl && !k.Alt)
        {
            // A pick may not outrun a lookup still in flight.
            if (_supplierSearch is { IsCompleted: false } s) await s;
            // A long code typed in the supplier box is refused rather than picked.
            if (PartyPicker.LongCode(SupplierText)) { ListOpen = false; Status = BarcodeInSupplier; return true; }
            if (HighlightedSupplier is { } p) SetSupplier(p);
            return true;
        }
        // Page moves are clamped to the list's ends, ten rows at a time.
        if (k.Key == K.PageDown) { ListIndex = Math.Min(PopupItems.Count - 1, ListIndex + 10); return true; }
        if (k.Key == K.PageUp) { ListIndex = Math.Max(0, ListIndex - 10); return true; }
        if (k.Key == K.F1 && !k.Ctrl && !k.Alt) { await ReloadSuppliersAsync(); return true; }
        switch (PartyPicker.Action(k))
        {
            case PickerAction.New: Navigate?.Invoke("supplier-new"); return true; // a new supplier, without losing the bill
            case PickerAction.Edit:
                if (HighlightedSupplier is not { } p)
                    return true;
                if (!_session.IsAtLeast(UserRole.Manager))
                {
                    Status = "Only a manager or owner can change " + p.Name + "'s details. F4 shows the ledger.";
                    return true;
                }
                EditParty = p;
                Navigate?.Invoke("party-edit"); return true;
            case PickerAction.Ledger:
                if (HighlightedSupplier is { } l) { EditParty = l; Navigate?.Invoke("party-ledger"); } return true;
            case PickerAction.Sort: _pickByName = !_pickByName; await ReloadSuppliersAsync(); return true;
            case PickerAction.BalanceOnly: _pickBalanceOnly = !_pickBalanceOnly; await ReloadSuppliersAsync(); return true;
            // The area filter toggles: on takes the highlighted supplier's area, off clears it.
            case PickerAction.Area: _pickArea = _pickArea == "" ? HighlightedSupplier?.Area ?? "" : ""; await ReloadSuppliersAsync(); return true;
            case PickerAction.All: // every supplier again, with the bill's own supplier under the bar
                _pickBalanceOnly = false; _pickArea = "";
                if (Supplier is null || SupplierText != Supplier.Name)
                {
                    // The guard flag keeps this clearing of the text from being taken as the user
                    // typing a new query.
                    _settingSupplier = true; try { SupplierText = ""; } finally { _settingSupplier = false; }
                }
                // The bill's own supplier, if any, is highlighted in the reloaded list.
                _supplierSearch = SearchSuppliersAsync("", false, false, Supplier?.Id); await _supplierSearch; return true;
            case PickerAction.Bills: // the supplier's unpaid bills in the detail line
                var party = HighlightedSupplier;
                if (party is null) return true;
                if (_showingBills) { _showingBills = false; ShowSupplierDetail(); return true; } // pressing again takes it away
                if (_accounts is null) { Status = "Unpaid bills: Books › Party ledger."; return true; }
                try { var line = party; var bills = await _accounts.OutstandingBillsAsync(party.Id); PickerDetail = PartyPicker.Bills(line, bills, amounts: true); _showingBills = true; }
                catch (PrilarexException ex) { Status = ex.Message; }
                return true;
            default: return false; // a letter or digit: the query takes it
        }
    }

    /// <summary>The query just changed, so any refresh keeps the highlighted
    /// row if its party is still on it (by id; names repeat, and a mobile
    /// query shows names the typed text never was).</summary>
    private async Task ReloadSuppliersAsync()
    {
        _supplierSearch = SearchSuppliersAsync(SupplierText, quiet: true, highlight: HighlightedSupplier?.Id);
        await _supplierSearch;
    }

    private void SetSupplier(Party p)
    {
        // The flag is set so assigning the name is not treated as typed query text; finally clears
        // it even if a setter throws.
        _settingSupplier = true;
        try { Supplier = p; SupplierText = p.Name; }
        finally { _settingSupplier = false; }
        ListOpen = false;
        Focus = PurchaseField.BillNo;
        Status = "Supplier: " + p.Name;
    }


    /// <summary>Drop whatever was on the list and put new rows on it — one
    /// place for every lookup result, exact code or search text alike.</summary>
    private void ShowList(IEnumerable<object> items)
    {
        PopupItems.Clear();
        foreach (var item in items) PopupItems.Add(item);
        // ListIndex may already be zero, so the change is raised explicitly to refresh the
        // highlight and its detail.
        ListIndex = 0;
        ListOpen = PopupItems.Count > 0;
        OnPropertyChanged(nameof(ListIndex));
    }

}
