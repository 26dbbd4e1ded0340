using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

public sealed partial class BillingViewModel
{
    /// <summary>Spread the whole catalogue in the item list, once per index load. If the list
    /// is already showing this load, only the finder text is refreshed. Then park on the given
    /// item if it is in the list, otherwise on the first row.</summary>
    private void ShowWholeList(Guid? at)
    {
        // The whole list is rebuilt only when another popup is up or the index has reloaded since
        // it was last spread.
        if (Popup != PopupKind.ItemList || _wholeListOf != _s.Index.LoadedAt)
        {
            ShowItems(ItemSeek.Whole(_s.Index));
            _wholeListOf = _s.Index.LoadedAt;
        }
        else
            ItemFind.Text = ItemText.Trim();

        // IndexOf gives -1 when the item isn't in the list, and Math.Max turns that into row 0.
        PopupIndex = Math.Max(0, ItemSeek.IndexOf(PopupItems, at));
    }

    /// <summary>The detail pane for the highlighted item, created once and reused.</summary>
    public ItemDetailPane Detail => _detail ??= new ItemDetailPane(_s.Catalog,
        () => new ItemDetailRules(_session.IsAtLeast(UserRole.Manager), _store.Regime,
                                  _store.PriceMode, _policy.EnableBatches, _policy.EnableSchemes, Today));

    private void ShowItemDetail() => Detail.Show(Popup == PopupKind.ItemList
        && PopupIndex >= 0 && PopupIndex < PopupItems.Count ? PopupItems[PopupIndex] as IndexedProduct : null);

    /// <summary>After a filtered item list is shown: the finder takes the typed text and the
    /// row count, and the detail pane follows the highlighted row.</summary>
    private void ItemListShown(int rows)
    {
        // A filtered list is showing now, so the next ShowWholeList must rebuild the whole list.
        _wholeListOf = null;
        ItemFind.Text = ItemText.Trim();
        ItemFind.NotFound = false;
        ItemFind.CountText = ListFind.Count(rows, "item", "items");
        ShowItemDetail();
    }

    /// <summary>Whether a free count is asked for after the qty.</summary>
    public bool AsksFree => _policy.AskFreeQty;

    /// <summary>Whether the table shows a Free column: while free counts are asked for, or when
    /// any line already carries one.</summary>
    public bool ShowsFree => AsksFree || Lines.Any(l => l.TypedFree > 0);

    /// <summary>The free-qty box's message.</summary>
    public static string FreeSays(string name, decimal qty, string unit) =>
        $"{name}: how many free on top of {Q(qty)} {unit}? Not charged. Enter = next item (blank = none).";

    /// <summary>
    /// The invariant culture keeps the dot decimal separator, and up to three decimals are shown
    /// with trailing zeros dropped. For example, 2.500 shows as "2.5".
    /// </summary>
    private static string Q(decimal d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Whether the current line can be sold in more than one unit.</summary>
    public bool ShowsUnit => CurrentLine is { } l && UnitsOf(l).Count > 1;

    public static string UnitSays(string name, string unit, decimal rate, IReadOnlyList<string> units) =>
        $"{name}: {unit} at ₹{Inv.Inr(rate)}. Space = the next unit ({string.Join(", ", units)}), or type its first letter. Enter takes the line.";

    private static string UnitHelp(string name, IReadOnlyList<string> units) =>
        name + " is sold in " + string.Join(", ", units) + ": Space = the next one, or type its first letter.";

    /// <summary>The editable cells of a line, in order; the Free cell only while the column shows.</summary>
    private BillField[] CellsNow => ShowsFree
        ? [BillField.Qty, BillField.Free, BillField.Rate, BillField.Disc]
        : [BillField.Qty, BillField.Rate, BillField.Disc];

    /// <summary>The qty cell's exit into the free count. True when it handled the key — moved
    /// on to the free count or said why the qty wouldn't commit; false when the caller should
    /// carry on.</summary>
    private bool QtyToFree(BillLine line)
    {
        if (Focus != BillField.Qty || !AsksFree) return false;
        if (!CommitCell(line)) return true;          // said there what's wrong; don't leave it

        FreeText = line.TypedFree == 0 ? "" : Q(line.TypedFree);
        // Moving to Free even when the count is zero still puts the free question to the cashier.
        // A blank box is later read as none.
        Focus = BillField.Free;                       // even at zero — an empty box still counts as asked
        // A stock warning raised while committing the qty is kept in the status line rather than
        // overwritten by the free prompt.
        if (BeyondStock(line) is null) Say(FreeSays(line.Name, line.Qty, line.Unit), Severity.Info);
        return true;
    }

    /// <summary>Whether the line's free count needs a manager's approval.</summary>
    private bool FreeNeedsIt(BillLine line)
    {
        int k = Lines.IndexOf(line);
        // Totals.Lines is read by the same position as Lines, so the index is bounds-checked in
        // case the totals lag behind the line list.
        return line.TypedFree > 0 && Totals is not null && k >= 0 && k < Totals.Lines.Count
            && ManagerApproval.FreeNeedsIt(_session, Totals.Lines[k], line.TypedFree, line.Rate,
                                           ManagerApproval.DiscountLimit(_policy, line.MasterDisc, line.MaxDisc));
    }

    /// <summary>Read the free-qty box onto the line. Blank counts as none; a free count is refused
    /// when free counts are switched off or when it doesn't suit the line's unit.</summary>
    private bool CommitFree(BillLine line)
    {
        decimal free = FreeText.Trim() == "" ? 0 : N(FreeText);

        if (free != 0 && !AsksFree)
        {
            Say(FreeAtCounter.Off(line.Name), Severity.Error);
            return false;
        }

        // The free count is checked against the product's base unit when the index knows it, not
        // against whatever unit the line is currently sold in.
        string unit = _s.Index.Get(line.ProductId)?.Unit ?? line.Unit;   // the product's own unit
        if (FreeAtCounter.Refusal(line.Name, unit, line.IsLoose, line.Factor, free) is { } bad)
        {
            Say(bad, Severity.Error);
            return false;
        }

        line.TypedFree = free;
        return true;
    }

    /// <summary>Add the item from one of its MRP lots. False when it has none; otherwise the lot
    /// is taken directly (same lot as the previous line, or the only choice) or the lot list is
    /// put up.</summary>
    private async Task<bool> AddFromLotsAsync(IndexedProduct p, string unit, decimal factor,
        decimal? packPrice, bool isPack, bool fromList)
    {
        IReadOnlyList<LotRow> lots = await LotChooser.LotsAsync(_s.Catalog, p);
        if (lots.Count == 0) return false;                                // nothing open

        // The line before is this same item on a lot that is still open: take that lot again.
        if (!fromList && Lines.LastOrDefault() is { LotMrp: > 0, BatchId: { } prev } last
            && last.ProductId == p.Id && lots.FirstOrDefault(l => l.Id == prev) is { } same)
        {
            AppendLine(p, unit, factor, packPrice, isPack, LotChooser.AsBatch(same, p.Id), synthetic: true);
            return true;
        }

        // Only one lot to choose from: take it without asking.
        if (LotChooser.AtOnce(lots) is { } one) AppendLine(p, unit, factor, packPrice, isPack,
            LotChooser.AsBatch(one, p.Id), synthetic: true);
        else
        {
            // The callback clears itself before it appends, so a second pick can't add the line
            // twice.
            _pendingBatchCallback = b => { _pendingBatchCallback = null;
                AppendLine(p, unit, factor, packPrice, isPack, b, synthetic: true); };
            ShowLots(new LotAsk(p, lots, false));
            Say($"{p.Name}: ↑↓ Enter, a click or a double-click takes that MRP. "
              + "Esc adds nothing.", Severity.Info);
        }
        return true;
    }

    private void ShowLots(LotAsk ask)
    {
        _lotAsk = ask;
        // The popup is set to None first so the switch to BatchList registers as a change even
        // when a lot list is already showing.
        Popup = PopupKind.None;                           // closes whatever else was up
        LotTitle = ask.Others ? LotChooser.OthersTitle(ask.Item.Name) : LotChooser.Title(ask.Item.Name);
        PopupItems.ReplaceAll(ask.Others ? LotChooser.Others(ask.Lots) : LotChooser.InStock(ask.Lots));
        PopupIndex = 0;
        Popup = PopupKind.BatchList;
    }

    private void EndLots() { _lotAsk = null; LotTitle = null; }     // the title goes when the choice does

    /// <summary>Take one of the rows the lot list put up.</summary>
    private async Task PickLotAsync(LotChoice c)
    {
        // A pick that arrives after the choice has ended is ignored.
        LotAsk? ask = _lotAsk; if (ask is null) return;
        switch (c.Kind)
        {
            case LotChoiceKind.Lot when c.Lot is { } lot:
                EndLots();
                // The ask is ended before invoking the callback, so the appended line doesn't see
                // a lot list still open.
                _pendingBatchCallback?.Invoke(LotChooser.AsBatch(lot, ask.Item.Id));
                await PasteBatchPickedAsync();
                break;
            case LotChoiceKind.NotHere:
                ShowLots(ask with { Others = true });
                break;
            case LotChoiceKind.NotInList:
                // Clearing ItemText drops the typed search, so the next entry starts afresh.
                EndLots(); ItemText = ""; Say(LotChooser.NotInListWords(ask.Item.Name), Severity.Warn);
                break;
        }
    }

    /// <summary>Back a level: out of the other lots into the ones in stock, and out of those
    /// altogether.</summary>
    private void LotsBack()
    {
        if (_lotAsk is { Others: true } ask) ShowLots(ask with { Others = false });
        else { EndLots(); Popup = PopupKind.None; }
    }

    /// <summary>A note on the rate only when it was capped below the uncapped one.</summary>
    private static string CappedNote(decimal uncapped, decimal rate, string rateName, decimal mrp) =>
        rate >= uncapped ? "" : " · " + MrpLots.CappedWords(rateName == "" ? "Rate" : rateName, uncapped, mrp);


    private static bool OnLine(BillField f) => f is BillField.Item or BillField.Qty or BillField.Rate or BillField.Disc or BillField.Free or BillField.Unit;

    /// <summary>
    /// The product's base unit always comes first, followed by its pack units in their stored
    /// order. Space cycles through the units in this order.
    /// </summary>
    private IReadOnlyList<string> UnitsOf(BillLine l) => _s.Index.Get(l.ProductId) is { } p
        ? p.Units.Select(u => u.UnitName).Prepend(p.Unit).ToList()
        : [l.Unit];     // a line this index doesn't know gets its own unit — never stepped past

    /// <summary>
    /// Returns the position of the first unit matching case-insensitively, or -1 when none does. A
    /// -1 plus one gives index 0, so an unknown current unit steps to the first entry. For example,
    /// with units [kg, box] and an unmatched unit, Space picks "kg".
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> units, string unit) =>
        units.Select((u, i) => (u, i)).FirstOrDefault(x => string.Equals(x.u, unit, StringComparison.OrdinalIgnoreCase)).u is null ? -1 : units.Select((u, i) => (u, i)).First(x => string.Equals(x.u, unit, StringComparison.OrdinalIgnoreCase)).i;

    /// <summary>Keys for the unit cell (and for the qty cell when the item has more than one
    /// unit). True when handled, false when the key should be typed on into the qty, null when
    /// the caller should handle it.</summary>
    private bool? UnitKey(BillLine line, KeyInput k)
    {
        if (Focus != BillField.Unit && (Focus != BillField.Qty || !ShowsUnit)) return null;

        bool printable = !k.Ctrl && !k.Alt;
        IReadOnlyList<string> units = UnitsOf(line);

        // Space steps to the next unit; a letter steps through the units that start with it.
        string? pick = null;
        if (printable && (k.Key == K.Space || k.Key == K.Char && k.Ch == ' '))
            pick = units[(IndexOf(units, line.Unit) + 1) % units.Count];
        else if (printable && k.Key == K.Char && char.IsLetter(k.Ch))
        {
            List<string> hits = units.Where(u => u.StartsWith(k.Ch.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count > 0)
                pick = hits[(IndexOf(hits, line.Unit) + 1) % hits.Count];
            else if (Focus == BillField.Unit)
            {
                Say(UnitHelp(line.Name, units), Severity.Warn);
                return true;
            }
        }

        if (pick is not null)
        {
            // In the qty box, commit what was typed first so the re-rate works on that qty.
            if (Focus == BillField.Qty && QtyText.Trim() != "" && !CommitCell(line)) return true;
            TakeUnit(line, pick);
            return true;
        }

        if (Focus != BillField.Unit) return null;
        switch (k.Key)
        {
            case K.Enter or K.End when k.Mods is Mods.None:
                // Focus goes back to the qty, but null lets the caller still act on Enter/End, for
                // example to take the line.
                Focus = BillField.Qty; return null;
            case K.Left:
            case K.Tab when k.Shift:
                Focus = BillField.Qty;
                return true;
            case K.Tab:
            case K.Right:
                // On past the qty to the next cell, if the qty commits.
                Focus = BillField.Qty;
                // CellsNow[1] is the cell after Qty, which is Free while that column shows and
                // Rate otherwise. If the commit fails, focus stays on Qty.
                if (CommitCell(line)) Focus = CellsNow[1];
                return true;
            case K.Char when printable && (char.IsDigit(k.Ch) || k.Ch == '.'):
                // Returning false sends the digit or dot on into the qty box, so typing a number
                // from the unit cell starts the qty.
                Focus = BillField.Qty; return false;
            case K.Up or K.Down:
                return null;
            default:
                // Every other key is swallowed so it can't reach another cell while the unit cell
                // has focus.
                return true;
        }
    }

    /// <summary>Switch the line to another of the units its product is sold in. The line is
    /// re-priced from the product's master for that unit; qty, discount, free count, batch and
    /// lot are kept.</summary>
    private void TakeUnit(BillLine line, string unit)
    {
        int k = Lines.IndexOf(line);
        if (k < 0 || _s.Index.Get(line.ProductId) is not { } p) return;

        var sold = p.Units.FirstOrDefault(u => string.Equals(u.UnitName, unit, StringComparison.OrdinalIgnoreCase));
        // Only a pack unit matches an entry in p.Units. The default tuple has a null Unit, so the
        // base unit gives isPack false, factor 1 and no pack price.
        bool isPack = sold.UnitName is not null;
        decimal factor = isPack ? sold.QtyPerBase : 1m;
        decimal? packPrice = isPack ? sold.Mrp : null;
        (decimal rate, string rateName) = MasterFor(p, factor, packPrice, isPack, line.BatchPrice, line.LotMrp);
        // For a batch line, the stored MRP is brought back to a per-base-unit figure by dividing
        // by the old factor. This is skipped when the factor is zero, to avoid a division by zero.
        decimal mrp = LinePrice.Mrp(p.Mrp, factor, line.BatchId is not null && line.Factor > 0 ? line.Mrp / line.Factor : null);
        var unitRow = new BillLine
        {
            ProductId = line.ProductId, Name = line.Name, Unit = isPack ? sold.UnitName : p.Unit,
            IsLoose = line.IsLoose, MasterRate = rate, RateName = rateName, TaxRate = line.TaxRate, CessRate = line.CessRate,
            Qty = line.Qty, Rate = rate, Mrp = mrp, BatchId = line.BatchId, BatchNo = line.BatchNo,
            MasterDisc = line.MasterDisc, DiscPercent = line.DiscPercent,
            Factor = factor, PackPrice = packPrice, IsPack = isPack, BatchPrice = line.BatchPrice,
            MaxDisc = line.MaxDisc, HasMinMargin = line.HasMinMargin, KeptLineId = line.KeptLineId,
            TypedFree = line.TypedFree, LotMrp = line.LotMrp, LotStock = line.LotStock,
        };
        // The line is replaced with a new object rather than edited in place, so the collection
        // raises a change for that row.
        Lines[k] = unitRow;
        // Totals are recalculated before the status message so that BeyondStock and later approval
        // checks see the new unit's figures.
        Recalculate();
        QueueAutosave();
        UnitText = unitRow.Unit;
        RateText = rate.ToString("0.00", CultureInfo.InvariantCulture);
        // Focus stays on the unit cell so that further Space presses or letters keep cycling.
        Focus = BillField.Unit;
        if (BeyondStock(unitRow) is { } warn) Say(warn, Severity.Warn);
        else Say(UnitSays(unitRow.Name, unitRow.Unit, rate, UnitsOf(unitRow)), Severity.Info);
    }
}
