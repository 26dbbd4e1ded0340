/*
 * Runs a keyboard-driven sale or counter challan screen. A party is picked from a customer search,
 * and stale results are dropped by a sequence number. An item comes from the in-memory index, or
 * from a lot list when the item has lots. Its quantity, rate and discount are then typed and
 * appended to Lines. KeyAsync routes each key by priority: the approval prompt, the Y/N question,
 * the party list, the lot list, the item list, End and Esc, then the focused field. RetotalAsync
 * previews the sale through the sales service after each change, and previews and the final post
 * share one idempotency key.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// The fields a challan is filled in, top to bottom.
public enum ChallanField { Party, Item, Qty, Rate, Disc }

/// The sale challan: a party or a counter buyer, the item lines, and the save.
public sealed partial class ChallanViewModel : ObservableObject
{
    private readonly AppServices app;
    private readonly Session session;
    private readonly StorePolicy policy;
    [ObservableProperty] private ChallanField focus;
    [ObservableProperty] private string partyText = "";
    [ObservableProperty] private Party? party;
    [ObservableProperty] private bool partyListOpen;
    [ObservableProperty] private int partyIndex;
    [ObservableProperty] private string itemText = "";
    [ObservableProperty] private bool itemListOpen;
    [ObservableProperty] private int itemIndex;
    [ObservableProperty] private IndexedProduct? item;
    /// <summary>
    /// Null when the item is sold in its base unit, including a unit that matches p.Unit ignoring
    /// case; otherwise the alternate unit name, which supplies the quantity factor and unit MRP.
    /// </summary>
    private string? saleUnit;
    /// <summary>
    /// The master rate worked out for the current item; a typed rate equal to it is stored as no
    /// override, and approval checks compare against it.
    /// </summary>
    private decimal itemRate;
    [ObservableProperty] private string qtyText = "";
    [ObservableProperty] private string rateText = "";
    [ObservableProperty] private string discText = "";
    [ObservableProperty] private int row = -1;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TotalText))] private decimal total;
    [ObservableProperty] private string status = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Asking))] private string? question;
    [ObservableProperty] private bool lotListOpen;
    [ObservableProperty] private int lotIndex;
    [ObservableProperty] private string lotTitle = "";
    /// <summary>
    /// The lot chosen for the current item; its MRP times the unit factor caps the rate that may be
    /// typed.
    /// </summary>
    private LotRow? lot;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Approving))] private string? approvalAsk;
    [ObservableProperty] private string approverUser = "";
    [ObservableProperty] private string approverPin = "";
    /// <summary>
    /// Approval keys for lines a manager has already passed, so adding the same product, rate and
    /// discount again asks no second time.
    /// </summary>
    private readonly HashSet<string> approved = [];
    /// <summary>
    /// fresh makes the next typed text replace a number field instead of appending to it;
    /// settingParty and settingItem stop the text-changed handlers from searching when the code
    /// itself sets the text.
    /// </summary>
    private bool fresh, settingParty, settingItem;
    /// <summary>
    /// The latest party search, awaited by Enter and by TypeAsync so that they act on finished
    /// results.
    /// </summary>
    private Task? partySearch;
    /// <summary>
    /// Each search takes the next number; a search whose number is no longer current throws its
    /// results away.
    /// </summary>
    private int partySeq;
    /// <summary>
    /// Shared by every preview and by the post, and replaced only after a successful save, so a
    /// retry after a failed save reuses it.
    /// </summary>
    private string key = Guid.NewGuid().ToString("N");

    public ChallanViewModel(AppServices app, Session session, bool counter, StorePolicy policy)
    {
        this.app = app; this.session = session; Counter = counter; this.policy = policy;
        Status = counter
            ? "Buyer's name (Enter with none is fine), then the items. End = save."
            : "Type the party's name, then the items. End = save.";
    }

    public bool Counter { get; }
    public string Title => Counter ? "COUNTER CHALLAN" : "SALE CHALLAN";
    public string PartyCaption => Counter ? "Buyer" : "Party";
    public ObservableCollection<ChallanEntryLine> Lines { get; } = [];
    public ObservableCollection<Party> PartyMatches { get; } = [];
    public ObservableCollection<IndexedProduct> ItemMatches { get; } = [];
    public ObservableCollection<LotChoice> LotChoices { get; } = [];

    public Approval? Approval { get; private set; }
    public bool Approving => ApprovalAsk is not null;

    public string TotalText => "₹ " + Inv.Inr(Total);
    public bool Asking => Question is not null;
    public PostResult? Result { get; private set; } // set once the challan is saved
    public event Action<PostResult?>? Completed;

    public static IReadOnlyList<KeyHint> Hints { get; } =
    [
        new KeyHint("Enter", "Next / put item on"),
        new KeyHint("↑ ↓", "Choose"),
        new KeyHint("Del", "Remove item (empty item box)"),
        new KeyHint("End", "Save"),
        new KeyHint("Esc", "Back"),
    ];

    /// <summary>
    /// A failed load only changes the status; the screen stays open, and item lookups run against
    /// whatever the index holds.
    /// </summary>
    public async Task LoadAsync()
    {
        try { await app.Index.EnsureLoadedAsync(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or DbException)
        { Status = "The item list could not be read now. Esc, then open the challan again."; }
    }

    partial void OnPartyTextChanged(string value)
    {
        // Returns early when the code set the text itself, or when the focus is on another field.
        if (settingParty || Focus != ChallanField.Party) return;
        // Editing away from the chosen name drops the chosen party.
        if (Party is not null && value != Party.Name) Party = null;
        // The search is started but not awaited here; fewer than two non-space characters start no
        // search and close the list.
        partySearch = value.Trim().Length >= 2 ? SearchPartiesAsync(value) : null;
        if (partySearch is null) PartyListOpen = false;
    }

    partial void OnItemTextChanged(string value)
    {
        if (settingItem || Focus != ChallanField.Item) return;
        var text = value.Trim();
        if (text == "") { ItemListOpen = false; return; }
        // The item search is synchronous against the index and returns at most 30 matches.
        var found = app.Index.Search(text, 30, false, false);
        ItemMatches.Clear();
        foreach (var p in found) ItemMatches.Add(p);
        // The explicit notification re-highlights the first row even when ItemIndex was already 0,
        // where setting the property alone raises no change.
        ItemIndex = 0; ItemListOpen = found.Count > 0; OnPropertyChanged(nameof(ItemIndex));
        Status = found.Count > 0
            ? "↑↓ choose · Enter take"
            : "No item name matches '" + text + "'. Enter looks it up as a barcode or item code.";
    }

    private async Task SearchPartiesAsync(string text)
    {
        // The number is captured before the await so it can be compared once the results arrive.
        var seq = ++partySeq;
        IReadOnlyList<Party> all;
        try { all = await app.Catalog.SearchPartiesAsync(PartyKind.Customer, text, 30); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or DbException) { return; }
        // Drops results when a newer search has started or the user has left the party field.
        if (seq != partySeq || Focus != ChallanField.Party) return;
        PartyMatches.Clear();
        foreach (var p in all) PartyMatches.Add(p);
        PartyIndex = 0; PartyListOpen = all.Count > 0; OnPropertyChanged(nameof(PartyIndex));
        Status = all.Count > 0
            ? "↑↓ choose · Enter take"
            : Counter
                ? "No customer matches '" + text.Trim() + "'. Enter = a buyer of that name at the counter."
                : "No customer matches '" + text.Trim() + "'. " + NoParty;
    }

    private async Task TakePartyAsync(Party p)
    {
        settingParty = true;
        // The guard keeps OnPartyTextChanged from clearing Party or searching again while the name
        // is written into the box.
        try { Party = p; PartyText = p.Name; } finally { settingParty = false; }
        PartyListOpen = false;
        Focus = ChallanField.Item;
        Status = p.Name + ". Type the item's name or scan its barcode.";
        // Lines already entered are re-rated at the new party's rate level.
        await RepriceAsync();
    }

    private async Task RepriceAsync()
    {
        // With no lines there is nothing to re-rate, and the status is left as it is.
        if (Lines.Count == 0) return;
        var own = await RetotalAsync();
        if (own > 0) Status += " " + Repriced(own, Party?.RateLevel ?? PriceLevel.None);
    }

    /// <summary>
    /// For example, 1 line at PriceLevel.None reads "1 item now at this party's sale rate; typed
    /// rates stay."
    /// </summary>
    public static string Repriced(int lines, PriceLevel level) =>
        $"{lines} item{(lines == 1 ? "" : "s")} now at this party's {(level == PriceLevel.None ? "sale rate" : Prices.Name(level))}; typed rates stay.";

    private async Task<bool> PartyKeyAsync(KeyInput k)
    {
        if (k.Key is not (K.Enter or K.Tab)) return false;
        // A party already chosen whose name is unchanged just moves the focus on.
        if (Party is not null && PartyText == Party.Name)
        {
            Focus = ChallanField.Item;
            return true;
        }
        // Waiting for a running search lets Enter take the first match; PartyIndex is 0 once
        // results arrive.
        if (partySearch is { IsCompleted: false } s)
        {
            await s;
            if (PartyListOpen) { await TakePartyAsync(PartyMatches[PartyIndex]); return true; }
        }
        var text = PartyText.Trim();
        // A counter challan accepts any text, even empty, as the buyer's name, and that text is
        // later sent as WalkInName.
        if (Counter)
        {
            Party = null; PartyListOpen = false;
            Focus = ChallanField.Item;
            Status = text == ""
                ? "Counter challan, no name. Type the item's name or scan its barcode."
                : "Counter challan for " + text + ". Type the item.";
            await RepriceAsync();
            return true;
        }
        // A sale challan stays on the party field until a real party is taken.
        Status = text == "" ? NoParty : "No customer matches '" + text + "'. " + NoParty;
        return true;
    }

    public const string NoParty = "Choose the party: a sale challan is made out to a party on the books (a new party: Masters › Ledger Master). For a buyer at the counter, use Counter Challan (Alt+Ins).";

    private async Task<bool> ItemKeyAsync(KeyInput k)
    {
        // This runs only while the item list is closed, because KeyAsync handles Enter on an open
        // list first.
        switch (k.Key)
        {
            case K.Enter or K.Tab:
                var text = ItemText.Trim();
                if (text == "")
                {
                    Status = Lines.Count == 0 ? "Type the item's name or scan its barcode." : "Next item, or End = save the challan.";
                    return true;
                }
                // An unmatched name falls through to an exact lookup as a barcode or item code.
                var byCode = app.Index.Code(text);
                if (byCode is not null) { await TakeItemAsync(byCode.Value.Product, byCode.Value.Form); return true; }
                Status = "No item matches '" + text + "'.";
                return true;
            // Up, Down and Del move through or remove challan lines only while the item box is
            // empty.
            case K.Up when ItemText == "" && Lines.Count > 0: Row = Math.Max(0, Row - 1); return true;
            case K.Down when ItemText == "" && Lines.Count > 0: Row = Math.Min(Lines.Count - 1, Row + 1); return true;
            case K.Delete when ItemText == "" && Row >= 0 && Row < Lines.Count:
                var gone = Lines[Row];
                Lines.RemoveAt(Row);
                // Removing the last remaining line sets Row to -1.
                Row = Math.Min(Row, Lines.Count - 1);
                await RetotalAsync();
                Status = gone.Name + " taken off the challan.";
                return true;
        }
        return false;
    }

    private async Task TakeItemAsync(IndexedProduct p, string? unit)
    {
        // With no lots the item is taken at once; if AtOnce picks a lot, that lot is taken without
        // asking; otherwise the lot list opens.
        var prev = await LotChooser.LotsAsync(app.Catalog, p);
        if (prev.Count == 0)
        {
            TakeItem(p, unit);
            return;
        }

        if (LotChooser.AtOnce(prev) is { } atOnce)
        {
            TakeItem(p, unit, atOnce);
            return;
        }

        ItemListOpen = false;
        ShowLots(new LotAsk(p, unit, prev, false));
        Status = p.Name + ": ↑↓ Enter, a click or a double-click takes that MRP. Esc adds nothing.";
    }

    /// Shows the item's lots: those in stock, or the others.
    private void ShowLots(LotAsk ask)
    {
        lotAsk = ask;
        // Others switches between the in-stock lots and the remaining lots of the same item.
        LotTitle = ask.Others ? LotChooser.OthersTitle(ask.Item.Name) : LotChooser.Title(ask.Item.Name);
        LotChoices.Clear();
        foreach (var c in ask.Others ? LotChooser.Others(ask.Lots) : LotChooser.InStock(ask.Lots)) LotChoices.Add(c);
        LotIndex = 0;
        LotListOpen = true;
    }

    private void EndLots()
    {
        lotAsk = null;
        LotListOpen = false;
        LotTitle = "";
    }

    private bool LotKey(KeyInput k)
    {
        // Every key is swallowed while a lot question is open; if none is stored, the list is
        // closed and the key is passed on.
        var ask = lotAsk;
        if (ask is null) { LotListOpen = false; return false; }
        switch (k.Key)
        {
            case K.Down: LotIndex = Math.Min(LotChoices.Count - 1, LotIndex + 1); break;
            case K.Up: LotIndex = Math.Max(0, LotIndex - 1); break;
            case K.Esc:
                // Esc from the remaining-lots list goes back to the in-stock list, and Esc from
                // the in-stock list drops the item.
                if (ask.Others) { ShowLots(ask with { Others = false }); break; }
                EndLots();
                ClearItem();
                Focus = ChallanField.Item;
                Status = "Nothing added. Next item, or End = save.";
                break;
            case K.Enter when LotIndex >= 0 && LotIndex < LotChoices.Count:
                var chosen = LotChoices[LotIndex];
                // The NotHere choice opens the remaining lots and keeps the question open.
                if (chosen.Kind == LotChoiceKind.NotHere) { ShowLots(ask with { Others = true }); break; }
                EndLots();
                if (chosen is { Kind: LotChoiceKind.Lot, Lot: { } named })
                {
                    TakeItem(ask.Item, ask.Unit, named);
                    break;
                }
                // A choice that is neither NotHere nor a lot leaves the item unadded and shows a
                // message.
                ClearItem();
                Focus = ChallanField.Item;
                Status = LotChooser.NotInListWords(ask.Item.Name);
                break;
        }
        return true;
    }

    private void TakeItem(IndexedProduct p, string? unit, LotRow? lot = null)
    {
        // A unit naming the product's own unit counts as the base unit.
        saleUnit = unit is null || string.Equals(unit, p.Unit, StringComparison.OrdinalIgnoreCase) ? null : unit;
        // For the base unit, u stays default and the factor passed below is 1 instead of
        // u.QtyPerBase.
        var u = saleUnit is null ? default : p.Units.FirstOrDefault(x => string.Equals(x.UnitName, saleUnit, StringComparison.OrdinalIgnoreCase));
        this.lot = lot; // the lot's own MRP stops the rate being typed upward against it
        // The master rate comes from the party's rate level, the unit factor and unit MRP, and the
        // lot's rate and MRP, which are 0 when no lot is chosen.
        itemRate = BillingViewModel.MasterFor(
            p, Party?.RateLevel ?? PriceLevel.None, saleUnit is null ? 1m : u.QtyPerBase,
            u.Mrp, saleUnit is not null, lot?.Rate ?? 0, lot?.Mrp ?? 0).Master;
        Item = p; // the box shows the item's name, not the code scanned
        settingItem = true; try { ItemText = p.Name; } finally { settingItem = false; }
        ItemListOpen = false;
        QtyText = "1";
        RateText = Number(itemRate, "0.00");
        // For example, a product discount of 5.50 prefills "5.5", and no discount leaves the box
        // blank.
        DiscText = p.DiscountPercent > 0 ? Number(p.DiscountPercent, "0.##") : "";
        Focus = ChallanField.Qty;
        // With fresh set, typing 3 into the prefilled "1" gives "3", not "13".
        fresh = true;
        Status = lot is null
            ? $"{p.Name}: {Number(p.OnHand, "0.###")} {p.Unit} in stock. Quantity, then Enter."
            : $"{p.Name} at MRP {MrpLots.Money(lot.Mrp)}: {Number(lot.OnHand, "0.###")} {p.Unit} in stock. Quantity, then Enter.";
    }

    private void ClearItem()
    {
        Item = null;
        saleUnit = null;
        itemRate = 0;
        lot = null;
        settingItem = true; try { ItemText = ""; } finally { settingItem = false; }
        ItemListOpen = false;
        QtyText = ""; RateText = ""; DiscText = "";
    }

    /// <summary>
    /// Uses the invariant culture; NumberStyles.Number accepts thousands separators, so "1,250.5"
    /// parses as 1250.5.
    /// </summary>
    private static bool TryNumber(string text, out decimal value) =>
        decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    private async Task<bool> FieldKeyAsync(KeyInput k)
    {
        // A plain character key that is neither a digit nor '.' is consumed so it never reaches
        // the field; digits and '.' are left unhandled here.
        if (k.Key == K.Char && k.Mods == Mods.None) return !char.IsDigit(k.Ch) && k.Ch != '.';
        if (k.Key is not (K.Enter or K.Tab)) return false;
        switch (Focus)
        {
            case ChallanField.Qty:
                // The quantity must be above 0 and at most 1,000,000.
                if (!TryNumber(QtyText, out var q) || q <= 0 || q > 1000000)
                {
                    Status = "Type the quantity (more than 0), then Enter.";
                    fresh = true;
                    return true;
                }
                Focus = ChallanField.Rate;
                fresh = true;
                Status = "Rate, then Enter.";
                return true;
            case ChallanField.Rate:
                // The rate must be from 0 to 10,000,000 and no higher than the lot's MRP for the
                // sale unit.
                if (!TryNumber(RateText, out var r) || r < 0 || r > 10000000)
                {
                    Status = "Type the rate, then Enter.";
                    fresh = true;
                    return true;
                }
                if (AboveLotMrp(r, LineFactor()) is { } over) { Status = over; fresh = true; return true; }
                Focus = ChallanField.Disc;
                fresh = true;
                Status = "Discount %, then Enter (blank = none).";
                return true;
            default:
                // Enter on the discount field puts the line on the challan.
                await AddLineAsync();
                return true;
        }
    }

    private async Task AddLineAsync()
    {
        // Every field is checked again, because a click can move the focus straight to Discount
        // and skip the checks done field by field.
        var p = Item;
        if (p is null) { Focus = ChallanField.Item; return; }
        if (!TryNumber(QtyText, out var q) || q <= 0 || q > 1000000)
        {
            Focus = ChallanField.Qty;
            fresh = true;
            Status = "Type the quantity (more than 0), then Enter.";
            return;
        }
        if (!TryNumber(RateText, out var r) || r < 0 || r > 10000000)
        {
            Focus = ChallanField.Rate;
            fresh = true;
            Status = "Type the rate, then Enter.";
            return;
        }
        if (AboveLotMrp(r, LineFactor()) is { } over)
        {
            Focus = ChallanField.Rate;
            fresh = true;
            Status = over;
            return;
        }
        // A blank discount means 0; anything else must parse and lie from 0 to 100.
        var disc = 0m;
        if (DiscText.Trim() != "" && (!TryNumber(DiscText, out disc) || disc < 0 || disc > 100))
        {
            fresh = true;
            Status = "Discount is a percent from 0 to 100.";
            return;
        }

        // UnitPrice is null when the rate equals the master rate, so previews may re-rate the
        // line; a rate the user changed stays fixed.
        var line = new ChallanEntryLine(p.Id, p.Name, saleUnit ?? p.Unit, saleUnit,
            q, r, r == itemRate ? null : r, disc, lot?.Id);
        // This local approval key is separate from the idempotency field of the same name.
        var key = ManagerApproval.Key(p.Id, r, disc, 0, 0);
        if (!approved.Contains(key) &&
            ManagerApproval.LineNeedsIt(session, policy, r, itemRate, disc, p.DiscountPercent, p.MaxDiscountPercent))
        {
            // On refusal, the line goes on at the master rate and the product's own discount.
            var own = line with { Rate = itemRate, UnitPrice = null, DiscountPercent = p.DiscountPercent };
            AskApproval(ManagerApproval.ForLine(p.Name,
                    ManagerApproval.RateNeedsIt(policy, r, itemRate),
                    ManagerApproval.DiscountLimit(policy, p.DiscountPercent, p.MaxDiscountPercent)),
                async () =>
                {
                    // The key is recorded first, so the same line is not sent for approval again
                    // later.
                    approved.Add(key);
                    await PutOnAsync(line, ManagerApproval.ApprovedBy(ApproverUser) + " ");
                },
                async () =>
                {
                    await PutOnAsync(own);
                    Status = "Change undone.";
                });
            return;
        }
        await PutOnAsync(line);
    }

    /// The end of a line — added, or approved and then added.
    private async Task PutOnAsync(ChallanEntryLine line, string said = "")
    {
        // The new line becomes the selected row, and then the item fields are cleared for the next
        // entry.
        Lines.Add(line);
        Row = Lines.Count - 1;
        ClearItem();
        Focus = ChallanField.Item;
        await RetotalAsync();
        Status = $"{said}{line.Name} × {Number(line.Qty, "0.###")} on the challan. Next item, or End = save.";
    }

    private void AskApproval(string why, Func<Task> onApproved, Func<Task> onRefused)
    {
        ApproverUser = ""; ApproverPin = "";
        // While ApprovalAsk is set, KeyAsync sends every key to ApprovalKeyAsync.
        this.onApproved = onApproved;
        this.onRefused = onRefused;
        ApprovalAsk = ManagerApproval.Ask(why);
        Status = ApprovalAsk;
    }

    private async Task<bool> ApprovalKeyAsync(KeyInput k)
    {
        switch (k.Key)
        {
            case K.Esc:
                var refuse = onRefused;
                // The prompt and callbacks are cleared before the refusal runs, so the callback
                // may open a new prompt.
                ApprovalAsk = null; onApproved = onRefused = null;
                if (refuse is not null) await refuse();
                return true;
            case K.Enter:
                var by = await ManagerApproval.VerifyAsync(app.Setup, ApproverUser, ApproverPin);
                // A failed check leaves the prompt open for another try.
                if (by is null) { Status = "PIN or passphrase is wrong for that user, or the user is not a manager."; return true; }
                // Kept for the save, which sends it with the request.
                Approval = by.Approval;
                var onOk = onApproved;
                ApprovalAsk = null; onApproved = onRefused = null;
                Status = ManagerApproval.ApprovedBy(ApproverUser);
                if (onOk is not null) await onOk();
                return true;
        }
        return false;
    }

    /// <summary>
    /// Builds requests in line order; RetotalAsync matches preview lines back by index.
    /// </summary>
    private List<SaleLineRequest> Requests() => Lines
        .Select(l => new SaleLineRequest
        {
            ProductId = l.ProductId, Unit = l.SaleUnit, Qty = l.Qty, UnitPrice = l.UnitPrice,
            DiscountPercent = l.DiscountPercent, BatchId = l.BatchId,
        })
        .ToList();

    private async Task<int> RetotalAsync()
    {
        // An empty challan totals 0 without calling the service.
        if (Lines.Count == 0) { Total = 0; return 0; }
        try
        {
            var v = await app.Sales.PreviewAsync(session, new SaleRequest { IdempotencyKey = key, PartyId = Party?.Id, Lines = Requests() });
            var repriced = 0;
            for (var i = 0; i < Lines.Count && i < v.Lines.Count; i++)
            {
                // Only lines without a typed price take the previewed rate; the return value
                // counts them for the re-rate note.
                if (Lines[i] is { UnitPrice: null } old && v.Lines[i].Rate != old.Rate)
                {
                    Lines[i] = old with { Rate = v.Lines[i].Rate }; // the rate the sale will use
                    repriced++;
                }
            }
            Total = v.Bill.Total;
            return repriced;
        }
        catch (PrilarexException ex) { Status = ex.Message; return 0; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or DbException)
        {
            // If the preview cannot run, the total falls back to the sum of the line amounts.
            Total = Lines.Sum(l => l.Amount); // the running total from the line amounts
            return 0;
        }
    }

    public async Task TypeAsync(string text)
    {
        switch (Focus)
        {
            // OnPartyTextChanged starts the search; this await only waits it out.
            case ChallanField.Party: PartyText += text; if (partySearch is { } s) await s; break;
            case ChallanField.Item: ItemText += text; break;
            // fresh makes the first text after entering the field replace its content.
            case ChallanField.Qty: QtyText = fresh ? text : QtyText + text; break;
            case ChallanField.Rate: RateText = fresh ? text : RateText + text; break;
            case ChallanField.Disc: DiscText = fresh ? text : DiscText + text; break;
        }
        // After any typing, the next text appends.
        fresh = false;
    }

    /// A click into a field moves the focus there, unless a question is open or no item is chosen for the number fields.
    public bool ClickedInto(ChallanField f)
    {
        if (Focus == f) return true;
        // While a question or an approval prompt is open, or before an item is chosen for a number
        // field, the click is refused and the focus stays.
        if (Question is not null || Approving ||
            (f is ChallanField.Qty or ChallanField.Rate or ChallanField.Disc && Item is null)) return false;
        Focus = f;
        fresh = true;
        return true;
    }

    public async Task<bool> KeyAsync(KeyInput k)
    {
        // The approval prompt and then the Y/N question take every key before anything else.
        if (Approving) return await ApprovalKeyAsync(k);
        if (Question is { } q) return await AnswerAsync(k, q);
        if (PartyListOpen && Focus == ChallanField.Party)
            switch (k.Key)
            {
                case K.Down: PartyIndex = Math.Min(PartyMatches.Count - 1, PartyIndex + 1); return true;
                case K.Up: PartyIndex = Math.Max(0, PartyIndex - 1); return true;
                case K.Esc: PartyListOpen = false; return true;
                // An open list implies at least one match, so index 0 or more is valid.
                case K.Enter: await TakePartyAsync(PartyMatches[PartyIndex]); return true;
            }
        // The lot list takes all keys whatever field has the focus.
        if (LotListOpen) return LotKey(k);
        if (ItemListOpen && Focus == ChallanField.Item)
            switch (k.Key)
            {
                case K.Down: ItemIndex = Math.Min(ItemMatches.Count - 1, ItemIndex + 1); return true;
                case K.Up: ItemIndex = Math.Max(0, ItemIndex - 1); return true;
                case K.Esc: ItemListOpen = false; return true;
                case K.Enter:
                    // An exact item name or code wins over the highlighted match.
                    if (app.Index.Code(ItemText) is { } exact) await TakeItemAsync(exact.Product, exact.Form);
                    else await TakeItemAsync(ItemMatches[ItemIndex], null);
                    return true;
            }
        // End with modifiers is not treated as save.
        if (k is { Key: K.End, Mods: Mods.None }) { AskToSave(); return true; }
        if (k.Key == K.Esc) return Back();
        switch (Focus)
        {
            case ChallanField.Party: return await PartyKeyAsync(k);
            case ChallanField.Item: return await ItemKeyAsync(k);
            default: return await FieldKeyAsync(k);
        }
    }

    private bool Back()
    {
        // Esc steps back in stages: it drops the item being entered, then clears the item box,
        // then asks about leaving when lines exist, and finally closes with no result.
        if (Focus is ChallanField.Qty or ChallanField.Rate or ChallanField.Disc)
        {
            ClearItem();
            Focus = ChallanField.Item;
            Status = "Item dropped. Next item, or End = save.";
            return true;
        }
        if (Focus == ChallanField.Item && ItemText != "") { ClearItem(); return true; }
        if (Lines.Count > 0) { Question = LeaveQuestion; return true; }
        Completed?.Invoke(null);
        return true;
    }

    private void AskToSave()
    {
        // A half-entered item must be added or dropped before the save question is asked.
        if (Focus is ChallanField.Qty or ChallanField.Rate or ChallanField.Disc)
        {
            Status = "Enter puts this item on the challan (Esc drops it); then End.";
            return;
        }
        if (Lines.Count == 0) { Status = NothingToSave; return; }
        // A sale challan needs a party, but a counter challan may have none.
        if (!Counter && Party is null) { Focus = ChallanField.Party; Status = NoParty; return; }
        Question = SaveQuestion;
        Status = $"{Lines.Count} item{(Lines.Count == 1 ? "" : "s")} · ₹{Inv.Inr(Total)}. Y = save, N = go on.";
    }

    public const string SaveQuestion = "Save this challan? Y = save, N = go on";
    public const string LeaveQuestion = "Leave without saving this challan? Y = leave, N = stay";
    public const string NothingToSave = "Put at least one item on the challan, then End.";

    private async Task<bool> AnswerAsync(KeyInput k, string question)
    {
        // Only unmodified character keys count as Y or N.
        var ch = k.Key == K.Char && k.Mods == Mods.None ? char.ToUpperInvariant(k.Ch) : '\0';
        var saving = question == SaveQuestion;
        // For the save question, Enter and End also mean yes, and Esc always means no.
        var yes = ch == 'Y' || (saving && k is { Key: K.Enter or K.End, Mods: Mods.None });
        var no = ch == 'N' || k.Key == K.Esc;
        // Any other key is swallowed and the question stays open.
        if (!yes && !no) return true;
        Question = null;
        if (no)
        {
            Status = saving ? "Not saved yet. End = save." : "Go on with the challan.";
            return true;
        }
        if (saving) await SaveAsync();
        else Completed?.Invoke(null);
        return true;
    }

    public async Task SaveAsync()
    {
        try
        {
            var result = await app.Sales.PostChallanAsync(session, new ChallanRequest
            {
                IdempotencyKey = key, Counter = Counter, PartyId = Party?.Id,
                WalkInName = Party is null && Counter ? PartyText.Trim() : "", Lines = Requests(), Approval = Approval,
            });
            Result = result;
            // A fresh key lets the next challan post as new; a repeat post with the old key comes
            // back flagged WasDuplicate.
            key = Guid.NewGuid().ToString("N");
            Status = "Saved " + Result.DocNo + " · ₹" + Inv.Inr(Result.Total) +
                     (Result.WasDuplicate ? " (already saved earlier — not saved twice)" : "");
            Completed?.Invoke(Result);
        }
        catch (PrilarexException ex) when (ex.Field == "Approval" && !session.IsAtLeast(UserRole.Manager))
        {
            AskApproval(ex.Message, SaveAsync, () => { Status = "Not approved. Change the challan, then End."; return Task.CompletedTask; });
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
            // A party error sends the focus back to the party field.
            if (ex.Field == "Party") Focus = ChallanField.Party;
        }
        catch (Exception ex) when (ex is IOException or SqliteException or DbUpdateException)
        {
            // The key is kept, so saving again posts with the same key.
            Status = SaveMessages.Unconfirmed(ex);
        }
    }

    /// <summary>
    /// Uses the invariant culture, so "." is always the decimal point.
    /// </summary>
    private static string Number(decimal d, string format) => d.ToString(format, CultureInfo.InvariantCulture);

    private LotAsk? lotAsk;
    private Func<Task>? onApproved, onRefused;

    private decimal LineFactor()
    {
        // The factor is the sale unit's QtyPerBase, or 1 for the base unit or an unknown unit,
        // where FirstOrDefault gives a default with a null UnitName.
        if (saleUnit is not null && Item is { } p &&
            p.Units.FirstOrDefault(u => string.Equals(u.UnitName, saleUnit, StringComparison.OrdinalIgnoreCase)) is { UnitName: not null } own)
            return own.QtyPerBase;
        return 1;
    }

    private string? AboveLotMrp(decimal typed, decimal factor)
    {
        // Only a lot with an MRP above 0 caps the rate.
        if (lot is not { Mrp: > 0 }) return null;
        // The cap is the lot MRP times the unit factor, rounded as a unit price; for MRP 10 and
        // factor 12 the cap is the rounded 120.
        return ItemRules.AboveMrp(typed, Rounding.UnitPrice(lot.Mrp * factor)) ? MrpLots.RateAboveMrp(Rounding.UnitPrice(lot.Mrp * factor)) : null;
    }
}
