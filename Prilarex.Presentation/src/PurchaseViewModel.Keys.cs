/*
 * Routes each keystroke on the purchase screen through a fixed priority: a pending Y/N question,
 * then the import view, the popup list, the screen-wide shortcuts (F6, Ctrl+G, Ctrl+M, Esc,
 * Ctrl+D, Delete, Ctrl+Z, Ctrl+L) and finally the focused field. Header fields hand focus on in
 * the order Date, Supplier, BillNo, BillDate, Item. The item box adds lines by code, barcode or
 * name, and line cells are committed one at a time through Commit before focus moves. Shared state
 * includes Focus, Row, CellText, the pending question and its flags, and PendingCreateCode, which
 * carries a typed code into F2 item creation or into the offer to save an unknown barcode. A false
 * result leaves the key to the host, as for ordinary typing.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// A purchase entry for a supplier's bill. The supplier and bill number come first,
/// then items are added from the item box and each line's cells are filled in a fixed
/// order. End on the empty item line saves the purchase.
/// </summary>
public sealed partial class PurchaseViewModel : ObservableObject
{
    /// <summary>
    /// Handles a keystroke on the purchase screen. Returns whether the keystroke was used here.
    /// </summary>
    public async Task<bool> KeyAsync(KeyInput k)
    {
        // A barcode-save question asked with givesWayToDigits is dropped when a digit or '.'
        // arrives, since the operator has gone on typing a number. The false result lets the host
        // still type that character.
        if (Confirming && _confirmGivesWayToDigits && k.Key == K.Char && !k.Ctrl && !k.Alt
            && (char.IsDigit(k.Ch) || k.Ch == '.'))
        {
            Confirming = false; _confirm = null; _confirmGivesWayToDigits = false;
            Status = "Barcode not saved (you went on typing)."; return false;
        }
        if (Confirming && _confirm is { } asked)
        {
            // Enter answers N for questions asked with enterIsNo (the leave prompts) and Y
            // otherwise. Esc is always N, a typed letter is upper-cased so 'y' counts, and any
            // other key gives '\0', which is ignored below.
            char answer = k.Key == K.Enter ? (_confirmEnterIsNo ? 'N' : 'Y')
                : k.Key == K.Esc ? 'N' : k.Key == K.Char ? char.ToUpperInvariant(k.Ch) : '\0';
            if (answer is 'N' or 'Y')
            {
                // The question state is cleared before the callback runs, so a callback that calls
                // Ask again keeps its new question instead of having it wiped afterwards.
                Confirming = false; _confirm = null; _confirmGivesWayToDigits = false;
                _confirmEnterIsNo = false;
                await asked(answer);
            }
            return true;                                       // nothing but Y and N mean anything while asked
        }
        // While the import view is open it takes every key, including Esc.
        if (ImportOpen) return await ImportKeyAsync(k);
        if (k.Key == K.Char && k.Alt && !k.Ctrl && k.Ch == 'I')
        {
            RequestImport();
            return true;
        }
        if (ListOpen)
        {
            // On the supplier field the supplier list's own handler gets first say; only keys it
            // declines reach the shared list keys below.
            if (Focus == PurchaseField.Supplier && await SupplierListKeyAsync(k)) return true;
            switch (k.Key)
            {
                // Down and Up move the highlight and stop at the ends of the list instead of
                // wrapping.
                case K.Down: ListIndex = Math.Min(PopupItems.Count - 1, ListIndex + 1); return true;
                case K.Up: ListIndex = Math.Max(0, ListIndex - 1); return true;
                case K.Esc: ListOpen = false; LeaveOutChoosing(); return true;
                // End, or Ctrl+W, on an empty item box closes the list and hands the key to
                // ItemKeyAsync, so saving and the freight step still work while the list is
                // showing.
                case K.End or K.Char when Focus == PurchaseField.Item && ItemText.Trim() == ""
                    && (k.Key == K.End || (k.Ctrl && k.Ch == 'W')):
                    ListOpen = false;                 // leaving the item box closes the list
                    return await ItemKeyAsync(k);
                case K.Enter:
                    ListOpen = false;
                    // The type of the highlighted entry picks the action: a Party sets the
                    // supplier, a product is added as a pick (which may offer to save a pending
                    // barcode), and an MRP choice answers the batch question raised when an item
                    // was added.
                    switch (PopupItems[ListIndex])
                    {
                        case Party p: SetSupplier(p); break;
                        case IndexedProduct ip:
                            ItemText = "";
                            await AddPickedAsync(ip);
                            break;
                        case MrpChoice batch:
                            await ChooseMrpAsync(batch);
                            break;
                    }
                    return true;
            }
            // Other keys, such as typed letters, fall back to the host so the search text can
            // still be edited.
            return false;
        }
        // F6 history only works while a line cell is being edited, not in the bill-level GST
        // editor.
        if (k.Key == K.F6 && !k.Ctrl && !k.Alt && EditorOpen && !IsBillTax(Focus)) return await HistoryKeyAsync();
        if (k.Key == K.Char && k.Ctrl && !k.Alt && k.Ch == 'G') return TaxKey();
        if (k.Key == K.Char && k.Ctrl && !k.Alt && k.Ch == 'M') return MfgKey();
        // While the bill-level GST editor has focus, every key except Esc goes to BillTaxKey, so
        // the delete, undo and field keys below never reach it.
        if (IsBillTax(Focus) && k.Key != K.Esc) return BillTaxKey(k);
        // Esc from a line cell or the bill tax editor drops the half-typed cell text without
        // committing it. Row = Lines.Count moves past the last line, where the item box sits after
        // a line is finished.
        if (k.Key == K.Esc && (IsLineField(Focus) || IsBillTax(Focus)))
        {
            string? item = Current?.Name;
            CellText = "";
            Row = Lines.Count;
            Focus = PurchaseField.Item;
            Notify();
            Status = item is null ? "Back to the item box." : $"{item} kept as entered (↑ goes back to it, Ctrl+D there removes it). Esc again asks to leave the purchase.";
            return true;
        }
        if (k.Key == K.Esc)
        {
            // With nothing entered at all, the screen closes without asking.
            if (Lines.Count == 0 && Supplier is null && BillNo.Trim() == "" && ItemText.Trim() == "")
            {
                Navigate?.Invoke("close");
                return true;
            }
            // For example, 3 lines totalling 1234.5 read "3 items (₹1234.50)"; a single line drops
            // the "s".
            string notsaved = Lines.Count > 0
                ? $"{Lines.Count} item{(Lines.Count == 1 ? "" : "s")} (₹{Total:0.00})"
                : "the supplier and bill number";
            // When a saved purchase is being modified, leaving keeps the saved version and does
            // not touch the autosave. For a new purchase, Y clears the autosave before closing.
            if (Modifying is { } changed)
            {
                Ask($"Leave without saving the changes? {changed.DocNo} stays as it was saved. Y = leave, N or Enter = stay (End saves the change).",
                    c =>
                    {
                        if (c == 'Y') Navigate?.Invoke("close");
                        else Status = "Carry on. End on an empty item line saves the change.";
                        return Task.CompletedTask;
                    }, enterIsNo: true);
                return true;
            }
            Ask($"Leave this purchase without saving? {notsaved} will be lost. Y = leave, N or Enter = stay (End saves it).", async c =>
            {
                if (c == 'Y') { await ClearAutosaveAsync(); Navigate?.Invoke("close"); }
                else Status = "Carry on. End on an empty item line (or the Save purchase button) saves.";
            }, enterIsNo: true);
            return true;
        }
        // Ctrl+D removes the current line from whichever field has focus. Without a current line,
        // the status says how to choose one.
        if (k.Key == K.Char && k.Ctrl && k.Ch == 'D')
        {
            if (Current is { } current) RemoveLine(current);
            else Status = Lines.Count == 0 ? "No lines to remove." : "Choose the line first: ↑ or click it, then Del or Ctrl+D.";
            return true;
        }
        // Delete removes a line only from a line cell; in the header, footer or item box it is
        // left to edit text.
        if (k.Key == K.Delete && Current is { } deleted && !IsHeaderOrFooter(Focus) && Focus != PurchaseField.Item)
        {
            RemoveLine(deleted);
            return true;
        }
        if (k.Key == K.Char && k.Ctrl && k.Ch == 'Z')
        {
            UndoRemove();
            return true;
        }
        // Ctrl+L is refused while a line is being edited so an uncommitted cell is not left
        // behind. The search task is kept in _supplierSearch so that an Enter pressed before it
        // ends can wait for it.
        if (k.Key == K.Char && k.Ctrl && !k.Alt && k.Ch == 'L')
        {
            if (EditorOpen) { Status = "Finish this item first (End), then Ctrl+L for the suppliers."; return true; }
            Focus = PurchaseField.Supplier;
            _pickBalanceOnly = false;
            _pickArea = "";
            _supplierSearch = SearchSuppliersAsync(Supplier is null ? SupplierText : "", true, false, Supplier?.Id);
            await _supplierSearch;
            return true;
        }
        switch (Focus)
        {
            case PurchaseField.Date:
                if (k.Key is K.Enter or K.Tab)
                {
                    // A blank entry date becomes today. A parsed date later than today is refused,
                    // and the field is rewritten in the standard display form.
                    if (DateText.Trim() == "") DateText = Dates.Show(Today);
                    if (!Dates.TryParse(DateText, Today, out var d)) { Status = "Date not understood. Type it as dd-mm-yyyy or 18102026."; return true; }
                    if (d > Today) { Status = "Entry date cannot be in the future."; return true; }
                    DateText = Dates.Show(d);
                    Focus = PurchaseField.Supplier;
                    _pickBalanceOnly = false;
                    _pickArea = "";
                    _supplierSearch = SearchSuppliersAsync(Supplier is null ? SupplierText : "", false, true, Supplier?.Id);
                    await _supplierSearch;
                    return true;
                }
                return false;
            case PurchaseField.Supplier:
                // Enter on an unchanged, already chosen supplier moves on without searching again.
                if (k.Key == K.Enter && Supplier is not null && SupplierText == Supplier.Name)
                {
                    Focus = PurchaseField.BillNo;         // the supplier is already chosen: no new search
                    return true;
                }
                // If Enter arrives while an earlier supplier search is still running, it waits and
                // takes the highlighted party. If no party list opened, it falls through to the
                // checks below.
                if (k.Key == K.Enter && _supplierSearch is { } sd && !sd.IsCompleted)
                {
                    await sd;
                    if (ListOpen && PopupItems[ListIndex] is Party held)
                    {
                        SetSupplier(held);                // wait for the search Enter was on the way to
                        return true;
                    }
                }
                // A long code typed in the supplier box gets an explanation instead of a search.
                if (k.Key == K.Enter && PartyPicker.LongCode(SupplierText))
                {
                    Status = BarcodeInSupplier;           // a barcode is never found by a party search: say why
                    return true;
                }
                if (k.Key == K.F1 || k.Key == K.Enter)
                {
                    _supplierSearch = SearchSuppliersAsync(SupplierText);
                    await _supplierSearch;
                    return true;
                }
                if (k.Key == K.F2) { Navigate?.Invoke("supplier-new"); return true; }
                return false;
            case PurchaseField.BillNo:
                if (k.Key is K.Enter or K.Tab)
                {
                    if (BillNo.Trim() == "") { Status = "Enter the supplier's bill number."; return true; }
                    // The duplicate check runs only with a supplier chosen and while duplicates
                    // are not yet allowed. Y sets _allowDuplicate so later Enters skip the check;
                    // N clears the bill number for retyping.
                    if (Supplier is not null && !_allowDuplicate
                        && await _purchases.IsDuplicateInvoiceAsync(Supplier.Id, BillNo))
                    {
                        Ask($"Bill {BillNo} from {Supplier.Name} is already entered. Enter it again anyway? (Y/N)",
                            c =>
                            {
                                if (c == 'Y') { _allowDuplicate = true; Focus = PurchaseField.BillDate; }
                                else BillNo = "";
                                return Task.CompletedTask;
                            });
                        return true;
                    }
                    Focus = PurchaseField.BillDate;
                    return true;
                }
                return false;
            case PurchaseField.BillDate:
                if (k.Key is K.Enter or K.Tab)
                {
                    // The supplier's bill date is optional; a blank one goes straight to the item
                    // box.
                    if (BillDate.Trim() == "") { Focus = PurchaseField.Item; return true; }
                    if (!Dates.TryParse(BillDate, Today, out var bd))
                    {
                        Status = "Supplier bill date not understood. Type it as dd-mm-yyyy or 18102026, or leave it blank.";
                        return true;
                    }
                    // The bill date is compared with the entry date only when the entry date
                    // parses. A bill dated after the entry is refused.
                    if (Dates.TryParse(DateText, Today, out var entry) && bd > entry)
                    {
                        Status = "Supplier bill date is after the entry date. Check the date on the bill.";
                        return true;
                    }
                    BillDate = Dates.Show(bd);
                    Focus = PurchaseField.Item;
                    return true;
                }
                return false;
            case PurchaseField.Item:
                return await ItemKeyAsync(k);
            // From freight, Enter or Tab moves to the amount paid now, and End saves at once.
            case PurchaseField.Freight:
                if (k.Key is K.Enter or K.Tab) { Focus = PurchaseField.PaidNow; Notify(); return true; }
                if (k.Key == K.End)
                {
                    await ConfirmSaveAsync();
                    return true;
                }
                return false;
            case PurchaseField.PaidNow:
                // Enter or End on the amount paid now both save.
                if (k.Key is K.Enter or K.End)
                {
                    await ConfirmSaveAsync();
                    return true;
                }
                return false;
            default:
                // Every remaining field is a line cell, handled by CellKey.
                return CellKey(k);
        }
    }

    /// <summary>
    /// Handles the item box. With an empty box, End saves, Ctrl+W goes to freight and Enter opens
    /// the full list. Enter on typed text tries an exact code, then an unknown numeric barcode,
    /// then a name search.
    /// </summary>
    private async Task<bool> ItemKeyAsync(KeyInput k)
    {
        if (k.Key == K.F1)
        {
            ShowList(_index.Search(ItemText));
            return true;
        }
        if (k.Key == K.F2)
        {
            // The typed text goes along so Item Master opens on it.
            if (ItemText.Trim() != "") PendingCreateCode = ItemText.Trim();
            Navigate?.Invoke("create-item");
            return true;
        }
        if (k.Key == K.Up && Lines.Count > 0)
        {
            // Up opens the last line on its first cell and shows its history, which is the only
            // way back into earlier lines from here.
            Row = Lines.Count - 1;
            StartCell(LineFields(Lines[Row])[0]);
            await ShowHistoryAsync();
            return true;
        }
        bool box = ItemText.Trim() == "";
        if (box && k.Key == K.End)
        {
            if (Lines.Count == 0) { Status = "Add items first."; return true; }
            await ConfirmSaveAsync();
            return true;
        }
        if (box && k.Key == K.Char && k.Ctrl && k.Ch == 'W')
        {
            if (Lines.Count == 0) { Status = "Add items first."; return true; }
            Focus = PurchaseField.Freight;
            Status = "Freight/other charges (added to item cost), Enter; then amount paid now, End = save.";
            return true;
        }
        if (box && k.Key == K.Enter)
        {
            // Open the item list rather than sitting on an empty box.
            ShowList(_index.Search("", take: 500));
            Status = Lines.Count == 0
                ? "Item list: type to search, ↑↓ Enter to choose (or scan the barcode). F2 = new item."
                : "Item list: type to search, ↑↓ Enter to choose. End = save the purchase · Ctrl+W = freight / paid now.";
            return true;
        }
        // Keys other than Enter, while text is typed, go back to the host so the typing lands in
        // the box.
        if (k.Key != K.Enter || box) return false;
        // An exact code match is added directly, through AddAsync and not AddPickedAsync, since a
        // known code needs no save offer.
        if (_index.Code(ItemText) is (var product, _))
        {
            ItemText = "";
            await AddAsync(product);
            return true;
        }
        string code = ItemText.Trim();            // pasted codes carry whitespace
        // Six or more digits count as a barcode: "8901234", if unknown, is kept in
        // PendingCreateCode and the box cleared, so a later pick by name can offer to save it.
        // "12345" has too few digits and goes to the name search.
        if (code.Length >= 6 && code.All(char.IsDigit))
        {
            // Unknown barcode: seed F2 with it.
            PendingCreateCode = code;
            ItemText = "";
            Status = $"Barcode {code} not found. F2 = new item with this barcode, or type the item's name and pick it to save the barcode on it.";
            return true;
        }
        var matches = _index.Search(ItemText);
        // A single match is added at once; several open the list to choose from.
        if (matches.Count == 1)
        {
            ItemText = "";
            await AddPickedAsync(matches[0]);
            return true;
        }
        if (matches.Count == 0)
        {
            // Unlike the barcode branch, this keeps the box text, so the name can be corrected.
            PendingCreateCode = code;             // F2's Item Master opens on this code
            Status = $"No item '{code}'. F2 = create it.";
            return true;
        }
        ShowList(matches);
        return true;
    }

    /// <summary>A supplier the operator made with F2 becomes the bill's supplier.</summary>
    public void SupplierCreated(Party p) { SetSupplier(p); Status = p.Name + " added."; }

    /// <summary>Back from Item Master: the new item goes on the bill like any other pick.</summary>
    public async Task ItemCreatedAsync(Guid id)
    {
        // The new item was made with the pending code, so it is cleared before the item is added.
        PendingCreateCode = null;
        if (_index.Get(id) is { } created) await AddAsync(created);
    }

    /// <summary>
    /// Adds a picked item. If a barcode that no item has was entered before the pick,
    /// offers to save it on the picked item.
    /// </summary>
    private async Task AddPickedAsync(IndexedProduct p)
    {
        // Only an all-digit code of six or more counts, matching the barcode rule in ItemKeyAsync.
        // It is read before AddAsync because AddAsync clears PendingCreateCode.
        string? code = PendingCreateCode is { Length: >= 6 } d && d.All(char.IsDigit) ? d : null;
        await AddAsync(p);
        // No offer is made when adding raised an MRP choice (_choosing set) or when the code now
        // belongs to some item.
        if (code is null || _choosing is not null || _index.Code(code) is not null) return;
        // The focused cell is remembered so it can be reopened after the answer. givesWayToDigits
        // lets typing a quantity dismiss the question.
        var cell = Focus;                     // the cell the new line left things on
        Ask($"Barcode {code} was not found. Save it on {p.Name} so that scanning it finds this item? (Y/N)", async ch =>
        {
            if (ch == 'Y')
            {
                try
                {
                    await _catalog.AddBarcodeAsync(_session, p.Id, code);
                    // The index is reloaded so the next scan of this code finds the item.
                    await _index.LoadAsync();
                    Status = $"Barcode {code} saved on {p.Name}.";
                }
                catch (PrilarexException e) { Status = "Barcode not saved: " + e.Message; }
                catch (IOException e) { Status = "Barcode not saved: " + SaveMessages.Unconfirmed(e); }
            }
            else Status = "Barcode not saved.";
            // The cell is reopened to refresh CellText with the line's current value after the
            // question.
            if (Current is not null) StartCell(cell);
        }, givesWayToDigits: true);
    }

    /// <summary>
    /// Clears the pending code and any open MRP choice first. Discontinued items are refused. When
    /// OfferMrpChoiceAsync asks, the line is added later through ChooseMrpAsync from the list.
    /// </summary>
    private async Task AddAsync(IndexedProduct p)
    {
        PendingCreateCode = null;
        _choosing = null;
        if (p.Discontinued) { Status = ItemRules.Discontinued(p.Name, purchase: true); return; }
        if (await OfferMrpChoiceAsync(p)) return;    // the operator decides; the line is added with their answer
        await AddLineAsync(p, null);
    }

    /// <summary>
    /// Requires a current line because of Current!. Fills CellText with the line's formatted value
    /// for that field and sets _fresh.
    /// </summary>
    private void StartCell(PurchaseField f)
    {
        Focus = f;
        _fresh = true;
        CellText = Show(Current!, f);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the editor is open for a line cell with a current line,
    /// or for a bill-tax field even with no line.
    /// </summary>
    public bool EditorOpen => Current is not null && IsLineField(Focus) || IsBillTax(Focus);
    public IReadOnlyList<PurchaseField> EditorFields => IsBillTax(Focus) ? BillTaxFields : Current is { } c ? LineFields(c) : [];
    public string EditorTitle => IsBillTax(Focus) ? "GST on the supplier's bill (all items)" : Current?.Name ?? "";

    /// <summary>
    /// The Rate, Disc, Disc2 and SaleRate labels change with the RatesIncludeGst, TwoDiscounts and
    /// SaleRateIncludesGst settings.
    /// </summary>
    public string FieldLabel(PurchaseField f) => f switch
    {
        PurchaseField.Unit => "Unit (Space changes)",
        PurchaseField.Batch => "Batch",
        PurchaseField.Expiry => "Expiry",
        PurchaseField.Qty => "Qty",
        PurchaseField.Free => "Free qty",
        PurchaseField.Rate => RatesIncludeGst ? "Rate (as on bill, with GST)" : "Rate (as on bill, before GST)",
        PurchaseField.Disc => TwoDiscounts ? "Dis 1 % (on supplier's bill)" : "Purchase disc % (on supplier's bill)",
        PurchaseField.Disc2 => TwoDiscounts ? "Dis 2 % (on what Dis 1 leaves)" : "Second disc % (on what the first leaves)",
        PurchaseField.Gst => "GST %",
        PurchaseField.Mrp => "MRP",
        PurchaseField.SaleRate => SaleRateIncludesGst ? "Sale rate" : "Sale rate (before GST)",
        PurchaseField.RateA => "Rate-A",
        PurchaseField.RateB => "Rate-B",
        PurchaseField.RateC => "Rate-C",
        PurchaseField.Mfg => MfgLabel,
        PurchaseField.Cgst or PurchaseField.Sgst or PurchaseField.Igst or PurchaseField.Cess
            or PurchaseField.BillCgst or PurchaseField.BillSgst or PurchaseField.BillIgst or PurchaseField.BillCess
            => TaxLabel(f),
        _ => f.ToString(),
    };

    public string FieldValue(PurchaseField f) => IsBillTax(f) ? ShowBillTax(f) : Current is { } l ? Show(l, f) : "";

    /// <summary>
    /// Qty, Free and both discounts show blank for zero. Rate 12.5 shows "12.50" and 12.3456 shows
    /// "12.3456". Invariant culture keeps '.' as the decimal point whatever the locale.
    /// </summary>
    private string Show(PurchaseLine l, PurchaseField f) => f switch
    {
        PurchaseField.Unit => l.Unit,
        PurchaseField.Batch => l.Batch,
        PurchaseField.Expiry => l.Expiry,
        PurchaseField.Mfg => l.Mfg,
        PurchaseField.Qty => l.Qty == 0 ? "" : l.Qty.ToString("0.###", CultureInfo.InvariantCulture),
        PurchaseField.Free => l.Free == 0 ? "" : l.Free.ToString("0.###", CultureInfo.InvariantCulture),
        PurchaseField.Rate => l.Rate.ToString("0.00##", CultureInfo.InvariantCulture),
        PurchaseField.Disc => l.Disc == 0 ? "" : l.Disc.ToString("0.##", CultureInfo.InvariantCulture),
        PurchaseField.Disc2 => l.Disc2 == 0 ? "" : l.Disc2.ToString("0.##", CultureInfo.InvariantCulture),
        PurchaseField.Gst => l.Gst.ToString("0.##", CultureInfo.InvariantCulture),
        PurchaseField.Mrp => l.Mrp.ToString("0.00", CultureInfo.InvariantCulture),
        PurchaseField.SaleRate => l.SaleRate.ToString("0.00", CultureInfo.InvariantCulture),
        PurchaseField.RateA => l.RateA.ToString("0.00", CultureInfo.InvariantCulture),
        PurchaseField.RateB => l.RateB.ToString("0.00", CultureInfo.InvariantCulture),
        PurchaseField.RateC => l.RateC.ToString("0.00", CultureInfo.InvariantCulture),
        PurchaseField.Cgst or PurchaseField.Sgst or PurchaseField.Igst or PurchaseField.Cess => ShowTax(l, f),
        _ => "",
    };

    // The editor's info line: the factored quantities, and the amount.
    public string EditorInfo => IsBillTax(Focus)
        ? BillTaxInfo
        : Current is { } l ? PackInfo(l) + $"Amount ₹{l.Amount:#,##,##0.00}" + (Margin(l) is { Length: > 0 } m ? " · " + m : "") + CostInfo(l) : "";

    /// <summary>
    /// Shown only for a master-detail field with MasterDetailFrom set and a positive cost. For
    /// example, last 10 and this bill 9.5 gives " · Cost before GST: last ₹10.00, this bill ₹9.50
    /// per " and then the base unit.
    /// </summary>
    private string CostInfo(PurchaseLine l)
    {
        string R(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);
        return MasterDetailFrom is not null && IsMasterDetail(Focus) && l.CostBeforeGst > 0
            ? $" · Cost before GST: {(l.LastCost > 0 ? $"last ₹{R(l.LastCost)}, " : "")}this bill ₹{R(l.CostBeforeGst)} per {l.BaseUnit}"
            : "";
    }

    /// <summary>
    /// When the unit is the base unit or the factor is 1, it gives nothing. For Qty 2 of Box with
    /// factor 10 over Nos, it gives "2 Box = 20 Nos · "; with no quantity yet, it shows one unit.
    /// </summary>
    private static string PackInfo(PurchaseLine l)
    {
        if (l.Unit == l.BaseUnit || l.Factor == 1) return "";
        decimal units = l.Qty > 0 ? l.Qty : 1;
        return $"{units:0.###} {l.Unit} = {units * l.Factor:0.###} {l.BaseUnit} · ";
    }

    /// <summary>
    /// A click is ignored during a question, outside the editor, on the focused field or on a field
    /// the editor lacks. The current cell must commit before the jump, or focus stays.
    /// </summary>
    public void ClickedField(PurchaseField f)
    {
        if (Confirming || !EditorOpen || f == Focus || !EditorFields.Contains(f)) return;
        if (IsBillTax(Focus))
        {
            if (CommitBillTax()) StartBillTax(f);
            return;
        }
        if (!Commit(Current!)) return;
        StartCell(f);
    }

    private bool CellKey(KeyInput k)
    {
        // With no current line, any key sends focus back to the item box.
        if (Current is not { } l) { Focus = PurchaseField.Item; return true; }
        var fields = LineFields(l);
        int at = Array.IndexOf(fields, Focus);
        // Space cycles the base unit, then the pack names. With [Nos, Box, Case] and "Case", (2+1)
        // % 3 = 0 gives Nos; text not in the list gives IndexOf -1, so 0, the base unit.
        if (Focus == PurchaseField.Unit && k.Key == K.Space)
        {
            var cycle = new[] { l.BaseUnit }.Concat(l.Packs.Select(p => p.Name)).ToList();
            CellText = cycle[(cycle.IndexOf(CellText) + 1) % cycle.Count];
            return true;
        }
        // End finishes the line after checking, in this order, a required batch (item tracks
        // batches and _batches is on), a positive quantity and a positive rate. Each failure
        // reopens that cell.
        if (k.Key == K.End)
        {
            if (!Commit(l)) return true;
            if (l.TrackBatches && _batches && l.Batch == "")
            {
                StartCell(PurchaseField.Batch);
                Status = "Batch number is required for this item.";
                return true;
            }
            if (l.Qty <= 0) { StartCell(PurchaseField.Qty); Status = "Enter the quantity."; return true; }
            if (l.Rate <= 0)
            {
                StartCell(PurchaseField.Rate);
                Status = $"Enter the purchase rate of {l.Name} (no earlier rate). For free goods type 0 and press Enter (End does not finish a ₹0 line).";
                return true;
            }
            Row = Lines.Count;
            ItemText = "";
            Focus = PurchaseField.Item;
            Status = $"{l.Name}: {l.Qty:0.###} {l.Unit} @ ₹{l.Rate:0.00} added. Next item, or Ctrl+W to finish.";
            return true;
        }
        // The "is" pattern binds before &&, so Enter, Tab or Right without Shift all advance. On
        // the last field, the line is done and focus returns to the item box.
        if (k.Key is K.Enter or K.Tab or K.Right && !k.Shift)
        {
            if (!Commit(l)) return true;
            if (at == fields.Length - 1)
            {
                Row = Lines.Count;
                ItemText = "";
                Focus = PurchaseField.Item;
            }
            else
            {
                StartCell(fields[at + 1]);
                if (IsMasterDetail(Focus)) Status = Margin(l);
            }
            return true;
        }
        // Left or Shift+Tab commits and steps back; on the first cell it commits and stays.
        if (k.Key == K.Left || k.Key == K.Tab && k.Shift)
        {
            if (Commit(l) && at > 0) StartCell(fields[at - 1]);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Raised when an edited cell is not accepted, so the host can sound an error.
    /// </summary>
    public event Action? CellRefused;

    /// <summary>
    /// On a refused value, the focus and CellText stay as they are, so the operator corrects the
    /// same cell.
    /// </summary>
    private bool Commit(PurchaseLine l)
    {
        if (CommitCell(l)) return true;
        _fresh = true;              // keep on the same cell with the value intact
        CellRefused?.Invoke();      // the host's error sound
        return false;
    }
}
