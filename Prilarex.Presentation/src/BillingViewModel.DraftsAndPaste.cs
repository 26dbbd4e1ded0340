using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

public sealed partial class BillingViewModel : ObservableObject
{
    /// <summary>
    /// Saves the open bill to the autosave slot before the window closes,
    /// unless a challan bill that does not autosave is on the screen.
    /// </summary>
    public async Task FlushAutosaveAsync()
    {
        // A debounced save may be mid-flight when the window closes: stop it.
        _autosaveCts?.Cancel();
        // A challan bill that opts out of autosave leaves the slot untouched.
        if (ChallanBill is { Autosaves: false })
            return;
        // An empty bill with no return credit is not saved, so the slot keeps whatever it last
        // held.
        if (Lines.Count > 0 || ReturnCredit > 0)
            await _s.Drafts.SaveAsync(_session, "sale-autosave", "autosave",
                Snapshot(), false);
    }

    /// <summary>
    /// The recent bills under the items grid.
    /// </summary>
    public async Task LoadRecentBillsAsync()
    {
        var sales = await _s.Queries.RecentSalesAsync(8);
        RecentBills.Clear();
        foreach (var s in sales)
            RecentBills.Add(new RecentBill(s.DocNo, s.Total));
    }

    /// <summary>
    /// F11: the saved sale's lines and settlement come back to this screen for
    /// correction, and the save replaces the document in place.
    /// </summary>
    public async Task LoadForModifyAsync(Guid docId)
    {
        var doc = await _s.Sales.FindAsync(docId);
        // The document's store mark is registered before the document is applied to the screen.
        _watermarks[docId] = doc.Version;
        Modifying = doc;
        ModifyRequestedAt = doc.PostedAt;
        ModifyPriceNote = string.Join(" · ",
            doc.Tenders.Select(t => t.Amount)
                .Where(m => m > 0).Select(m => "₹" + Inv.Inr(m)));
        ModifyHint = "Modifying " + doc.DocNo + " · " + LocalDate(doc.PostedAt)
            + " · F10 saves the " + ModifyPriceNote
            + " · its GST adjustment moves only if a tax rate changes · Esc cancels";
        ModifyStoreMark = await _s.Sales.StoreMarkAsync(_session,
            doc.PostedAt);
        // keepAt keeps the document's own date and time rather than taking today's.
        await ApplyDocument(doc, keepAt: true);
    }

    /// <summary>
    /// When a bill under correction already holds a kept line of the same item
    /// at another GST rate, the newly added line is named as a line of its own.
    /// Empty otherwise.
    /// </summary>
    private string KeptRateNote(BillLine added)
    {
        var doc = Modifying;
        // Only a new line on a bill under correction gets a note; kept lines themselves never do.
        if (doc is null || added.KeptLineId is not null)
            return "";
        var kept = Lines.FirstOrDefault(l => l.KeptLineId is not null && l.ProductId == added.ProductId
            && (l.TaxRate != added.TaxRate || l.CessRate != added.CessRate));
        return kept is null
            ? ""
            : $" · a line of its own at today's GST {GstRate(added.TaxRate, added.CessRate)}; the one already on {doc.DocNo} keeps {GstRate(kept.TaxRate, kept.CessRate)}";
    }

    private static string GstRate(decimal tax, decimal cess)
        => cess != 0 ? $"{tax:0.##}% + cess {cess:0.##}%" : $"{tax:0.##}%";

    /// <summary>Opens one or more delivery challans as a new bill.</summary>
    public async Task LoadChallansAsync(IReadOnlyList<Guid> challanIds)
    {
        // NewBill runs after the challans load, so a failed load leaves the current bill on the
        // screen.
        var (mode, lines) = await ChallanBillMode.LoadAsync(_s.Sales, _s.Queries, _s.Index, _session, challanIds);
        NewBill();
        ChallanBill = mode;
        if (mode.PartyId is { } pid && await _s.Queries.PartyAsync(pid) is { } party)
            Party = party;
        SetPartyText(mode.PartyName);
        foreach (var line in lines)
            Lines.Add(line);
        BillNoText = mode.BillNo;
        Row = Lines.Count;
        Focus = BillField.Item;
        Recalculate();
        // A total differing from the challans' own total is shown as a warning.
        Say(mode.Opened(Total), Total == mode.Total ? Severity.Info : Severity.Warn);
    }

    /// <summary>
    /// On start: offers the autosaved bill back, once, when the screen is empty.
    /// A bill that was in fact saved before the close is only reported.
    /// </summary>
    public async Task OfferRecoveryAsync()
    {
        await LoadRecentBillsAsync();
        // A bill under correction or a challan bill that opts out is never replaced by the
        // autosaved one.
        if (Modifying is not null || ChallanBill is { OffersRecovery: false })
            return;
        if (_recoveryOffered || Lines.Count > 0 || ReturnCredit > 0)
            return;
        // Set before any await, so recovery is offered at most once per screen even if this runs
        // again.
        _recoveryOffered = true;

        var found = await _s.Drafts.AutosaveAsync<BillDraft>(_session, "sale-autosave");
        if (found is null)
            return;
        var draft = found.Value.Item2;
        // A draft with no lines and no return credit holds nothing worth restoring.
        if (draft.Lines.Count == 0 && draft.ReturnCredit <= 0)
            return;

        // A draft whose key already belongs to a saved sale was saved before the close; it is
        // cleared rather than offered, so the sale is not entered twice.
        var saved = await _s.Sales.FindByKeyAsync(draft.Key);
        if (saved is not null)
        {
            await _s.Drafts.ClearAutosaveAsync(_session, "sale-autosave");
            Say($"The last bill was already saved as {saved.DocNo} (₹{saved.Total:0.00}) before Melrotro Prilarex closed. Nothing to restore.", Severity.Ok);
            return;
        }

        AskYesNo("Unsaved bill",
            "A bill with " + Counts.Of(draft.Lines.Count, "item", null) + " was not saved. Restore it?"
            + (draft.ReturnCredit > 0
                ? " " + RefundSaved(draft.ReturnDocNos ?? new List<string>(), draft.ReturnCredit, "if you do not restore it")
                : ""),
            async c =>
            {
                if (c == 'Y')
                    await LoadDraftAsync(draft);
                else
                    await _s.Drafts.ClearAutosaveAsync(_session, "sale-autosave");
            });
    }

    /// <summary>Alt+H: parks the open bill under a label and starts a new one.</summary>
    private async Task HoldAsync()
    {
        if (Modifying is not null)
        {
            Say(ModifyCannotHold, Severity.Warn);
            return;
        }
        if (Lines.Count == 0)
        {
            Say("Nothing to hold.", Severity.Info);
            return;
        }
        // The entry row is taken into the bill first; if a field fails its own check nothing is
        // held.
        if (!await TakeEntryRowAsync())
            return;

        var who = Party?.Name ?? (PartyText is "" or "Cash" ? "Cash" : PartyText);
        var label = $"{who} · {Counts.Of(Lines.Count, "item", null)} · ₹{Total:0.00}";
        // Held first, then the autosave is stopped and cleared, so the parked bill is not also
        // offered back as an unsaved bill on the next start.
        await _s.Drafts.SaveAsync(_session, "sale-held", label, Snapshot(), true);
        await StopAutosaveAsync();
        await _s.Drafts.ClearAutosaveAsync(_session, "sale-autosave");
        NewBill();
        Focus = BillField.Item;
        Say("Bill held (" + label + "). Alt+R to resume.", Severity.Ok);
    }

    /// <summary>Alt+R: the held bills, in a popup list.</summary>
    private async Task ShowHeldAsync()
    {
        var held = await _s.Drafts.HeldAsync("sale-held");
        if (held.Count == 0)
        {
            Say("No held bills.", Severity.Info);
            return;
        }
        if (Lines.Count > 0)
        {
            Say("Hold or save the current bill first (Alt+H).", Severity.Warn);
            return;
        }
        PopupItems.ReplaceAll(held.Select(d => new HeldBill(d,
            ShopTime.Local(d.UpdatedAt, _store.TimeZone).ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture))));
        PopupIndex = 0;
        Popup = PopupKind.HeldList;
    }

    private async Task ResumeAsync(Draft d)
    {
        var draft = await _s.Drafts.LoadAsync<BillDraft>(d.Id);
        // A held bill whose key is already a saved sale is removed instead of reopened, so it
        // cannot be billed twice.
        if (draft is not null && await _s.Sales.FindByKeyAsync(draft.Key) is { } saved)
        {
            await _s.Drafts.DeleteAsync(d.Id);
            Popup = PopupKind.None;
            Say($"This held bill was already saved as {saved.DocNo} (₹{saved.Total:0.00}). Removed from held bills.", Severity.Ok);
            return;
        }
        // The held draft is deleted before loading, so a resumed bill is no longer in the held
        // list; a draft that fails to load is deleted all the same.
        await _s.Drafts.DeleteAsync(d.Id);
        if (draft is not null)
            await LoadDraftAsync(draft);
    }

    /// <summary>
    /// Puts a saved draft back on the screen. Returns already adjusted on the
    /// screen are kept; a bill started on an earlier day is dated today.
    /// </summary>
    private async Task LoadDraftAsync(BillDraft draft)
    {
        // NewBill clears the return state, so the screen's credit, return numbers, rows and link
        // are read first and merged back after.
        var credit = ReturnCredit;
        var docNos = _returnDocNos;
        var returned = Returned.ToList();
        var link = ExchangeLink;
        NewBill();
        // Credit already taken on the screen is added to the draft's, so restoring a draft never
        // discards a return adjusted before it.
        ReturnCredit = credit + draft.ReturnCredit;
        var draftDocNos = draft.ReturnDocNos ?? new List<string>();
        _returnDocNos = [.. docNos, .. draftDocNos];
        // A return already on the screen and one in the draft cannot both keep an exchange link:
        // with returns on both sides the link is dropped, with returns on one side that side's
        // link is kept.
        ExchangeLink = docNos.Count == 0
            ? draft.ExchangeLink
            : draftDocNos.Count == 0 ? link : null;
        foreach (var r in returned.Concat(draft.Returned ?? new List<ReturnedRow>()))
            Returned.Add(r);

        DateText = draft.Date;
        // A draft started on an earlier day is redated to today; startedOn is only set then, and
        // drives the note in the closing message.
        DateOnly? startedOn = TryParseDate(draft.Date, out var day) && day < Today ? day : null;
        if (startedOn is not null)
            DateText = Today.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        // The draft's key is kept, so a later save of this bill can be matched to a sale already
        // saved under the same key.
        _idempotencyKey = draft.Key;

        if (draft.PartyId is { } partyId)
        {
            if (await _s.Queries.PartyAsync(partyId) is { } party)
            {
                Party = party;
                PartyText = party.Name;
            }
        }
        else
        {
            PartyText = draft.PartyText;
        }

        foreach (var l in draft.Lines)
        {
            var p = _s.Index.Get(l.ProductId);
            // Lines whose item is no longer in the index are dropped silently; the restored count
            // counts only lines that landed.
            if (p is null)
                continue;
            // A unit matching none of the item's packs gives a null pack unit, and the line is
            // taken at the base unit with factor 1.
            var (packUnit, packFactor, packListPrice) = p.Units.FirstOrDefault(u => u.Item1 == l.Unit);
            var isPack = packUnit is not null;
            var factor = isPack ? packFactor : 1m;
            decimal? packPrice = isPack ? packListPrice : null;
            var batch = await BatchAsync(p.Id, l.BatchId);
            var batchPrice = batch?.SalePrice ?? 0m;
            var (lotMrp, lotStock) = LotOf(p, batch);
            var (masterRate, rateName) = MasterFor(p, factor, packPrice, isPack, batchPrice, lotMrp);
            Lines.Add(new BillLine
            {
                ProductId = p.Id,
                Name = p.Name,
                Unit = l.Unit,
                IsLoose = p.IsLoose,
                MasterRate = masterRate,
                RateName = rateName,
                TaxRate = p.TaxRate,
                CessRate = p.CessRate,
                MasterDisc = p.DiscountPercent,
                Qty = l.Qty,
                Rate = l.Rate,
                DiscPercent = l.Disc,
                Mrp = LinePrice.Mrp(p.Mrp, factor, batch?.Mrp),
                BatchId = l.BatchId,
                BatchNo = batch?.BatchNo ?? "",
                Factor = factor,
                PackPrice = packPrice,
                IsPack = isPack,
                BatchPrice = batchPrice,
                LotMrp = lotMrp,
                LotStock = lotStock,
                MaxDisc = p.MaxDiscountPercent,
                HasMinMargin = p.HasMinMargin,
                TypedFree = l.Free,
            });
        }

        BillDiscText = draft.BillDisc;
        Row = Lines.Count;
        Focus = BillField.Item;
        Recalculate();
        var restored = "Bill restored with " + Counts.Of(Lines.Count, "item", null) + ".";
        Say(startedOn is { } started
            ? $"{restored} It was started on {started.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}; it is dated today, {DateText}."
            : restored, Severity.Ok);
    }

    /// <summary>Alt+L: the last rate this customer was sold the selected item at.</summary>
    private async Task LastDealAsync()
    {
        var line = CurrentLine ?? Lines.LastOrDefault();
        if (line is null || Party is null)
        {
            Say("Alt+L shows the last rate for the selected customer and item.", Severity.Info);
            return;
        }
        var last = await _s.Queries.LastDealAsync(Party.Id, line.ProductId);
        Say(last is null
            ? $"No earlier sale of {line.Name} to {Party.Name}."
            : $"Last deal: {last.Date:dd-MM-yyyy} {last.DocNo} · {last.Qty:0.###} @ ₹{last.UnitPrice:0.00}", Severity.Info);
    }

    /// <summary>The profit view, for a cashier allowed to see costs.</summary>
    private void ShowProfit()
    {
        if (!CostRule.Sees(_session))
        {
            Say("Profit view is for the owner/manager.", Severity.Info);
            return;
        }
        Popup = PopupKind.Profit;
    }

    public async Task ReadScaleAsync()
    {
        var line = CurrentLine;
        if (line is not { IsLoose: true })
        {
            Say("Select a loose (weighed) item first.");
            return;
        }

        var kg = await _s.Scale.ReadKgAsync();
        // A missing or non-positive reading is refused so a zero weight never reaches the
        // quantity.
        if (kg is null or <= 0)
        {
            Say("Scale not ready or weight not stable. Type the weight instead.", Severity.Warn);
            return;
        }

        // Invariant culture keeps the decimal point a dot whatever the machine's locale; e.g. 1.25
        // kg is typed as 1.250.
        QtyText = kg.Value.ToString("0.000", CultureInfo.InvariantCulture);
        Focus = BillField.Qty;
        Say($"Weight {kg:0.000} kg from scale. Enter to accept.");
    }

    public IReadOnlyList<string> ReturnDocNos
        => _returnDocNos;

    public Guid? ExchangeLink { get; private set; }

    /// <summary>
    /// A saved return taken against this bill as a credit, at the cash and
    /// points the server gives back for it.
    /// </summary>
    public async Task ApplyReturnAsync(PostResult ret, IReadOnlyList<ReturnedRow>? returned = null)
    {
        ExchangeCredit credit;
        try
        {
            credit = await _s.Sales.ExchangeCreditAsync(_session, ret.DocumentId);
        }
        catch (IOException)
        {
            // The return is saved, but its adjustment on this bill is not.
            Say($"Return {ret.DocNo} is saved, but the main PC did not answer, so it is not adjusted on this bill. " +
                $"Print {ret.DocNo} (Alt+M, F10) and give its refund back.", Severity.Error);
            // No credit is added when the server cannot be reached: the return stays saved and its
            // refund is handed back by hand.
            return;
        }

        ApplyReturnCredit(ret.DocNo, credit.Cash, returned, credit.Points, ret.DocumentId);
    }

    /// <summary>
    /// Take a return document's credit against the open bill.
    /// </summary>
    public void ApplyReturnCredit(string returnDocNo, decimal amount,
        IReadOnlyList<ReturnedRow>? returned = null, decimal pointsBack = 0m,
        Guid? creditNoteId = null)
    {
        // The credit note becomes the exchange link only for the first return, or while every
        // return so far has carried one; once a return without a link is taken, the link stays
        // null for good.
        ExchangeLink = creditNoteId is { } id && (_returnDocNos.Count == 0 || ExchangeLink is not null)
            ? id
            : null;
        ReturnCredit += amount;
        _returnDocNos.Add(returnDocNo);
        // The print page's return section comes from these rows.
        foreach (var r in returned ?? [])
            Returned.Add(r);
        Say($"Return {returnDocNo} ₹{amount:0.00} adjusted against this bill" +
            (pointsBack > 0 ? $"; {pointsBack:0.##} points back to the customer." : "."), Severity.Ok);
        Notify();
        Focus = BillField.Item;
        Row = Lines.Count;
        QueueAutosave();
    }

    private static string RefundSaved(IReadOnlyList<string> docNos, decimal credit, string ifLost)
        => (docNos.Count > 1
                ? $"Returns {string.Join(", ", docNos)} ₹{credit:0.00} are already saved as cash refunds."
                : docNos.Count == 1
                    ? $"Return {docNos[0]} ₹{credit:0.00} is already saved as a cash refund."
                    : $"A return of ₹{credit:0.00} is already saved as a cash refund.")
            + $" Give ₹{credit:0.00} back to the customer {ifLost}.";

    /// <summary>Will this till's balances pass through BalanceRule?</summary>
    private bool Sees(BalanceOf of) => BalanceRule.Sees(_session, _policy, of);

    /// <summary>True when this till sees customer balances: the picker-header toggle's 'shown'.</summary>
    public bool PickerShowsBalances => Sees(BalanceOf.Party);

    /// <summary>The cash figure when this till may see it, else null.</summary>
    private decimal? CashShown(decimal cash) => Sees(BalanceOf.CashAndBank) ? cash : null;

    /// <summary>
    /// The party the billing screen keeps, as policy lets this till see it.
    /// </summary>
    private Party? Shown(Party? p) => p is null ? null : BalanceRule.ForBilling(p, _session, _policy);

    private bool LedgerRefused(object row) => row switch
    {
        CashLedger => !Sees(BalanceOf.CashAndBank),
        Prilarex.Data.Party => !Sees(BalanceOf.Party),
        _ => false,
    };

    private bool BillAmountsShown => Sees(BalanceOf.Party);

    /// <summary>A till that may not see the due gets no trace of it.</summary>
    private string DueWords(Party p) => p.Balance == 0 || !Sees(BalanceOf.Party)
        ? ""
        : " · Due ₹" + Inv.Inr(p.Balance);

    /// <summary>A till that may not see figures gets policy's wording, which names no money.</summary>
    private string LimitWords(Party p, decimal due) => Sees(BalanceOf.Party)
        ? $"{p.Name} will cross the credit limit of ₹{Inv.Inr(p.CreditLimit)}: ₹{Inv.Inr(due)} due after this bill, ₹{Inv.Inr(due - p.CreditLimit)} over."
        : BalanceRule.LimitCrossed(p);

    private string NowOverWords(Party p, decimal due) => Sees(BalanceOf.Party)
        ? $" · {p.Name} is now over the credit limit (₹{Inv.Inr(due)} of ₹{Inv.Inr(p.CreditLimit)})"
        : " · " + p.Name + " is now over the credit limit of ₹" + Inv.Inr(p.CreditLimit);

    /// <summary>
    /// The shared clipboard when there is one, else one of this view's own.
    /// </summary>
    private BillClipboard Clipboard => _s.Clipboard ?? (_ownClipboard ??= new BillClipboard());

#if OTHER_VERSION // another version of CopyBillAsync (BillingViewModel.CopyBill, Ctrl+T, fits CopyBill.cs), on Clipboard.Copy, CopyBillText.CannotCopyThis and LineKind that exist nowhere: left out of the build
    /// <summary>
    /// Ctrl+C: copies the current line, or the item line above it.
    /// </summary>
    private async Task CopyBillAsync()
    {
        var line = CurrentLine;
        if (line is null)
        {
            if (Lines.Count == 0)
            {
                Say("Nothing on this bill to copy.");
                return;
            }
            if (!await TakeEntryRowAsync())
                return;
            line = CurrentLine;
            if (line is null)
                Say("Nothing on this bill to copy.");
            else
                Say(CopyBillText.Copied(line.Name, copiedLineCount: 1), Severity.Info);
            return;
        }

        int first, above;
        if (Focus == BillField.Qty)
        {
            // On the quantity field only this line is copied, with its own quantity.
            first = above = Index;                       // this line, its own quantity
        }
        else if (line.Kind is not LineKind.Item)
        {
            Say(CopyBillText.CannotCopyThis);
            return;
        }
        else if (Index > 0 && Lines[Index - 1].Kind is LineKind.Item)
        {
            // Otherwise the item line above is copied, as long as it is an item line.
            first = above = Index - 1;                   // the item above it
        }
        else
        {
            first = Index; above = -1;                   // nothing above
        }

        var copy = Clipboard.Copy(_session, Lines, first, above);
        if (copy is null)
        {
            Say(CopyBillText.CannotCopyThis);
            return;
        }

        // A cash party or no party at all are both labelled Cash.
        var who = Party is { Kind: PartyKind.Cash } or null ? "Cash" : Party.Name;
        var lead = first == above
            ? Counts.Of(Lines[first].Qty, Lines[first].Unit, null) + " of " + Lines[first].Name
            : CopyBillText.Copied(Lines[first].Kind is LineKind.Item ? Lines[first].Name : "the line above it",
                above < 0 ? 0 : first - above + 1);
        Say(lead + " held for " + who + (copy.Lines.Any(l => l.Customer is not null)
            ? ", their own rate in either case. Ctrl+V pastes the same lines."
            : ". Ctrl+V pastes them."), Severity.Info);
    }
#endif

    /// <summary>
    /// Ctrl+V: pastes the copied lines onto this bill, one by one, pausing where
    /// a batch must be chosen. False when there is nothing to paste, so the
    /// field's own paste may run.
    /// </summary>
    private async Task<bool> PasteAsync()
    {
        // A paste waiting on a batch: while the picker is open it waits; else
        // that line is left out and the rest goes on.
        if (_paste is { Waiting: { } w } p)
        {
            if (Popup == PopupKind.BatchList)
            {
                Say("Choose the batch first (Enter), or Esc to leave the item out.", Severity.Warn);
                return true;
            }
            p.Waiting = null;
            p.LeftOut.Add(CopyBillText.NoBatch(w.Line.Name));
        }

        if (_paste is null)
        {
            var copied = Clipboard.For(_session);
            // False lets the text field run its own paste when the clipboard has nothing for this
            // session.
            if (copied is null)
                return false;                            // empty buffer: the field keeps its own behaviour
            if (!await TakeEntryRowAsync())
                return true;                             // a field failed its own check: nothing to paste into
            _paste = new PasteRun(copied);
            // Unsubscribed in EndPaste, so each paste run holds exactly one handler.
            Lines.CollectionChanged += DropPasteOnNewBill; // a new bill ends the paste
        }

        await PasteOnAsync();
        return true;
    }

    private void DropPasteOnNewBill(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only a Reset, which a new bill raises, ends the paste; single adds and removes during
        // the paste do not.
        if (e.Action == NotifyCollectionChangedAction.Reset)
            EndPaste();
    }

    private void EndPaste()
    {
        Lines.CollectionChanged -= DropPasteOnNewBill;
        _paste = null;
    }

    private async Task PasteOnAsync()
    {
        while (_paste is { Next.Count: > 0 } run)
        {
            // Lines are only dequeued after they land, so a line that pauses is tried again on the
            // next resume.
            var next = run.Next.Peek();
            if (next.ProductId == Guid.Empty)
            {
                run.Next.Dequeue();                     // nothing to paste onto
                continue;
            }
            if (!await PasteLineAsync(run, next))
                return;                                  // this line waits: it stays on the clipboard
            run.Next.Dequeue();
        }
        // The paste says what it brought and every line it left out.
        if (_paste is { } done)
            Say(CopyBillText.Pasted(done.Copy, done.Pasted, done.LeftOut), done.LeftOut.Count == 0 ? Severity.Ok : Severity.Warn);
        EndPaste();
    }

    /// <returns>False when the line waits on the batch picker or an approval.</returns>
    private async Task<bool> PasteLineAsync(PasteRun run, CopiedLine c)
    {
        var p = _s.Index.Get(c.ProductId);
        if (p is null)
        {
            run.LeftOut.Add(CopyBillText.Gone(c.Name));
            return true;
        }
        // A unit other than the item's own must still be one of its packs.
        var differentUnit = !string.Equals(c.Unit, p.Unit, StringComparison.OrdinalIgnoreCase);
        if (differentUnit && !p.Units.Any(u =>
                string.Equals(u.UnitName, c.Unit, StringComparison.OrdinalIgnoreCase)))
        {
            run.LeftOut.Add(CopyBillText.PackGone(p.Name, c.Unit));
            return true;
        }

        var before = Lines.Count;
        // Adding the same item as the last line may sum into it instead of adding a row; the old
        // quantity is kept to tell the two cases apart and to undo.
        var lastQty = Lines.LastOrDefault()?.Qty;       // the same line twice in a row sums
        ItemText = "";
        Row = Lines.Count;
        Focus = BillField.Item;
        await AddItemAsync(p, differentUnit ? c.Unit : null, true);
        // A batch picker opened by the add pauses the paste; the picker's own callback is wrapped
        // so choosing a batch flags the line as picked.
        if (Popup == PopupKind.BatchList && _pendingBatchCallback is { } pick)
        {
            var waiting = new PasteWaiting(c, before, lastQty);
            run.Waiting = waiting;
            // The picker's answer also marks the paused line as picked.
            _pendingBatchCallback = b =>
            {
                waiting.Picked = true;
                pick(b);
            };
            Say(CopyBillText.WaitBatch(p.Name), Severity.Info);
            return false;
        }
        return await TakePastedAsync(run, c, p, before, lastQty);
    }

    /// <summary>The batch the paused line waited for has been chosen: take the line it became, and carry on down the clipboard.</summary>
    private async Task PasteBatchPickedAsync()
    {
        if (_paste is not { } run || run.Waiting is not { Picked: true } w)
            return;
        run.Waiting = null;
        var p = _s.Index.Get(w.Line.ProductId);
        if (p is null)
        {
            run.LeftOut.Add(CopyBillText.Gone(w.Line.Name));
        }
        else if (!await TakePastedAsync(run, w.Line, p, w.Before, w.LastQty))
        {
            return;
        }
        await PasteOnAsync();
    }

    /// <summary>The new line, or the last line with its quantity summed, takes the copied quantity; else the line is left out.</summary>
    private async Task<bool> TakePastedAsync(PasteRun run, CopiedLine c, IndexedProduct p, int before, decimal? lastQty)
    {
        BillLine line;
        decimal qty;
        // One new row of this item: it takes the copied quantity as is.
        if (Lines.Count == before + 1 && Lines[^1].ProductId == p.Id)
        {
            line = Lines[^1]; qty = c.Qty;
        }
        else if (Lines.Count == before && before > 0 && Lines[^1].ProductId == p.Id
                 && Lines[^1].Qty != lastQty)
        {
            line = Lines[^1]; qty = (lastQty ?? 0) + c.Qty;
        }
        else
        {
            run.LeftOut.Add(Why(p.Name));                 // the line would not land: what it refused with
            return true;
        }

        EditRow(Lines.IndexOf(line));
        QtyText = qty.ToString("0.###", CultureInfo.InvariantCulture);
        if (!await AcceptLineAsync(line))
        {
            // A line waiting on an approval keeps its line and prompt; the rest
            // of the paste waits behind it.
            if (Popup == PopupKind.Prompt && Prompt is { NeedsApproval: true } pending)
            {
                Prompt = pending with
                {
                    Message = pending.Message + " Then Ctrl+Z pastes the rest of the copied bill.",
                };
                run.Pasted++;                            // held rather than refused
                return false;
            }
            var refused = Why(p.Name);
            // The refusal text is read before Unpaste, whose Recalculate may change Status.
            Unpaste(line, before, lastQty);
            run.LeftOut.Add(refused);
            return true;
        }

        var stock = BeyondStock(line);
        // A line beyond stock is undone unless the item or the store allows negative stock.
        if (stock is not null && !ItemRules.AllowNegative(p.NegativeStock, _policy.AllowNegativeStock))
        {
            Unpaste(line, before, lastQty);
            run.LeftOut.Add(stock);
            return true;
        }
        run.Pasted++;
        return true;
    }

    /// <summary>
    /// The status is prefixed with the item name only when it does not already name it.
    /// </summary>
    private string Why(string name) => Status.Contains(name, StringComparison.Ordinal) ? Status : name + ": " + Status;

    /// <summary>The line could not be dropped onto the bill: put the bill and the entry row back as they were.</summary>
    private void Unpaste(BillLine line, int before, decimal? lastQty)
    {
        if (Lines.Count > before)
            Lines.Remove(line);
        else
            line.Qty = lastQty ?? line.Qty;              // summed into the last line: its own quantity again
        Row = Lines.Count;
        Focus = BillField.Item;
        ItemText = "";
        QtyText = "";
        RateText = "";
        DiscText = "";
        FreeText = "";
        Recalculate();
        QueueAutosave();
    }

    /// <summary>The side panels, from the current bill.</summary>
    private void ShowPanels()
        => Panels.ShowBill(Lines, CurrentLine ?? Lines.LastOrDefault(), Totals, Shown(Party), _store.Regime, _s.Index.Get);

    public ListFind ItemFind { get; }

    private void ShowFound(string typed, IReadOnlyList<IndexedProduct> found)
    {
        // A query ItemSeek recognises opens the whole list at the first match.
        if (ItemSeek.Seeks(found, typed))
        {
            ShowWholeList(found[0].Id);
            return;
        }
        ShowItems(found);
    }
}
