/*
 * Runs the customer box and ledger picker of the bill form, and the item box with its pop-up
 * lists. Typing or keys in the customer box start ShowPartiesAsync. Its results fill PopupItems,
 * and PickerEnterAsync, CloseLeavingParty, KeepWalkIn or SelectParty then settle the bill's Party
 * and customer text. Item Enter resolves text to a barcode, a single match or a list, and then
 * calls AddItemAsync. Searches share _partySearch and _partySeq, so a key that arrives mid-search
 * waits and stale results are dropped. An unknown scanned barcode is kept in PendingCreateCode and
 * _pendingScanned until an item is picked or created, so it can then be linked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;

using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>State + logic of the bill form.</summary>
public sealed partial class BillingViewModel : ObservableObject
{
    /// <summary>
    /// Raised by RefuseDate after focus is put back on the customer box, so subscribers can react
    /// to that return.
    /// </summary>
    public event Action? Reselect;

    /// <summary>The item the item form opens on after F3 in the item list.</summary>
    public IndexedProduct? EditProduct { get; private set; }

    // ── customer box and ledger list ────────────────────────────────────────

    private async Task ShowPartiesAsync(string text, bool quiet = false, Guid? highlight = null)
    {
        // Each call takes a new sequence number; after the await, only the newest call may touch
        // the list or report an error, so a slow earlier query cannot overwrite a later one.
        int seq = ++_partySeq;
        string filter = PartyPicker.FilterText(text.Trim());
        PartyPickList list;
        try
        {
            // The fifth argument is true only when there is neither a typed filter nor an area
            // filter; at most 500 rows are asked for.
            list = await _s.Catalog.PartyPickerAsync(new PartyPickQuery(
                PartyKind.Customer, filter, _pickBalanceOnly, _pickByName, filter == "" && _pickArea == "", _pickArea, 500));
        }
        catch (PrilarexException ex)
        {
            if (seq == _partySeq)
                Say(ex.Message, Severity.Error);
            return;
        }
        // The result is also dropped if focus left the customer box while the query ran.
        if (seq != _partySeq || Focus != BillField.Party)
            return;

        _pickQuery = filter;
        var items = new List<object>();
        // The cash ledger row is added first, and only when the result carries a cash amount, so
        // party indexes in items are shifted by one when it is present.
        if (list.Cash is decimal cash)
            items.Add(new CashLedger(CashShown(cash)));
        items.AddRange(list.Parties.Select(p => Shown(p)));
        PopupItems.ReplaceAll(items);
        PartyFind.CountText = ListFind.Count(items.Count, "ledger", "ledgers");
        Popup = PopupKind.PartyList;
        PickerTitle = PartyPicker.Title("LEDGERS", _pickByName, _pickBalanceOnly, _pickArea);

        // -1 when no highlight id is given or that party is not in the list; Math.Max then puts
        // the cursor on the first row.
        int index = highlight is Guid id ? items.FindIndex(r => r is Party p && p.Id == id) : -1;
        SetPickerIndex(Math.Max(0, index));
        // With no id match, no filter and some typed text (e.g. a name), the cursor is moved to
        // the first name starting with that text instead of staying on row 0.
        if (index < 0 && filter == "" && PartyText.Trim() != "")
        {
            SeekParty(quiet);
            return;
        }
        PartyFind.Text = PartyText.Trim();
        PartyFind.NotFound = false;
        if (quiet)
            return;

        // A filter starting with '?' is a details search; any other non-empty filter reached here
        // is treated as mobile digits, hence the different hints.
        if (items.Count > 0)
            Say(PickerHint, Severity.Info);
        else if (filter.StartsWith('?'))
            Say("No customer has '" + filter.Substring(1).Trim() + "' in their details. Esc = close · F7 = all customers.", Severity.Info);
        else
            Say("No saved customer has a mobile with " + filter + ". Enter = keep this mobile for this bill only · F2 = save as a new customer.", Severity.Info);
    }

    /// <summary>
    /// Moves the picker cursor to the first name matching the customer box text, starting from the
    /// current row.
    /// </summary>
    private void SeekParty(bool quiet = false)
    {
        string text = PartyText.Trim();
        PartyFind.Text = text;
        // Blank text, '?' searches and all-digit text are filters, not name prefixes, so no seek
        // is done and NotFound is cleared.
        if (text == "" || text.StartsWith('?') || text.All(char.IsDigit))
        {
            PartyFind.NotFound = false;
            // E.g. "98" is all digits but too short for PartyPicker.MobileDigits, so the user is
            // told to type at least 3 digits.
            if (!quiet && text != "" && text.All(char.IsDigit) && !PartyPicker.MobileDigits(text))
                Say("A mobile: type 3 or more of its digits.", Severity.Info);
            return;
        }
        SetPickerIndex(PartyFind.Seek(PopupItems.Select(PartyPicker.Name).ToList(), PopupIndex));
        if (quiet)
            return;
        if (PartyFind.NotFound)
        {
            Say("No customer's name starts with '" + text + "'. Enter = keep this name for this bill only · F2 = save as a new customer.", Severity.Info);
            return;
        }
        Say(PickerHint, Severity.Info);
    }

    /// <summary>
    /// Returns true when the key was handled here; false lets the caller pass the key on.
    /// </summary>
    private async Task<bool> PartyListKeyAsync(KeyInput k)
    {
        if (k.Key == K.Esc)
        {
            CloseLeavingParty();
            return true;
        }
        if ((k.Key is K.Enter or K.Tab) && !k.Ctrl && !k.Alt)
        {
            // Enter during a search waits for it so that Highlighted belongs to the latest list
            // and not an older one.
            var pending = _partySearch;
            if (pending is { IsCompleted: false })
                await pending;
            return await PickerEnterAsync();
        }
        if (k.Key == K.Char && k.Ctrl && k.Ch == 'W')
        {
            // Ctrl+W closes the list but returns false, so the same key still goes on to the next
            // handler.
            CloseLeavingParty();
            return false;
        }
        // Ctrl+L is swallowed while the list is open.
        if (k.Key == K.Char && k.Ctrl && !k.Alt && k.Ch == 'L')
            return true;
        if (k.Key == K.F1 && !k.Ctrl && !k.Alt)
        {
            await ReloadPickerAsync();
            return true;
        }

        switch (PartyPicker.Action(k))
        {
            case PickerAction.New:
                NewCustomerFromBox();
                return true;
            case PickerAction.Edit:
                AskEditParty();
                return true;
            case PickerAction.Ledger:
                AskLedger();
                return true;
            case PickerAction.Sort:
                _pickByName = !_pickByName;
                await ReloadPickerAsync();
                return true;
            case PickerAction.BalanceOnly:
                _pickBalanceOnly = !_pickBalanceOnly;
                await ReloadPickerAsync();
                return true;
            case PickerAction.Area:
                // Toggles the area filter: if none is set and the highlighted party has an area,
                // filter to that area; any other case clears it. E.g. the highlighted party's area
                // is "North": first press filters to North, second press clears.
                _pickArea = _pickArea == "" && Highlighted is Party { Area.Length: > 0 } withArea ? withArea.Area : "";
                if (_pickArea == "" && Highlighted is Party noArea && noArea.Area == "")
                    Say(noArea.Name + " has no area. F3 gives them one.", Severity.Info);
                await ReloadPickerAsync();
                return true;
            case PickerAction.All:
                _pickBalanceOnly = false;
                _pickArea = "";
                // The typed text is kept only when it is exactly the chosen party's name;
                // otherwise it is cleared so the full list is not filtered by it.
                if (Party is null || PartyText.Trim() != Party.Name)
                    SetPartyText("");
                PartyFind.Text = "";
                PartyFind.NotFound = false;
                // The search is stored in _partySearch before awaiting so an Enter arriving
                // meanwhile waits for it.
                _partySearch = ShowPartiesAsync("", false, Party?.Id);
                await _partySearch;
                return true;
            case PickerAction.Bills:
                await ToggleBillsAsync();
                return true;
            default:
                return false;
        }
    }

    private async Task ReloadPickerAsync()
    {
        // Quiet reload with the current box text, keeping the cursor on the highlighted party if
        // it is still listed.
        _partySearch = ShowPartiesAsync(PartyText, true, (Highlighted as Party)?.Id);
        await _partySearch;
    }

    private async Task<bool> PickerEnterAsync()
    {
        string t = PartyText.Trim();
        // A scanned code typed into the customer box goes to the item box instead of being taken
        // as a customer.
        if (await ScanIntoItemsAsync(t))
            return true;

        // A typed name is non-empty text that PartyPicker.FilterText does not turn into a filter
        // and that is not all digits; if SeekParty found no match for it, neither the highlighted
        // party nor Cash is taken.
        bool typedName = t != "" && PartyPicker.FilterText(t) == "" && !t.All(char.IsDigit);
        bool unmatchedName = typedName && PartyFind.NotFound;
        switch (Highlighted)
        {
            case Party party when !unmatchedName:
                SelectParty(party);
                return true;
            // Cash is taken only for an empty box or a matched name, not for a digit or '?'
            // filter.
            case CashLedger when !unmatchedName && (t == "" || typedName):
                Popup = PopupKind.None;
                Party = null;
                _walkInMobile = "";
                SetPartyText("Cash");
                Focus = BillField.Item;
                Say("Cash bill.", Severity.Info);
                return true;
        }
        // Any other case, such as an unmatched name or an empty list, leaves the list as if
        // dismissed.
        CloseLeavingParty();
        return true;
    }

    private void CloseLeavingParty()
    {
        string text = PartyText.Trim();
        Popup = PopupKind.None;
        PartyFind.Text = "";
        PartyFind.NotFound = false;
        // Remembering the text stops PartyKeyAsync from reopening the list when Enter is pressed
        // again on the same text.
        _partyListDismissedFor = text;
        // Free text that is not "Cash", a '?' search, a long code or the current party's name
        // becomes a walk-in customer; everything else restores the earlier party.
        if (text != "" && text != "Cash" && !text.StartsWith('?') && !PartyPicker.LongCode(text)
            && (Party is null || Party.Name != text))
        {
            KeepWalkIn(text);
            return;
        }
        PutBackParty();
        Row = Lines.Count;
        Focus = BillField.Item;
    }

    /// <summary>
    /// Restores the party and text from before the edit, unless the box already shows the current
    /// party's name.
    /// </summary>
    private void PutBackParty()
    {
        if (Party is not null && Party.Name == PartyText.Trim())
            return;
        Party = _partyBefore;
        string before = _partyTextBefore.Trim();
        // With no earlier party, earlier text that was blank, a '?' search or a long code falls
        // back to "Cash".
        SetPartyText(_partyBefore?.Name
            ?? (before == "" || before.StartsWith('?') || PartyPicker.LongCode(before) ? "Cash" : before));
    }

    private void KeepWalkIn(string t)
    {
        // Date-like text is never kept as a customer name.
        if (PartyPicker.DateShaped(t))
        {
            RefuseDate(t);
            return;
        }
        Popup = PopupKind.None;
        // Recalculate runs only when a real party is being removed from the bill.
        if (Party is not null)
        {
            Party = null;
            Recalculate();
        }
        string digits = new string(t.Where(char.IsDigit).ToArray());
        // Ten or more digits anywhere in the text are kept as the mobile. E.g. "98765 43210" gives
        // 10 digits and is kept, while "Shop 12" gives 2 and becomes a name-only walk-in.
        _walkInMobile = digits.Length >= 10 ? digits : "";
        Say(digits.Length >= 10
            ? "Mobile kept for this bill only. F2 on the customer field saves a new customer."
            : "Name kept for this bill only.", Severity.Info);
        Row = Lines.Count;
        Focus = BillField.Item;
    }

    private async Task<bool> ScanIntoItemsAsync(string t)
    {
        // Needs at least 6 characters, all digits, and either PartyPicker.LongCode accepts it or
        // the item index knows it as a code.
        if (t.Length < 6 || !t.All(char.IsDigit) || (!PartyPicker.LongCode(t) && !_s.Index.Code(t).HasValue))
            return false;
        Popup = PopupKind.None;
        PartyFind.Text = "";
        PartyFind.NotFound = false;
        PutBackParty();
        Row = Lines.Count;
        Focus = BillField.Item;
        ItemText = t;
        // Sends a synthetic Enter through the item box, which then runs its usual code lookup.
        return await ItemKeyAsync(new KeyInput(K.Enter, Mods.None, '\0'));
    }

    private void NewCustomerFromBox()
    {
        if (PartyPicker.DateShaped(PartyText))
        {
            RefuseDate(PartyText.Trim());
            return;
        }
        NewParty(PartyText, "", "");
    }

    private void RefuseDate(string t)
    {
        Popup = PopupKind.None;
        PartyFind.Text = "";
        PartyFind.NotFound = false;
        PutBackParty();
        // If no earlier party was restored and the box still shows the date, it is replaced with
        // "Cash".
        if (Party is null && PartyPicker.DateShaped(PartyText))
            SetPartyText("Cash");
        Row = Lines.Count;
        Focus = BillField.Party;
        _freshFocus = true;
        Reselect?.Invoke();
        Say(t + " looks like a date, not a customer: not kept. The bill's date is the Date box at the top. Type the customer's name or mobile here, or Enter to keep " + PartyText + ".", Severity.Warn);
    }

    /// <summary>
    /// The trimmed values are left in NewParty* properties for the "customer-new" screen to read
    /// when navigation happens.
    /// </summary>
    private void NewParty(string text, string address = "", string state = "")
    {
        NewPartyText = text.Trim();
        NewPartyAddress = address.Trim();
        NewPartyState = state.Trim();
        Navigate?.Invoke("customer-new");
    }

    private void AskEditParty()
    {
        if (Highlighted is not Party party)
        {
            Say("Cash has no form. Choose a customer with Up and Down, then F3.", Severity.Info);
            return;
        }
        // Editing needs at least manager rights; the refusal mentions F4 only when the ledger is
        // not refused too.
        if (!_session.IsAtLeast(UserRole.Manager))
        {
            Say("Only a manager or owner can change " + party.Name + "'s details." + (LedgerRefused(party) ? "" : " F4 shows the ledger."), Severity.Warn);
            return;
        }
        EditParty = party;
        Navigate?.Invoke("party-edit");
    }

    private void AskLedger()
    {
        // Checked before the switch, so a refused ledger shows the warning for both the cash book
        // and a party.
        if (LedgerRefused(Highlighted))
        {
            Say("Balances are hidden from cashiers by the owner (Control Room › C).", Severity.Warn);
            return;
        }
        switch (Highlighted)
        {
            case CashLedger:
                EditParty = null;
                Navigate?.Invoke("cash-book");
                return;
            case Party party:
                EditParty = party;
                Navigate?.Invoke("party-ledger");
                return;
        }
    }

    private async Task ToggleBillsAsync()
    {
        if (Highlighted is not Party party)
        {
            Say("Cash has no unpaid bills. Choose a customer with Up and Down, then F8.", Severity.Info);
            return;
        }
        // A second press hides the unpaid bills and shows the normal detail again.
        if (_showingBills)
        {
            _showingBills = false;
            ShowPickerDetail();
            return;
        }
        try
        {
            IReadOnlyList<OutstandingBill> bills = await Accounts.OutstandingBillsAsync(party.Id);
            // The cursor may have moved during the await; the bills are shown only if the same
            // party is still highlighted.
            if (Highlighted is not Party still || still.Id != party.Id)
                return;
            PickerDetail = PartyPicker.Bills(party, bills, BillAmountsShown);
            _showingBills = true;
        }
        catch (PrilarexException ex)
        {
            Say(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Called after a customer is saved elsewhere; the id is reloaded and nothing happens if it is
    /// not found.
    /// </summary>
    public async Task PartyCreatedAsync(Guid id)
    {
        Party? party = await _s.Queries.PartyAsync(id);
        if (party is null)
            return;
        // When the buyer pop-up was open, the new customer replaces the typed buyer details and
        // the form goes straight to payment instead of to the item box.
        if (Popup == PopupKind.Buyer)
        {
            Party = party;
            SetPartyText(party.Name);
            _walkInMobile = "";
            BuyerName = "";
            BuyerAddress = "";
            BuyerState = "";
            Popup = PopupKind.Payment;
            Focus = BillField.PayCash;
            Say(party.Name + " saved as a customer and on this bill. End = save the bill.", Severity.Ok);
            return;
        }
        SelectParty(party);
    }

    /// <summary>
    /// Keys in the customer box while no list handles them; returns false for keys other than F1,
    /// F2, Enter and Tab.
    /// </summary>
    private async Task<bool> PartyKeyAsync(KeyInput k)
    {
        if (k.Key == K.F1 && !k.Ctrl)
        {
            await ShowPartiesAsync(PartyText);
            return true;
        }
        if (k.Key == K.F2)
        {
            NewCustomerFromBox();
            return true;
        }
        if (k.Key is not (K.Enter or K.Tab))
            return false;

        // As in PartyListKeyAsync, Enter waits for a running search, which may have opened the
        // list meanwhile.
        var pending = _partySearch;
        if (pending is { IsCompleted: false })
            await pending;
        if (Popup == PopupKind.PartyList)
            return await PickerEnterAsync();

        string t = PartyText.Trim();
        if (await ScanIntoItemsAsync(t))
            return true;
        // An empty box means a cash bill.
        if (t == "")
        {
            Party = null;
            SetPartyText("Cash");
            Focus = BillField.Item;
            return true;
        }
        if (t == "Cash" || Party is not null && Party.Name == t)
        {
            Focus = BillField.Item;
            return true;
        }
        // The list opens only if at least one saved customer matches (a search for one row is
        // enough) and the user has not just dismissed the list for this same text; otherwise the
        // text becomes a walk-in.
        if (_partyListDismissedFor != t
            && (await _s.Catalog.SearchPartiesAsync(PartyKind.Customer, t, 1, false)).Count > 0)
        {
            _partySearch = ShowPartiesAsync(t);
            await _partySearch;
            return true;
        }
        KeepWalkIn(t);
        return true;
    }

    private void SelectParty(Party p)
    {
        Party = p;
        SetPartyText(p.Name);
        Popup = PopupKind.None;
        Focus = BillField.Item;
        PartyFind.Text = "";
        PartyFind.NotFound = false;
        string due = DueWords(p);
        // Builds one status line, e.g. name, then the due text, " · Points 120", " · <level>
        // prices (2 line(s) changed)"; a credit limit note makes it a warning instead of info.
        string points = _policy.EnableLoyalty && p.LoyaltyPoints > 0m ? $" · Points {p.LoyaltyPoints:0}" : "";
        string prices = p.RateLevel != PriceLevel.None
            ? " · " + Prices.Name(p.RateLevel) + " prices" + (_repriced > 0 ? $" ({_repriced} line(s) changed)" : "")
            : "";
        string limit = Shown(p).LimitNote;
        Say(p.Name + due + points + prices + (limit != "" ? " · " + limit : ""), limit != "" ? Severity.Warn : Severity.Info);
        Recalculate();
    }

    /// <summary>
    /// Sets _suppressPartySearch around the assignment so code that reads that flag can tell this
    /// change from the user typing.
    /// </summary>
    private void SetPartyText(string t)
    {
        _suppressPartySearch = true;
        PartyText = t;
        _suppressPartySearch = false;
    }

    private void ToCustomerBox()
    {
        Popup = PopupKind.None;
        Row = Lines.Count;
        // The "Cash" placeholder is cleared so typing starts on an empty box, but a real party
        // name is left as is.
        if (Party is null && PartyText == "Cash")
            SetPartyText("");
        Focus = BillField.Party;
    }

    // ── lists and the item box ──────────────────────────────────────────────

    private async Task<bool> ListKeyAsync(KeyInput k)
    {
        switch (k.Key)
        {
            case K.Down:
                // Movement is clamped to the list; on an empty list Down and PageDown give -1,
                // which the Enter case rejects.
                PopupIndex = Math.Min(PopupItems.Count - 1, PopupIndex + 1);
                return true;
            case K.Up:
                PopupIndex = Math.Max(0, PopupIndex - 1);
                return true;
            case K.PageDown:
                PopupIndex = Math.Min(PopupItems.Count - 1, PopupIndex + 10);
                return true;
            case K.PageUp:
                PopupIndex = Math.Max(0, PopupIndex - 10);
                return true;
            case K.Esc:
                // In the batch list, Esc while a lot question is pending goes back to the lots
                // instead of closing.
                if (Popup == PopupKind.BatchList && _lotAsk is not null)
                {
                    LotsBack();
                    return true;
                }
                if (Popup == PopupKind.PartyList)
                {
                    // Dismissing the customer list records the text, so the next Enter keeps it as
                    // a walk-in instead of reopening the list.
                    _partyListDismissedFor = PartyText.Trim();
                    Say("Enter = keep this name / mobile for this bill only · F2 = save as a new customer.", Severity.Info);
                }
                Popup = PopupKind.None;
                return true;
            case K.Plus when Popup == PopupKind.ItemList && PopupIndex >= 0 && PopupIndex < PopupItems.Count
                             && PopupItems[PopupIndex] is IndexedProduct forLabel:
                LabelProduct = forLabel;
                Navigate?.Invoke("labels");
                return true;
            case K.F3 when Popup == PopupKind.ItemList && PopupIndex >= 0 && PopupIndex < PopupItems.Count
                           && PopupItems[PopupIndex] is IndexedProduct toEdit:
                EditProduct = toEdit;
                Navigate?.Invoke("edit-item");
                return true;
            case K.Enter when PopupItems.Count > 0 && PopupIndex >= 0:
                object picked = PopupItems[PopupIndex];
                PopupKind from = Popup;
                // The pop-up is closed before acting, so the chosen handler can open another
                // pop-up.
                Popup = PopupKind.None;
                switch (picked)
                {
                    case IndexedProduct product:
                        ItemText = "";
                        await AddPickedAsync(product);
                        break;
                    case Party party:
                        SelectParty(party);
                        break;
                    case Batch batch:
                        _pendingBatchCallback?.Invoke(batch);
                        await PasteBatchPickedAsync();
                        break;
                    case LotChoice lot:
                        await PickLotAsync(lot);
                        break;
                    // A held bill is resumed only when it came from the held-bills list.
                    case HeldBill held when from == PopupKind.HeldList:
                        await ResumeAsync(held.Draft);
                        break;
                }
                return true;
            default:
                return false;
        }
    }

    private async Task<bool> ItemKeyAsync(KeyInput k)
    {
        // Up on the new row edits the last line; Down past the last line returns to an empty new
        // row.
        if (k.Key == K.Up && IsNewRow && Lines.Count > 0)
        {
            EditRow(Lines.Count - 1);
            return true;
        }
        if (k.Key == K.Down && !IsNewRow)
        {
            if (Row + 1 >= Lines.Count)
            {
                Row = Lines.Count;
                ItemText = "";
            }
            else
            {
                EditRow(Row + 1);
            }
            return true;
        }
        if (k.Key == K.Up && !IsNewRow && Row > 0)
        {
            EditRow(Row - 1);
            return true;
        }
        if (k.Key == K.F5)
        {
            // F5 lists at most 40 matches for the current text.
            ShowItems(_s.Index.Search(ItemText, 40, false, false));
            return true;
        }
        if (k.Key == K.F2)
        {
            if (ItemText.Trim() != "")
            {
                PendingCreateCode = ItemText.Trim();
                // A typed code is marked as not scanned, so it is not offered as a barcode to link
                // later.
                _pendingScanned = false;
            }
            Navigate?.Invoke("create-item");
            return true;
        }
        // '*' opens returns only when the item box is empty, so '*' inside typed text is left
        // alone.
        if ((k.Key == K.Star || k.Key == K.Char && k.Ch == '*') && ItemText.Trim() == "")
        {
            Navigate?.Invoke("return");
            return true;
        }
        if (k.Key == K.Delete && !IsNewRow)
        {
            AskDeleteLine();
            return true;
        }
        // Tab on an empty new row goes to payment, but only once the bill has lines.
        if (k.Key == K.Tab && IsNewRow && ItemText == "" && Lines.Count > 0)
        {
            OpenPayment();
            return true;
        }
        if (k.Key != K.Enter)
            return false;

        string t = ItemText.Trim();
        if (t == "")
        {
            ShowWholeList(_lastItemId);
            Say(Lines.Count == 0
                ? "Item list: type to search, ↑↓ Enter to choose, Esc to close."
                : "Item list. End = finish the bill and take payment.", Severity.Info);
            return true;
        }

        // A known code adds its item at once; other digit text is never name-searched.
        if (_s.Index.Code(t) is { } hit)
        {
            ItemText = "";
            Popup = PopupKind.None;
            await AddItemAsync(hit.Item1, hit.Item2, false);
            return true;
        }
        // An unknown code of 6 or more digits is held as a scanned barcode, so picking or creating
        // an item next can save it.
        if (t.All(char.IsDigit) && t.Length >= 6)
        {
            PendingCreateCode = t;
            _pendingScanned = true;
            ItemText = "";
            Say("Barcode " + t + " not found. Type the item's name and pick it to save this barcode on it, or F2 = new item.", Severity.Warn);
            return true;
        }
        // Shorter all-digit text is refused instead of being read as a quantity.
        if (t.All(char.IsDigit))
        {
            ItemText = "";
            Popup = PopupKind.None;
            Say("No item has the code " + t + ". Nothing was added: scan the item or type its name first, then type the quantity in Qty.", Severity.Warn);
            return true;
        }

        IReadOnlyList<IndexedProduct> found = _s.Index.Search(t, 40, false, false);
        // One match is added directly, none gives the F2 hint, and several open the list.
        if (found.Count == 1)
        {
            ItemText = "";
            await AddPickedAsync(found[0]);
            return true;
        }
        if (found.Count == 0)
        {
            Popup = PopupKind.None;
            Say("No item matches '" + t + "'. Press F2 to create it as a new item (you can scan its barcode there).", Severity.Warn);
            return true;
        }
        ShowFound(t, found);
        return true;
    }

    private async Task AddPickedAsync(IndexedProduct p)
    {
        // Read before AddItemAsync, which may change pending state, so the scanned code can still
        // be offered afterwards.
        string? code = _pendingScanned ? PendingCreateCode : null;
        await AddItemAsync(p, null, true);
        // The barcode is offered only if a line exists, no pop-up was opened by the add, and the
        // code is still unknown.
        if (code == null || Lines.Count == 0 || Popup != PopupKind.None || _s.Index.Code(code).HasValue)
            return;

        AskYesNo(SaveBarcodeTitle,
            $"Barcode {code} was not found. Save it on {p.Name} so that scanning it adds this item? (Y/N)",
            async c =>
            {
                if (c != 'Y')
                {
                    Say("Barcode not saved. The item is on the bill.", Severity.Info);
                    return;
                }
                if (_session.IsAtLeast(UserRole.Manager))
                {
                    await LinkBarcodeAsync(code, p, null);
                    return;
                }
                // Non-managers need approval; the final false is passed through to AskApproval
                // unchanged.
                AskApproval($"Saving barcode {code} on {p.Name} needs manager approval.",
                    () => LinkBarcodeAsync(code, p, new Approval(ApproverUser, ApproverPin)),
                    () =>
                    {
                        Say("Barcode not saved. The item is on the bill.", Severity.Warn);
                        return Task.CompletedTask;
                    },
                    false);
            });
    }

    private async Task LinkBarcodeAsync(string code, IndexedProduct p, Approval? approval)
    {
        try
        {
            await _s.Catalog.AddBarcodeAsync(_session, p.Id, code, approval);
            // The index is reloaded so the next scan of this code finds the item.
            await _s.Index.LoadAsync();
            Say($"Barcode {code} saved on {p.Name}. Scanning it now adds this item.", Severity.Ok);
        }
        catch (PrilarexException ex)
        {
            Say("Barcode not saved: " + ex.Message, Severity.Error);
        }
        catch (IOException ex)
        {
            // An IO failure is reported through SaveMessages.Unconfirmed instead of the raw
            // exception message.
            Say("Barcode not saved: " + SaveMessages.Unconfirmed(ex), Severity.Error);
        }
    }

    public void AfterItemEdited(Guid id)
    {
        // Repeats the last list search, up to 500 rows for a blank search or 40 otherwise, and
        // puts the edited item first if it no longer matches.
        List<IndexedProduct> items = _s.Index.Search(_lastListSearch, _lastListSearch == "" ? 500 : 40, false, false).ToList();
        IndexedProduct? edited = _s.Index.Get(id);
        if (edited is not null && !items.Any(i => i.Id == id))
            items.Insert(0, edited);
        ShowItems(items);
        PopupIndex = Math.Max(0, items.FindIndex(i => i.Id == id));
        Say(edited is not null ? edited.Name + " saved. Enter adds it to the bill." : "Item saved.", Severity.Ok);
    }

    public void CreateCancelled()
    {
        // A scanned barcode survives a cancelled create, so picking an item by name can still link
        // it.
        if (!_pendingScanned)
            PendingCreateCode = null;
    }

    public async Task AddCreatedItemAsync(IndexedProduct p)
    {
        // Passes false as AddItemAsync's last argument for an item created from a scanned code, as
        // the direct code path in ItemKeyAsync does, and true otherwise.
        bool scanned = _pendingScanned && PendingCreateCode != null;
        ItemText = "";
        PendingCreateCode = null;
        _pendingScanned = false;
        await AddItemAsync(p, null, !scanned);
    }
}
