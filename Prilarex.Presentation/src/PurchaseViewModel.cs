using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

public sealed partial class PurchaseViewModel : ObservableObject
{
    /// <summary>The three spaces under the item box, as in Marg.</summary>
    public const int HistoryRows = 3;
    private bool _historyHidden;

    //  ---------------------------------------------------------------------------------------------

    public const string ImportKeys =
        "Y or PgDn = add them and fill the purchase (nothing is saved until End) · N or Esc = do not import";
    private ImportPlan? _plan;

    public const string MfgLabel = "Mfg date";
    private IndexedProduct? _choosing;

    private readonly PurchaseService _purchases;
    private readonly CatalogService _catalog;
    private readonly ProductIndex _index;
    private readonly Session _session;
    private readonly IClock _clock;
    private readonly bool _batches;

    //  ---------------------------------------------------------------------------------------------

    private bool _allowDuplicate;
    private Func<char, Task>? _confirm;

    private readonly string _zone;
    private readonly DraftService? _drafts;
    private readonly QueryService? _queries;
    public const string AutosaveKind = "purchase-autosave";
    private readonly AccountsService? _accounts;

    private bool _pickByName, _pickBalanceOnly, _showingBills;

    //  ---------------------------------------------------------------------------------------------

    private bool _confirmGivesWayToDigits;
    private bool _confirmEnterIsNo;
    private const string PickerHint =
        "Up and Down choose · Enter takes it · type a name to jump to it, 3 or more digits for a mobile, ? first to search every detail · F2 = new supplier · Esc = close";

    /// <summary>Taking a supplier from the list is not a change of the bill by hand.</summary>
    private bool _settingSupplier;
    /// <summary>The supplier search running now, kept so the read waits as the snapshots do: two of them on the one connection at once is a hit-or-miss error.</summary>
    private Task? _supplierSearch;
    private int _supplierSeq;

    private const string BarcodeInSupplier =
        "That is a barcode: choose the supplier first (type the name, Enter), then scan the items in the item box.";

    private CancellationTokenSource? _autosaveCts;
    private bool _restoring;
    private bool _offered;
    private (int Index, PurchaseLine Line)? _lastRemoved;

    //  ---------------------------------------------------------------------------------------------

    private async Task ShowHistoryAsync()
    {
        // Nothing is fetched while the operator has hidden the panel, or while no line is open.
        if (_historyHidden || Current is not { } line) return;
        try
        {
            var text = await HistoryOfAsync(line);
            // Refresh on where the cursor is <strong>now</strong>: the view model stays
            // responsive while this awaited, and the cursor moves between the line's fields too, so the
            // panel may no longer be this line's. The last thing it shows is the line under the cursor.
            if (ReferenceEquals(Current, line) && !_historyHidden && IsLineField(Focus)) HistoryText = text;
        }
        // The history is a help, never a bar in the way of the entry.
        catch (Exception ex) when (ex is PrilarexException or IOException or Microsoft.Data.Sqlite.SqliteException) { }
    }

    /// <summary>F6: hides the history panel, or shows it again.</summary>
    private async Task<bool> HistoryKeyAsync()
    {
        // A non-empty panel means it is showing, so F6 hides it; an empty one means hidden or not
        // yet fetched, so F6 fetches it again.
        if (HistoryText != "")
        {
            // "Clear and hide": it stays off until F6 (F12, ALT+H) asks for it again
            // (F6 can be pressed again to fetch and display the purchase history once more).
            HistoryText = "";
            // The flag stops ShowHistoryAsync from bringing the panel back on its own as the
            // cursor moves; only F6 clears it.
            _historyHidden = true;
            return true;
        }
        // Cleared before the fetch, so a refresh started while this one awaits is not dropped as
        // hidden.
        _historyHidden = false;
        if (Current is { } line)
        {
            try { HistoryText = await HistoryOfAsync(line); }
            catch (PrilarexException e) { Status = e.Message; }
        }
        return true;
    }

    //  ---------------------------------------------------------------------------------------------

    private async Task<string> HistoryOfAsync(PurchaseLine l)
    {
        // The purchase being changed is passed so its own lines are left out of the history that
        // helps to price it.
        var rows = await _purchases.PurchaseHistoryAsync(_session, l.ProductId, HistoryRows, Modifying?.Id);
        return rows.Count == 0
            ? l.Name + ": no earlier purchase."
            : string.Join("\n", new[] { "Last purchases of " + l.Name + " (F6 hides them):" }.Concat(rows.Select(HistoryLine)));
    }

    public static string HistoryLine(PurchaseHistoryRow r)
    {
        // Invariant culture keeps the decimal point a dot whatever the machine's regional settings
        // are.
        static string N(decimal n, string f) => n.ToString(f, System.Globalization.CultureInfo.InvariantCulture);
        // The supplier name is cut to 18 characters and padded to 18 below, so the columns of the
        // three rows line up.
        var supplier = r.Supplier.Length > 18 ? r.Supplier[..18] : r.Supplier;
        var qty = N(r.Qty, "0.###") + (r.Free != 0 ? " + " + N(r.Free, "0.###") + " free" : "") + " " + r.Unit;
        // Only the discounts that are not zero are shown: with one set, "less 5 %"; with both,
        // "less 5 % + 2 %".
        var dis = r.DiscountPercent == 0 && r.Discount2Percent == 0 ? ""
            : r.Discount2Percent == 0 ? $" less {N(r.DiscountPercent, "0.##")} %"
            : r.DiscountPercent == 0 ? $" less {N(r.Discount2Percent, "0.##")} %"
            : $" less {N(r.DiscountPercent, "0.##")} % + {N(r.Discount2Percent, "0.##")} %";
        return $"{Dates.Show(r.Date)}  {supplier,-18}  {qty} @ ₹{N(r.Rate, "0.00")}{(r.RateWithGst ? " with GST" : "")}{dis}  MRP ₹{N(r.Mrp, "0.00")}  Bill {r.BillNo}";
    }

    /// <summary>The Bill Summary box's first figure.</summary>
    public string BillDiscountText => BillDiscount == 0 ? "" : $"Bill discount ₹{BillDiscount:0.00}";

    //  ---------------------------------------------------------------------------------------------

    private void RequestImport()
    {
        ListOpen = false;
        // The refusal is checked before the file picker opens, so the operator never chooses a
        // file that cannot be used.
        if (ImportRefusal() is { } why) { Status = why; return; }
        Status = "Choose the supplier's bill file (the Marg invoice CSV they sent).";
        Navigate?.Invoke("import-bill");
    }

    /// <summary>Why a supplier's bill cannot be imported now, or null: it fills a <em>new</em> purchase — in one being changed it would overwrite the bill that exists, and added to one with lines it would bring in lines the supplier never invoiced.</summary>
    private string? ImportRefusal()
    {
        // A bill file only fills a new purchase: in one being changed it would overwrite the
        // existing bill.
        if (Modifying != null)
            return "A supplier's bill file goes into a new purchase, not one being changed. Esc, then Alt+P and Alt+I.";
        // A purchase with lines would get lines mixed in that the supplier never invoiced.
        if (Lines.Count > 0)
            return "This purchase already has " + Items(Lines.Count, "item") +
                ". A supplier's bill file goes into an empty purchase: save this one (End) or leave it (Esc), then Alt+I.";
        return null;
    }

    public Task AnswerImportAsync(bool yes)
    {
        // Ignored unless the question is open, so a stray Y or N from elsewhere imports nothing.
        if (!ImportOpen) return Task.CompletedTask;
        if (yes) return FillImportAsync();
        CancelImport();
        return Task.CompletedTask;
    }

    private async Task<bool> ImportKeyAsync(KeyInput k)
    {
        switch (k.Key)
        {
            case K.PageDown when !k.Ctrl && !k.Alt:
            // Y, N and their lower-case forms are taken only without Ctrl or Alt, so shortcuts
            // still go their own way.
            case K.Char when !k.Ctrl && !k.Alt && k.Ch is 'N' or 'Y' or 'n' or 'y':
                if (k.Key == K.PageDown || k.Ch is 'Y' or 'y')
                { await FillImportAsync(); return true; }
                CancelImport();
                return true;
            case K.Down:
                // Clamped to the new-item list; with an empty list the upper bound is -1 and
                // Math.Max keeps the index at 0.
                ImportIndex = Math.Max(0, Math.Min(ImportNewItems.Count - 1, ImportIndex + 1));
                return true;
            case K.Up:
                ImportIndex = Math.Max(0, ImportIndex - 1);
                return true;
            case K.Esc:
                CancelImport();
                return true;
            // Any other key only repeats which keys answer, and is consumed so nothing behind the
            // question reacts.
            default:
                Status = ImportKeys;
                return true;
        }
    }

    private void CancelImport()
    {
        // Dropping the plan makes a later FillImportAsync return at once, so a cancelled file
        // cannot be filled afterwards.
        _plan = null;
        ImportOpen = false;
        ImportNewItems.Clear();
        ImportSummary = "";
        Status = "Not imported. Nothing was added or changed.";
    }

    private async Task FillImportAsync()
    {
        if (_plan is not { } plan) return;
        // Closed before any await, so a second Y or PgDn while this runs is ignored by
        // AnswerImportAsync.
        ImportOpen = false;
        try
        {
            var sup = plan.Match.Supplier;
            // A supplier the file brings but the shop does not have is saved first, then read back
            // to get the full party.
            if (sup is null && plan.NewSupplier is { } ns)
            {
                var id = await _catalog.SavePartyAsync(_session, ns);
                sup = _queries != null
                    ? await _queries.PartyAsync(id)
                    : (await _catalog.SearchPartiesAsync(PartyKind.Supplier, ns.Name, 200, false)).FirstOrDefault(p => p.Id == id);
            }
            // Covers a new supplier that could not be read back after saving, and a plan with no
            // supplier at all.
            if (sup is null)
            {
                _plan = null;
                Status = "The supplier could not be found. Choose it in Supplier (type the name, Enter), then Alt+I again.";
                return;
            }

            // The items the shop has never met, in the file: one master record each,
            // named and priced from the bill.
            var made = new Guid[ImportNewItems.Count];
            // New items are saved one by one; made[i] holds the id of ImportNewItems[i], and Fill
            // looks it up through plan.NewIndex.
            for (var i = 0; i < ImportNewItems.Count; i++)
            {
                var n = ImportNewItems[i];
                try
                {
                    made[i] = await _catalog.SaveProductAsync(_session, new ProductEdit
                    {
                        Name = n.Name,
                        Barcodes = n.Barcode == "" ? Array.Empty<string>() : new[] { n.Barcode },
                        Hsn = n.Hsn,
                        TaxRate = n.Gst,
                        Mrp = n.Mrp,
                        SalePrice = n.SaleRate,
                        PurchaseCost = n.Cost,
                    });
                }
                catch (PrilarexException e)
                {
                    await _index.LoadAsync();
                    _plan = null;
                    ImportNewItems.Clear();
                    Status = n.Name + " was not added: " + e.Message + " The purchase is not filled. " +
                        (i > 0 ? "The " + Items(i, "new item") + " added before it stay in the item master, and Alt+I again finds them." : "Alt+I to try again.");
                    return;
                }
            }
            // Reloaded before Fill so _index.Get finds the items just saved.
            await _index.LoadAsync();

            Fill(plan, sup, made);
        }
        catch (PrilarexException e)
        {
            _plan = null;
            Status = "The bill was not imported: " + e.Message;
        }
        catch (IOException e)
        {
            _plan = null;
            Status = NotReached(e);
        }
    }

    /// <summary>Fills the lines, the bill totals and the freight of a checked file. The item master records are in the shop's data already (<see cref="FillImportAsync"/> saved the new ones first); a line's rate is the bill's with the "Rate includes GST" choice settled by the bill itself.</summary>
    private void Fill(ImportPlan plan, Party sup, Guid[] made)
    {
        var cannotFind = 0;
        var aboveMrp = 0;
        var needsBatch = 0;

        // While _restoring is set, the changes made during the fill are not treated as edits one
        // by one.
        _restoring = true;          // the form is shown once it is all in
        try
        {
            SetSupplier(sup);
            BillNo = plan.Bill.BillNo;
            BillDate = Dates.Show(plan.Bill.BillDate);
            RatesIncludeGst = plan.Bill.RatesIncludeGst;
            BillDiscount = plan.BillDiscount;
            BillTax = plan.BillTax;
            Freight = plan.Charges > 0 ? plan.Charges.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "";
            // A filled bill starts without permission for a duplicate bill number; any earlier yes
            // does not carry over.
            _allowDuplicate = false;

            for (var i = 0; i < plan.Bill.Lines.Count; i++)
            {
                var l = plan.Bill.Lines[i];
                // A line takes the matched product, or else the new item saved for it: NewIndex[i]
                // is its position in made.
                var id = plan.Products[i] ?? made[plan.NewIndex[i]];
                var p = _index.Get(id);
                // A product missing from the index is skipped and counted, and the status tells
                // the operator to add it by hand.
                if (p is null) { cannotFind++; continue; }

                // The bill's MRP is used when it gives one; 0 or less falls back to the item
                // master's.
                var mrp = l.Mrp > 0 ? l.Mrp : p.Mrp;
                // A sale rate above the item's MRP would be refused at the end (ItemRules.AboveMrp),
                // so the purchase is filled with what can be saved: the MRP as the sale rate.
                var sale = ItemRules.AboveMrp(p.SalePrice, mrp) ? mrp : p.SalePrice;
                // Counts the lines whose sale rate was brought down, for the status message.
                if (sale != p.SalePrice) aboveMrp++;
                // A batched item's receipt must carry the supplier's batch, so it is
                // flagged now — the batch is typed on the line before End.
                if (p.TrackBatches && _batches && l.Batch == "") needsBatch++;

                var pl = new PurchaseLine
                {
                    ProductId = p.Id, Name = p.Name, BaseUnit = p.Unit, Packs = p.Units, TrackBatches = p.TrackBatches,
                    OriginalSaleRate = p.SalePrice, Unit = p.Unit,
                    Batch = l.Batch, Expiry = l.Expiry is { } ex ? Dates.Show(ex) : "",
                    Qty = l.Qty,
                    Rate = plan.NotCharged.Contains(i) ? 0 : l.Rate,   // a scheme free item
                    Gst = l.GstRate,
                    CessRate = p.CessRate,
                    Mrp = mrp, SaleRate = sale,
                    RateIncludesGst = plan.Bill.RatesIncludeGst,
                    SupplierItemCode = l.ItemCode,
                    Tax = plan.LineTax[i], TaxShown = (plan.LineTax[i] != null),     // the supplier's own tax
                    ItemLevels = (p.RateA, p.RateB, p.RateC), // what each rate goes down to
                };
                // Each line's change updates the totals; this is hooked up before the line is
                // added, so no later edit is missed.
                pl.PropertyChanged += (_, _) => Notify();
                Lines.Add(pl);
            }
        }
        finally { _restoring = false; }
        // Cleared after the fill, so the same plan cannot be filled twice.
        _plan = null;
        ImportNewItems.Clear();

        // Row = Count leaves the cursor past the last filled line.
        Row = Lines.Count;
        ItemText = "";
        Focus = PurchaseField.Item;
        Status = plan.Done +
            (aboveMrp > 0 ? " " + Items(aboveMrp, "sale rate") + " above the bill's MRP come down to it." : "") +
            (needsBatch > 0 ? " " + Items(needsBatch, "item") + " need their batch: ↑ to the line, type it." : "") +
            (cannotFind > 0 ? " " + Items(cannotFind, "item") + " could not be found and are left out: add them by hand." : "");
        OnPropertyChanged(nameof(Total));
        // The filled purchase is kept as any edit is.
        QueueAutosave();
    }

    public void ImportCancelled()
    {
        Status = "Not imported: no file was chosen. Alt+I to choose it again.";
    }

    private static string NotReached(IOException e)
    {
        var reason = SaveMessages.ServerReason(e);
        if (reason is not null) return "The supplier's bill was not imported: " + reason;
        return SaveMessages.IsServer(e)
            ? "The supplier's bill was not imported: the Melrotro Prilarex server cannot be reached (network cable, Wi-Fi or the server PC). Alt+I again when it is back."
            : "The supplier's bill was not imported: the shop's data could not be read. Alt+I again.";
    }

    private static string Items(int n, string what = "item") => $"{n} {what}{(n == 1 ? "" : "s")}";

    /// <summary>Ctrl+M: opens the Mfg date box of the open line — the packaging date printed on the packet. Optional: Enter = next, End = item done.</summary>
    private bool MfgKey()
    {
        if (Current is not { } cur || !IsLineField(Focus))
        {
            Status = "Ctrl+M types an item's Mfg date: open its line first (↑ or click it).";
            return true;
        }
        if (!Commit(cur)) return true;
        cur.MfgShown = true;
        StartCell(PurchaseField.Mfg);
        Status = cur.Name + ": Mfg date as printed on the packet (optional): 01-06-2026, 01062026 or 06/26. Enter = next, End = item done.";
        return true;
    }

    /// <summary>A packaging date as the operator types it: the two notations Marg accepts there.</summary>
    private bool TryMfg(string text, out DateOnly d) =>
        Dates.TryParse(text, Today, out d)
        || DateOnly.TryParseExact(text.Trim(), MfgMonths, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out d);

    /// <summary>The Mfg date to save with a line, or null when it has none or it is not a date.</summary>
    private DateOnly? MfgOf(PurchaseLine l) => l.Mfg.Trim() != "" && TryMfg(l.Mfg, out var d) ? d : null;

    // Why a Mfg date cannot be right against the line's expiry and the purchase date, or null.
    private string? MfgProblem(string expiry, DateOnly mfg)
    {
        // The expiry is read with the import's date reader; an expiry that cannot be read is
        // passed as null and not checked.
        DateOnly exp; DateOnly? expiryDate = Prilarex.Data.Services.ImportService.TryDate(expiry, out exp) ? exp : null;
        // A purchase date that cannot be read falls back to today.
        return MfgDates.Problem(mfg, expiryDate, Dates.TryParse(DateText, Today, out var pd) ? pd : Today);
    }

    /// <summary>Commits the Mfg box: empty clears it, a date is kept as shown.</summary>
    private bool CommitMfg(PurchaseLine l, string t)
    {
        // An empty box clears the Mfg date; the date is optional.
        if (t == "") { l.Mfg = ""; return true; }
        if (!TryMfg(t, out var d)) { Status = "Mfg date as dd-mm-yyyy, 01062026 or mm/yy."; return false; }
        if (MfgProblem(l.Expiry, d) is { } problem) { Status = problem; return false; }
        // Stored in the one display form, whichever notation was typed.
        l.Mfg = Dates.Show(d);
        return true;
    }

    /// <summary>The words to add to a closing message for what the purchase kept apart from the bill, or empty when there is nothing; a failure to read them gives empty.</summary>
    private async Task<string> KeptApartAsync(Guid documentId)
    {
        try
        {
            var words = await _purchases.KeptApartWordsAsync(documentId);
            // An empty or null answer gives ""; otherwise a leading space is added so it can go
            // straight after a sentence.
            return words is { Length: > 0 } ? " " + words : "";
        }
        catch (Exception e) when (e is PrilarexException or IOException or Microsoft.Data.Sqlite.SqliteException) { return ""; }
    }

    /// <summary>The words to add to a closing message when the money paid now has left cash in hand (with
    /// <paramref name="bank"/>, the bank account) below zero in the books; empty when nothing was paid now or the
    /// account stands at zero or above.</summary>
    private async Task<string> NoteAsync(bool bank)
    {
        // A purchase left wholly on the supplier's account moves no money, so there is nothing to note.
        if (Num.D(PaidNow) <= 0) return "";
        var notice = await MoneyNotice.AfterSaveAsync(_queries, MoneyNotice.From(bank ? TenderMode.Bank : TenderMode.Cash));
        return notice is null ? "" : " " + notice;
    }

    /// <summary>The batches of a batched item that carry stock, with a new batch first, when they are at more than one MRP; null otherwise.</summary>
    private async Task<List<object>?> MrpChoicesAsync(IndexedProduct p)
    {
        if (!p.TrackBatches || !_batches) return null;

        var batches = (await _catalog.BatchesAsync(p.Id)).Where(b => b.OnHand > 0).ToList();
        // With all stocked batches at one MRP there is nothing to choose, so the line is added
        // without the list.
        if (batches.Select(b => b.Mrp).Distinct().Count() < 2) return null;

        // A receipt with an empty batch box spills into a new batch of its own, with the MRP the
        // line shows.
        var fresh = new MrpChoice("New batch (type its batch no. and MRP on the line)", 0, p.Unit, p.Mrp, p.SalePrice, "", null);
        return new List<MrpChoice> { fresh }.Concat(batches.Select(b => new MrpChoice(
            "Batch " + b.BatchNo + (b.Expiry is { } e ? " · expiry " + e.ToString("MM-yyyy", System.Globalization.CultureInfo.InvariantCulture) : ""),
            b.OnHand, p.Unit, b.Mrp, b.SalePrice > 0 ? b.SalePrice : p.SalePrice,
            b.BatchNo, b.Expiry))).Cast<object>().ToList();
    }

    private async Task<bool> OfferMrpChoiceAsync(IndexedProduct p)
    {
        var choices = await MrpChoicesAsync(p);
        if (choices == null) return false;

        _choosing = p;
        ShowList(choices);
        // Skip(1) leaves out the new-batch entry, so only stocked MRPs are counted and listed.
        var rates = choices.Cast<MrpChoice>().Skip(1).Select(c => c.Mrp).Distinct().Order().ToList();
        Status = $"{p.Name} is in stock at {rates.Count} MRPs ({string.Join(", ", rates.Select(m => "₹" + m.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)))}). " +
            "Choose the batch this purchase adds to (↑↓ Enter), or Enter for a new batch. Esc = leave it out.";
        return true;
    }

    private async Task ChooseMrpAsync(MrpChoice c)
    {
        if (_choosing is not { } p) return;
        // Cleared before the await, so a second Enter while the line is added cannot add it twice.
        _choosing = null;
        await AddLineAsync(p, c.BatchNo == "" ? null : c);
    }

    private void LeaveOutChoosing()
    {
        if (_choosing is not { } p) return;
        _choosing = null;
        Status = p.Name + " left out.";
    }

    /// <summary>The shop's own state code: with the supplier's it decides how the tax splits.</summary>
    public string StoreStateCode
    {
        get => _storeStateCode;
        set { if (SetProperty(ref _storeStateCode, value)) OnPropertyChanged(nameof(SupplyText)); }
    }

    /// <summary>CENTRAL when the supplier is in another state, LOCAL in the shop's own; empty while no supplier is chosen.</summary>
    public string SupplyText => Supplier is null ? "" : Supply == Prilarex.Core.SupplyType.InterState ? "CENTRAL" : "LOCAL";

    //  ---------------------------------------------------------------------------------------------

    private SupplyType Supply => PurchaseService.SupplyFrom(StoreStateCode, Supplier?.StateCode ?? "");

    /// <summary>Whether the lines' rates include tax, to work the tax columns.</summary>
    private PriceMode Mode => RatesIncludeGst ? PriceMode.TaxInclusive : PriceMode.TaxExclusive;

    /// <summary>The tax columns of a line: IGST from another state, CGST and SGST in the shop's own, with cess either way.</summary>
    private IReadOnlyList<PurchaseField> LineTaxFields =>
        Supply == SupplyType.InterState
            ? new[] { PurchaseField.Igst, PurchaseField.Cess }
            : new[] { PurchaseField.Cgst, PurchaseField.Sgst, PurchaseField.Cess };

    private IReadOnlyList<PurchaseField> BillTaxFields =>
        Supply == SupplyType.InterState
            ? new[] { PurchaseField.BillIgst, PurchaseField.BillCess }
            : new[] { PurchaseField.BillCgst, PurchaseField.BillSgst, PurchaseField.BillCess };

    private static bool IsBillTax(PurchaseField f) =>
        f is PurchaseField.BillCgst or PurchaseField.BillSgst or PurchaseField.BillIgst or PurchaseField.BillCess;

    /// <summary>The supplier's bill tax less the lines' own tax; zero when the rates include tax or no bill tax is typed.</summary>
    private decimal BillTaxDifference =>
        RatesIncludeGst || BillTax is not { } t ? 0 : t.Total - Lines.Sum(l => l.Amount - l.Net);

    private static string TaxLabel(PurchaseField f) => f switch
    {
        PurchaseField.Cgst => "CGST ₹ (as on the supplier's bill)",
        PurchaseField.Sgst => "SGST ₹ (as on the supplier's bill)",
        PurchaseField.Igst => "IGST ₹ (as on the supplier's bill)",
        PurchaseField.Cess => "Cess ₹ (as on the supplier's bill)",
        PurchaseField.BillCgst => "CGST ₹, all items",
        PurchaseField.BillSgst => "SGST ₹, all items",
        PurchaseField.BillIgst => "IGST ₹, all items",
        _ => "Cess ₹, all items",
    };

    private static decimal Pick(TaxFigures t, PurchaseField f) => f switch
    {
        PurchaseField.Cgst or PurchaseField.BillCgst => t.Cgst,
        PurchaseField.Sgst or PurchaseField.BillSgst => t.Sgst,
        PurchaseField.Igst or PurchaseField.BillIgst => t.Igst,
        _ => t.Cess,
    };

    private static TaxFigures With(TaxFigures t, PurchaseField f, decimal v) => f switch
    {
        PurchaseField.Cgst or PurchaseField.BillCgst => t with { Cgst = v },
        PurchaseField.Sgst or PurchaseField.BillSgst => t with { Sgst = v },
        PurchaseField.Igst or PurchaseField.BillIgst => t with { Igst = v },
        _ => t with { Cess = v },
    };

    /// <summary>
    /// The supplier's typed figures win; without them the line's own worked tax is shown.
    /// </summary>
    private string ShowTax(PurchaseLine l, PurchaseField f) => Pick(l.Tax ?? Worked(l), f).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    private string ShowBillTax(PurchaseField f) => Pick(BillTax ?? WorkedAll().Item2, f).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The footer's note while a bill tax column is open: what the items add up to, and the rule.</summary>
    private string BillTaxInfo
    {
        get
        {
            var (_, items) = WorkedAll();
            var figures = Supply == SupplyType.InterState
                ? $"IGST ₹{Inv.Inr(items.Igst)}"
                : $"CGST ₹{Inv.Inr(items.Cgst)}, SGST ₹{Inv.Inr(items.Sgst)}";
            return $"The items come to {figures}" + (items.Cess != 0 ? $", cess ₹{Inv.Inr(items.Cess)}" : "") +
                ". Type the totals printed on the supplier's bill (empty = the items' own).";
        }
    }

    /// <summary>The billing engine's input for a line (it reads a line's rate through this).</summary>
    private static BillLineInput Input(PurchaseLine l) =>
        PurchaseService.LineInput(l.Qty, l.Rate, l.Disc, l.Gst, l.CessRate, l.Disc2);

    /// <summary>The line's worked tax; a line the editing would refuse is shown as none.</summary>
    private TaxFigures Worked(PurchaseLine l)
    {
        // A line with no quantity, or one the billing engine refuses, shows no tax instead of
        // raising an error in the grid.
        if (l.Qty <= 0) return TaxFigures.None;
        try { return SupplierTax.Of(PurchaseService.Work(new[] { Input(l) }, Mode, Supply).Lines[0]); }
        catch (BillingException) { return TaxFigures.None; }
    }
}
