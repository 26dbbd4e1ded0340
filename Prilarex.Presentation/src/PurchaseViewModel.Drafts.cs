using System.Data;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Prilarex.Presentation;

/// <summary>The purchase entry screen: the header fields (date, supplier, bill), then item
/// lines each with a batch number, expiry, GST and the shop's new selling prices; under
/// each line the cost and margin, flagged when below cost.</summary>
public sealed partial class PurchaseViewModel : ObservableObject
{
    private bool CommitCell(PurchaseLine l)
    {
        var t = CellText.Trim();
        decimal n = Num.D(t);
        // The figures that the supplier's typed tax was built on are captured here and compared
        // after the edit, to decide whether that tax still holds.
        var before = (l.Qty, l.Rate, l.Disc, l.Disc2, l.Gst);
        switch (Focus)
        {
        case PurchaseField.Unit:
            var choices = new[] { l.BaseUnit }.Concat(l.Packs.Select(p => p.Name));
            var unit = choices
                .FirstOrDefault(u => string.Equals(u, t, StringComparison.OrdinalIgnoreCase));
            if (unit == null) { Status = "Unit must be one of: " + string.Join(", ", choices) + ". Space cycles."; return false; }
            if (unit != l.Unit)
            {
                // The rate follows the unit: the rate per base unit times the new
                // pack's factor (1 when it is not a pack).
                var perUnit = l.Rate / l.Factor;
                // A pack that is not found yields a default whose Factor is 0, so the fallback
                // below treats the base unit as factor 1; for example, a rate of 120 per box of 12
                // moved to the base unit becomes 10.
                var into = l.Packs.FirstOrDefault(p => p.Name == unit).Each;
                l.Rate = Rounding.UnitPrice(perUnit * (into > 0 ? into : 1));
            }
            l.Unit = unit;
            break;

        case PurchaseField.Batch:
            // A blank batch is refused.
            if (t == "") { Status = "Batch number is required for this item."; return false; }
            l.Batch = t.ToUpperInvariant();   // batches are kept upper-case
            break;

        case PurchaseField.Expiry:
            // A blank expiry is accepted, but a typed one has to parse as a date.
            if (t != "" && !ImportService.TryDate(t, out _)) { Status = "Expiry as mm/yy or dd-mm-yyyy."; return false; }
            // When a manufacture date is known, the expiry is checked against it before it is
            // stored, so a refused value leaves the old expiry in place.
            if (MfgOf(l) is {} made && MfgProblem(t, made) is {} bad) { Status = bad; return false; }
            l.Expiry = t;
            break;

        case PurchaseField.Mfg:
            if (!CommitMfg(l, t)) return false;
            break;

        case PurchaseField.Qty:
            // Zero is refused here but allowed for Free, because a line has to buy something even
            // when all of it could come free.
            if (n <= 0) { Status = "Quantity must be more than zero."; return false; }
            if (n > 1_000_000) { Status = $"Quantity {n:0.###} looks wrong: type it again."; return false; }
            l.Qty = n; break;
        case PurchaseField.Free:
            if (n < 0) { Status = "Free cannot be negative."; return false; }
            if (n > 1_000_000) { Status = $"Free {n:0.###} looks wrong: type it again."; return false; }
            l.Free = n; break;
        case PurchaseField.Rate:
            if (n < 0) { Status = "Rate cannot be negative."; return false; }
            if (n > 10_000_000) { Status = $"Rate ₹{n:0.00} looks wrong: type it again."; return false; }
            l.Rate = n; break;
        case PurchaseField.Disc:
            if (n < 0 || n > 100) { Status = "Discount 0–100%."; return false; }
            l.Disc = n; break;
        case PurchaseField.Disc2:
            if (n < 0 || n > 100) { Status = "Second discount 0–100%."; return false; }
            l.Disc2 = n; break;
        case PurchaseField.Gst:
            // GST must be one of the slabs, 0 included.
            if (!CatalogService.GstRates.Contains(n)) { Status = "GST must be 0, 0.25, 3, 5, 12, 18, 28 or 40."; return false; }
            l.Gst = n; break;
        case PurchaseField.Mrp:
            if (n < 0 || n > 10_000_000) { Status = $"MRP ₹{n:0.00} looks wrong: type it again."; return false; }
            l.Mrp = n; break;   // the level prices below are read back against it as they commit
        case PurchaseField.SaleRate:
        case PurchaseField.RateA: case PurchaseField.RateB: case PurchaseField.RateC:
            // The level prices are checked against the line's current MRP, so a price that has
            // already been committed is not checked again if the MRP is changed afterwards.
            string? problem = ItemRules.PriceProblem(
                Focus == PurchaseField.SaleRate ? "Sale rate" : FieldLabel(Focus), n, l.Mrp);
            if (problem != null) { Status = problem; return false; }
            switch (Focus) { case PurchaseField.SaleRate: l.SaleRate = n; break; case PurchaseField.RateA: l.RateA = n; break; case PurchaseField.RateB: l.RateB = n; break; default: l.RateC = n; break; }
            break;
        case PurchaseField.Cgst: case PurchaseField.Sgst: case PurchaseField.Igst: case PurchaseField.Cess:
            if (!CommitTax(l, t, n)) return false;
            break;
        }

        // Change one of these figures and the typed tax no longer adds up from
        // the base: it is dropped and worked out again.
        if (l.Tax != null && (l.Qty, l.Rate, l.Disc, l.Disc2, l.Gst) != before)
        {
            // A Free, MRP or sale price edit keeps the typed tax, because none of them is part of
            // the tuple being compared.
            l.Tax = null;
            Status = $"{l.Name}: its GST is worked out again for the new figures. Ctrl+G to type the supplier's.";
        }

        Notify();
        return true;
    }

    /// <summary>Cost per base unit and margin under the line; blank while nothing
    /// is typed.</summary>
    public static string Margin(PurchaseLine l)
    {
        // Free goods are counted in the units the cost is spread over; for example, 10 bought and
        // 2 free at factor 12 gives 144 units, so an amount of 1440 works out to a cost of 10
        // each.
        decimal units = (l.Qty + l.Free) * l.Factor;
        if (units <= 0 || l.Amount <= 0) return "";
        decimal cost = l.Amount / units;
        decimal m = l.SaleRate - cost;
        return $"Cost ₹{cost:0.00}/{l.BaseUnit} (with GST{(l.Free > 0 ? ", free" : "")}) · sale ₹{l.SaleRate:0.00} · margin ₹{m:0.00}"
            + (l.SaleRate > 0 ? $" ({m / l.SaleRate * 100:0.#}%)" : "")
            + (l.SaleRate > 0 && m < 0 ? " — BELOW COST" : "");
    }

    private void Notify()
    {
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(EditorInfo));
        QueueAutosave();
    }

    // Autosave: a purchase left unsaved by a closed app is recovered here. Every
    // change queues a save a moment later; an empty screen clears it.
    private Draft Snapshot() => new(
        DateText, Supplier?.Id, SupplierText, BillNo, BillDate, Freight, PaidNow, _key,
        Lines.Select(l => new DraftLine(l.ProductId, l.Unit, l.Batch, l.Expiry, l.Qty, l.Free,
            l.Rate, l.Disc, l.Gst, l.Mrp, l.SaleRate, l.SupplierItemCode, l.Tax, l.Disc2,
            l.RateA != l.ItemLevels.Item1 ? l.RateA : null,
            l.RateB != l.ItemLevels.Item2 ? l.RateB : null,
            l.RateC != l.ItemLevels.Item3 ? l.RateC : null,
            l.Mfg)).ToList(),
        RatesIncludeGst, BillDiscount, BillTax);

    /// <summary>
    /// A screen with only a date or freight typed counts as empty, so its autosave is cleared.
    /// </summary>
    private bool HasWork => Lines.Count > 0 || Supplier != null || BillNo.Trim() != "";

    private void QueueAutosave()
    {
        // While changing a saved bill, or while a draft is being restored, nothing is autosaved,
        // so a recovered draft never overwrites itself and a reopened bill never becomes a
        // recovery entry.
        if (_drafts == null || _restoring || Modifying != null) return;
        // Each change cancels the save still waiting from the change before, so a burst of typing
        // ends in a single save about 400 ms after the last keystroke.
        _autosaveCts?.Cancel();
        var cts = _autosaveCts = new System.Threading.CancellationTokenSource();
        // HasWork, the snapshot and the label are taken here on the UI thread, because the task
        // below runs later on a pool thread while the lines may still be changing.
        var work = HasWork;            // snapshot now, save quietly in a moment
        var snap = Snapshot();
        var label = (Supplier?.Name ?? "Purchase") + " · " + Counts.Of(Lines.Count, "item");
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(400, cts.Token);
                // A cancelled delay throws before this line, so only the newest queued save
                // reaches the store; failures are swallowed, so autosave never interrupts entry.
                if (work) await _drafts.SaveAsync(_session, AutosaveKind, label, snap, held: false);
                else await _drafts.ClearAutosaveAsync(_session, AutosaveKind);
            }
            catch (Exception) { }
        });
    }

    public async Task FlushAutosaveAsync()
    {
        // A queued save is cancelled first so it cannot land after this direct save and overwrite
        // it with an older snapshot.
        _autosaveCts?.Cancel();
        if (_drafts == null) return;
        if (HasWork) await _drafts.SaveAsync(_session, AutosaveKind, "purchase", Snapshot(), held: false);
        else await _drafts.ClearAutosaveAsync(_session, AutosaveKind);
    }

    private async Task ClearAutosaveAsync()
    {
        _autosaveCts?.Cancel();
        if (_drafts != null) try { await _drafts.ClearAutosaveAsync(_session, AutosaveKind); } catch (Exception) { }
    }

    /// <summary>Offers an unsaved purchase once, at the start of an empty screen:
    /// Y continues, N discards.</summary>
    public async Task OfferRecoveryAsync()
    {
        // The recovery offer is made at most once per screen, and only while nothing has been
        // typed, so it never replaces work already on the screen.
        if (_drafts == null || _offered || HasWork) return;
        _offered = true;
        var entry = await _drafts.AutosaveAsync<Draft>(_session, AutosaveKind);
        if (entry is not { Item2: var recovered }) return;
        // An unsaved purchase that was in fact saved already is dropped, not offered again.
        var saved = await _purchases.FindByKeyAsync(recovered.Key);
        if (saved != null) { await ClearAutosaveAsync(); Status = $"The last purchase was already saved as {saved.DocNo} (₹{saved.Total:0.00}). Nothing to restore."; return; }
        var who = recovered.SupplierText.Trim() == "" ? "" : " from " + recovered.SupplierText.Trim();
        Ask($"An unsaved purchase{who} with {Counts.Of(recovered.Lines.Count, "item")}"
            + $"{(recovered.BillNo.Trim() != "" ? ", bill " + recovered.BillNo.Trim() : "")}"
            + $" was found (Melrotro Prilarex stopped before it was saved). Continue it? Y = continue, N = discard",
            async c =>
            {
                if (c == 'Y') await RestoreAsync(recovered);
                else { await ClearAutosaveAsync(); Status = "Unsaved purchase discarded."; }
            });
    }

    /// <summary>Brings a saved purchase bill onto the screen to change it, under a
    /// fresh key; saving the change reverses the old one.</summary>
    public async Task LoadForModifyAsync(Guid docId)
    {
        var doc = _queries == null ? null : await _queries.LatestRevisionAsync(docId);
        if (doc == null || doc.Type != DocType.Purchase || doc.Status != DocStatus.Posted)
        { Status = "This purchase bill cannot be changed (it is cancelled or not a purchase)."; return; }
        Modifying = doc;
        // This also stops a later OfferRecoveryAsync call from loading an autosaved draft over the
        // bill being changed.
        _offered = true;      // no recovery offer while changing a saved bill
        Heading = "CHANGE PURCHASE BILL " + doc.DocNo;

        // Only what was paid in money becomes Paid now; credit-note tenders are left out.
        var paid = doc.Tenders.Where(x => x.Mode != TenderMode.Credit).Sum(x => x.Amount);
        var lines = doc.Lines.OrderBy(l => l.LineNo).ToList();
        var typed = SavedSupplierTax(doc, lines);
        await RestoreAsync(new Draft(
            FormatDate(doc.BusinessDate), doc.PartyId, doc.PartyName,
            doc.RefNo, doc.RefDate is { } refDate ? FormatDate(refDate) : "",
            doc.OtherCharges > 0 ? doc.OtherCharges.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "",
            paid > 0 ? paid.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "",
            Guid.NewGuid().ToString("N"),
            // A saved line keeps no sale rate, supplier's item code or rate levels of its own: the
            // item's current sale rate is shown, so none is changed unless typed, and null levels
            // fall back to the item's own when restored.
            lines.Select((l, i) => new DraftLine(
                l.ProductId, l.Unit, l.BatchNo, l.Expiry?.ToString("dd-MM-yyyy") ?? "",
                l.Qty, l.FreeQty, l.UnitPrice, l.DiscountPercent, l.TaxRate,
                l.Mrp, _index.Get(l.ProductId)?.SalePrice ?? 0m, "",
                typed[i], l.Discount2Percent,
                null, null, null, l.MfgDate is { } made ? Dates.Show(made) : "")).ToList(),
            doc.PriceMode == PriceMode.TaxInclusive, doc.BillDiscount, BillTax: null));
        // The bill number already belongs to the document being changed, so the duplicate-number
        // check would refuse it if this flag were not set.
        _allowDuplicate = true;
        Status = $"Changing {doc.DocNo} (₹{doc.Total:0.00}). Correct the lines, then End = save the change; the old one is reversed. Esc = leave it as it was.";
    }

    private void Ask(string message, Func<char, Task> then,
        bool givesWayToDigits = false, bool enterIsNo = false)
    {
        Status = message;
        Confirming = true;
        _confirm = then;
        _confirmGivesWayToDigits = givesWayToDigits;
        _confirmEnterIsNo = enterIsNo;
    }

    /// <summary>A click on a header or footer box, or on the Item box, puts the cursor
    /// there; while a confirmation waits for its key, clicks are ignored.</summary>
    public void ClickedInto(PurchaseField f)
    {
        // Body cells are not reached by clicking here; ClickedLine moves between rows, and each of
        // them commits the cell being left.
        if (Confirming || !(IsHeaderOrFooter(f) || f == PurchaseField.Item)) return;
        ListOpen = false;
        if (f == PurchaseField.Item) Row = Lines.Count;
        if (Focus != f) Focus = f;
        if (f == PurchaseField.Item)
        {
            if (Supplier == null)
                Status = SupplierText.Trim() == ""
                    ? "Supplier not chosen yet: click Supplier, type the name and press Enter (F2 = new)."
                    : $"Supplier '{SupplierText.Trim()}' is not chosen yet: click Supplier and press Enter to pick it.";
            OnItemTextChanged(ItemText);
        }
    }

    private void RemoveLine(PurchaseLine line)
    {
        var at = Lines.IndexOf(line);
        Lines.Remove(line);
        _lastRemoved = (at, line);
        CellText = "";
        Row = Lines.Count;
        Focus = PurchaseField.Item;
        Notify();
        Status = $"{line.Name} removed. Ctrl+Z puts it back.";
    }

    private void UndoRemove()
    {
        if (_lastRemoved is not { } r) { Status = "Nothing to put back."; return; }
        // The row is clamped to the end, because lines may have been removed since, which would
        // leave the old index out of range.
        Lines.Insert(Math.Min(r.Index, Lines.Count), r.Line);
        _lastRemoved = null;
        Row = Lines.Count;
        Focus = PurchaseField.Item;
        Notify();
        Status = $"{r.Line.Name} put back.";
    }

    /// <summary>A click on a body row: the cursor to that row's first cell,
    /// committing the cell being left. Out of range, no-op.</summary>
    public void ClickedLine(int i)
    {
        if (Confirming || i < 0 || i >= Lines.Count || i == Row) return;
        var cur = Current;
        // If the cell being left fails to commit, the cursor stays where it is and the error shown
        // in Status stays visible.
        if (cur != null && !IsHeaderOrFooter(Focus) && Focus != PurchaseField.Item && !Commit(cur)) return;
        ListOpen = false;
        Row = i;
        StartCell(LineFields(Lines[i])[0]);
        _ = ShowHistoryAsync();
    }

    /// <summary>Header and footer boxes, as against a line's cells.</summary>
    private static bool IsHeaderOrFooter(PurchaseField f) =>
        f is <= PurchaseField.Date or PurchaseField.Supplier or PurchaseField.BillNo or PurchaseField.BillDate
            or PurchaseField.Freight or PurchaseField.PaidNow;

    /// <summary>Save: asked first, once there are items.</summary>
    public Task RequestSaveAsync()
    {
        if (Confirming) return Task.CompletedTask;
        if (Lines.Count == 0) { Status = "Add items first."; Focus = PurchaseField.Item; return Task.CompletedTask; }
        return ConfirmSaveAsync();
    }

    /// <summary>A key for a waiting confirmation, from the UserControl's key route
    /// and the button bars.</summary>
    public Task AnswerAsync(char c) => Confirming ? KeyAsync(KeyInput.Of(c)) : Task.CompletedTask;

    /// <summary>The save prompt: a rate above its item's MRP is asked about first,
    /// then the total.</summary>
    private async Task ConfirmSaveAsync()
    {
        // Each answer about a price above the MRP calls this method again, so every such rate is
        // asked about in turn before the total is confirmed.
        if (await PriceAboveMrpAsync() is { } above) { AskAboveMrp(above); return; }
        var t = await TotalsAsync();
        var msg = t is { RoundOff: var r } && r != 0
            ? $"Save purchase of ₹{t.Total:0.00} (₹{t.BeforeRoundOff:0.00} {(r > 0 ? "plus" : "less")} round off ₹{Math.Abs(r):0.00})? (Y/N)"
            : $"Save purchase of ₹{t?.Total ?? Total:0.00}? (Y/N)";
        Ask(msg, async c => { if (c == 'Y') await SaveAsync(); });
    }

    /// <summary>The first rate above its item's MRP that the shop has not yet chosen
    /// to keep. Null without a supplier or lines, or when the check fails.</summary>
    private async Task<ItemPriceProblem?> PriceAboveMrpAsync()
    {
        if (Supplier == null || Lines.Count == 0) return null;
        try
        {
            var problems = await _purchases.PriceProblemsAsync(_session, Request(Supplier, null, null), Modifying?.Id);
            return problems.FirstOrDefault(x => x.AboveMrp
                && x.Line < Lines.Count && !Lines[x.Line].KeptAboveMrp.Contains(x.Label));
        }
        catch (Exception ex) when (ex is PrilarexException or IOException or Microsoft.Data.Sqlite.SqliteException) { return null; }
    }

    private void AskAboveMrp(ItemPriceProblem p)
    {
        // Invariant culture is used so the amounts always use a dot as the decimal separator,
        // whatever the machine's locale.
        static string Rs(decimal v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        var line = Lines[p.Line];
        Ask($"{p.Item}: {p.Label} ₹{Rs(p.Value)} is above the new MRP ₹{Rs(p.Mrp)}. "
            + $"Lower it to ₹{Rs(p.Mrp)} (Enter) / Keep and fix in the item (Esc)",
            async c =>
        {
            // Enter is treated as Y and lowers the price to the MRP, while any other key keeps the
            // price and records the label as kept.
            line.AnswerAboveMrp(Enum.Parse<PurchaseField>(p.Field), p.Label, p.Mrp, c == 'Y');
            await ConfirmSaveAsync();      // then the total confirmation
        });
    }

    /// <summary>The notice of the rates kept above the MRP.</summary>
    private static string KeptNote(IEnumerable<PurchaseLine> lines)
        => string.Concat(lines.Where(l => l.KeptAboveMrp.Count > 0).Select(l =>
            $" {l.Name}: {string.Join(", ", l.KeptAboveMrp)} kept above the MRP; fix {(l.KeptAboveMrp.Count == 1 ? "it" : "them")} in Masters › Item Master."));

    private PurchaseRequest Request(Party supplier, DateOnly? date, DateOnly? billDate) => new()
    {
        IdempotencyKey = _key,                   // one per entry screen, so a repost does not double
        SupplierId = supplier.Id, SupplierInvoiceNo = BillNo,
        SupplierInvoiceDate = billDate,
        BusinessDate = date,
        AllowDuplicateInvoiceNo = _allowDuplicate,
        OtherCharges = Num.D(Freight),
        RatesIncludeGst = RatesIncludeGst,
        BillDiscountAmount = BillDiscount,
        SupplierTax = BillTax,
        PaidNow = Num.D(PaidNow) > 0 ? [new TenderRequest(TenderMode.Cash, Num.D(PaidNow),
            Verification: PaymentVerification.CashierConfirmed)] : [],
        Lines = Lines.Select(l => new PurchaseLineRequest
        {
            ProductId = l.ProductId, Unit = l.Unit, Qty = l.Qty, FreeQty = l.Free,
            Rate = l.Rate, DiscountPercent = l.Disc, Discount2Percent = l.Disc2, TaxRate = l.Gst,
            BatchNo = l.Batch, Expiry = ImportService.TryDate(l.Expiry, out var e) ? e : null,
            Mrp = l.Mrp == 0 ? null : l.Mrp, MfgDate = MfgOf(l),
            NewSalePrice = l.SaleRate != l.OriginalSaleRate || l.Lowered(PurchaseField.SaleRate) ? Rounding.UnitPrice(l.SaleRate) : null,
            SupplierItemCode = l.SupplierItemCode,
            SupplierTax = l.Tax,                 // the supplier's own GST figures; null = computed
            NewRateA = l.RateA != l.ItemLevels.Item1 || l.Lowered(PurchaseField.RateA) ? Rounding.UnitPrice(l.RateA) : null,
            NewRateB = l.RateB != l.ItemLevels.Item2 || l.Lowered(PurchaseField.RateB) ? Rounding.UnitPrice(l.RateB) : null,
            NewRateC = l.RateC != l.ItemLevels.Item3 || l.Lowered(PurchaseField.RateC) ? Rounding.UnitPrice(l.RateC) : null,
            KeepPricesAboveMrp = l.KeptAboveMrp.Count > 0 }).ToList(),
    };

    private async Task<PurchaseTotals?> TotalsAsync()
    {
        if (Supplier == null || Lines.Count == 0) return null;
        // Totals are worked out by the purchase service from the same request that saving would
        // send, so the amount confirmed is the amount that gets posted.
        try { return await _purchases.PurchaseTotalsAsync(_session, Request(Supplier, null, null)); }
        catch (Exception ex) when (ex is PrilarexException or IOException or Microsoft.Data.Sqlite.SqliteException) { return null; }
    }

    public event Action<string>? Saved;
}
