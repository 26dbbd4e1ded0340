/*
 * Imports a supplier's bill from a CSV file onto the purchase screen and also puts a saved
 * purchase draft back on screen. The import reads the bill, has the purchase service match its
 * supplier, buyer and items, and refuses it outright for a wrong buyer GSTIN, a bill already
 * entered, item problems or a supplier it cannot place. Unmatched lines are grouped into new
 * items, the totals are worked by the billing engine, and the bill's own GST is then fitted onto
 * them. Everything the later fill needs is kept in _plan, and the bill is filled at once only when
 * nothing needs a look; otherwise the import review opens. Restoring a draft and refreshing an
 * edited supplier both set _settingSupplier around the supplier assignment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Services.Purchases;

namespace Prilarex.Presentation;

/// <summary>Enters a purchase bill: the items the shop bought from a supplier, from a supplier's own bill or by hand.</summary>
public sealed partial class PurchaseViewModel : ObservableObject
{
    /// <summary>Reads a supplier's bill from a CSV file, matches its supplier and items, works out its GST and either fills
    /// it straight in or opens the import review with what needs a look.</summary>
    public async Task ImportSupplierBillAsync(string path)
    {
        // ImportRefusal gives a message when an import cannot start now, and the import stops with
        // it as the status.
        if (ImportRefusal() is { } refusal)
        {
            Status = refusal;
            return;
        }

        MargInvoice bill;
        SupplierBillMatch match;
        try
        {
            // Reading and matching share one try block, so a PrilarexException or IOException from
            // either ends the import with a status line before any screen state changes.
            bill = new MargInvoiceCsvReader().Read(path);
            // The first two characters of the supplier's GSTIN go as their own field, or "" when
            // it is shorter. Party name and GSTIN are sent only when the bill type is 'S' and are
            // empty otherwise.
            match = await _purchases.MatchSupplierBillAsync(new SupplierBillQuery(
                Supplier?.Id,
                bill.SupplierGstin,
                bill.SupplierPhone,
                bill.SupplierName,
                bill.SupplierGstin.Length >= 2 ? bill.SupplierGstin.Substring(0, 2) : "",
                bill.BillNo,
                bill.Lines.Select(l => new SupplierBillItem(l.Barcode, l.ItemCode, l.Name)).ToList(),
                bill.BillType == 'S' ? bill.PartyName : "",
                bill.BillType == 'S' ? bill.PartyGstin : ""), _session);
        }
        catch (PrilarexException e)
        {
            Status = e.Message;
            return;
        }
        catch (IOException e)
        {
            Status = NotReached(e);
            return;
        }

        // A buyer GSTIN that is not this shop's refuses the bill, while a buyer name that differs
        // only warns (see otherBuyerName below).
        if (match.Buyer == BuyerFound.OtherGstin)
        {
            Status = $"This bill is made out to {bill.PartyName} (GSTIN {bill.PartyGstin}), not to your shop, so it is not imported. Ask the supplier for the bill made out to your shop.";
            return;
        }

        // The matched supplier's name is preferred over the name printed on the bill.
        var supplierName = match.Supplier?.Name ?? bill.SupplierName;
        if (match.AlreadyEntered)
        {
            Status = $"Bill {bill.BillNo} from {supplierName} is already entered, so it is not imported again. Purchase list shows it.";
            return;
        }

        // Any item with a non-empty Problem stops the whole import. The status shows the first
        // problem, so with three problems it reads the first one plus "(2 more like this.)".
        var problems = match.Items.Where(m => m.Problem != "").Select(m => m.Problem).ToList();
        if (problems.Count > 0)
        {
            Status = "The bill was not imported. " + problems[0] + (problems.Count > 1 ? $" ({problems.Count - 1} more like this.)" : "");
            return;
        }

        PartyEdit? newSupplier = null;
        // With no matched supplier, the bill is refused if it names this shop or no supplier, or
        // if it lacks a GSTIN. Otherwise a new supplier is prepared from the bill's name, phone
        // and GSTIN.
        if (match.Supplier is null)
        {
            if (match.PartyIsThisShop || bill.SupplierName == "")
            {
                Status = (bill.SupplierName == "" ? "The bill does not name the supplier." : "The bill names your shop (" + bill.SupplierName + ") as the supplier.")
                         + " Choose the supplier in Supplier (type the name, Enter), then Alt+I again.";
                Focus = PurchaseField.Supplier;
                return;
            }

            if (bill.SupplierGstin == "")
            {
                Status = "The bill is from " + bill.SupplierName + ", who is not in your suppliers, and it does not give their GSTIN, so Prilarex cannot tell their state for GST. Add them as a supplier with their GSTIN, choose them in Supplier (type the name, Enter), then Alt+I again.";
                Focus = PurchaseField.Supplier;
                return;
            }

            // The new supplier is only prepared here; it travels in the plan and always sends the
            // import to review rather than filling it straight in.
            newSupplier = new PartyEdit(null, PartyKind.Supplier, bill.SupplierName, bill.SupplierPhone, "", bill.SupplierGstin, "", 0m, true, null);
        }

        // Both products and newItemOf are indexed like bill.Lines, and products holds the matched
        // product id for each line or null.
        var products = match.Items.Select(m => m.ProductId).ToArray();
        // Each bill line maps to its position in newItems, and -1 stays on lines that already have
        // a product.
        var newItemOf = Enumerable.Repeat(-1, bill.Lines.Count).ToArray();
        // Keys are prefixed b:, c: and n: so barcode, supplier code and lowercased name share one
        // dictionary without clashing; unmatched lines sharing any key become one new item.
        var newItemByKey = new Dictionary<string, int>();
        var newItems = new List<ImportNewItem>();
        var barcodeNotes = new List<string>();
        for (var index = 0; index < bill.Lines.Count; index++)
        {
            if (products[index].HasValue)
            {
                continue;
            }

            var line = bill.Lines[index];
            var length = line.Barcode.Length;
            // A barcode Prilarex cannot take is dropped rather than refused, so the line still
            // imports. For example, "12 34" has a space and "ABC" is only three long, so both
            // become "" and get a note below.
            var barcode = length < 4 || length > 48 || line.Barcode.Any(char.IsWhiteSpace) ? "" : line.Barcode;
            var keys = new[]
            {
                barcode == "" ? "" : "b:" + barcode,
                line.ItemCode == "" ? "" : "c:" + PurchaseService.SupplierCodeKey(line.ItemCode),
                "n:" + line.Name.Trim().ToLowerInvariant(),
            }.Where(key => key != "").ToList();

            // The first key in barcode, code, name order that is already known wins. For example,
            // line A "Soap" with barcode X, then line B "soap " with no barcode: B's key n:soap
            // finds A, so B maps to A's item.
            var at = -1;
            foreach (var key in keys)
            {
                if (at < 0 && newItemByKey.TryGetValue(key, out var found))
                {
                    at = found;
                }
            }

            if (at < 0)
            {
                // A note is written only when the bill gave a barcode that was dropped, not when
                // it gave none.
                if (barcode == "" && line.Barcode != "")
                {
                    barcodeNotes.Add(line.Name + ": the bill's barcode '" + line.Barcode + "' is not a barcode Prilarex can take (4 to 48 letters or digits), so the item is added without it.");
                }

                at = newItems.Count;
                // Names over 120 characters are cut to 120 and trimmed.
                var name = line.Name.Length > 120 ? line.Name.Substring(0, 120).Trim() : line.Name;
                // The sale rate is the MRP when above 0, else the bill's rate when rates include
                // GST, else amount over quantity through Rounding.UnitPrice; for example, amount
                // 250 over quantity 4 gives 62.5 before rounding.
                newItems.Add(new ImportNewItem(name, barcode, line.Hsn, line.GstRate, line.Mrp, line.CostBeforeGst,
                    line.Mrp > 0m ? line.Mrp : bill.RatesIncludeGst ? line.Rate : Rounding.UnitPrice(line.Amount / line.Qty)));
            }

            // TryAdd keeps the first mapping, so every key of this line now leads to its item,
            // including keys first seen on a line that joined an earlier item.
            foreach (var key in keys)
            {
                newItemByKey.TryAdd(key, at);
            }

            newItemOf[index] = at;
        }

        var mode = bill.RatesIncludeGst ? PriceMode.TaxInclusive : PriceMode.TaxExclusive;
        var notCharged = bill.NotChargedLines.ToHashSet();
        // A positive unexplained amount becomes a bill discount, and a negative one becomes other
        // charges of its size. For example, -40 gives discount 0 and charges 40.
        var discount = bill.Unexplained > 0m ? bill.Unexplained : 0m;
        var charges = bill.Unexplained < 0m ? -bill.Unexplained : 0m;

        BillResult result;
        try
        {
            // Charges are not passed to the engine, which is why they are added back when
            // comparing with the bill below. A BillingException ends the import with its message.
            result = PurchaseService.Work(bill.Lines.Select((l, i) => ImportLine(l, i, products, notCharged)).ToList(), mode, match.Supply, discount, 0m);
        }
        catch (BillingException e)
        {
            Status = "The bill was not imported: " + e.Message;
            return;
        }

        // When the bill's figures are fully explained, GST is taken line by line, skipping
        // not-charged lines, which keep the default. Otherwise only the bill's total GST is taken.
        var lineTax = new TaxFigures[bill.Lines.Count];
        TaxFigures? billTax = null;
        if (bill.Unexplained == 0m)
        {
            for (var index = 0; index < bill.Lines.Count; index++)
            {
                if (!notCharged.Contains(index))
                {
                    lineTax[index] = SupplierTax.Split(bill.Lines[index].Gst, match.Supply, 0m);
                }
            }
        }
        else
        {
            billTax = SupplierTax.Split(bill.Gst, match.Supply, 0m);
        }

        string? taxRefused = null;
        try
        {
            // Apply fits the bill's own GST onto the worked result. If it refuses, the engine's
            // own GST stands and the refusal message goes into the summary.
            result = SupplierTax.Apply(result, mode, match.Supply, bill.Lines.Select(l => l.Name).ToList(), lineTax, billTax, 0m);
        }
        catch (PrilarexException e)
        {
            taxRefused = e.Message;
            // When the bill's own GST is refused, both tax plans are cleared so the saved plan
            // matches the GST that Prilarex worked out itself.
            lineTax = new TaxFigures[bill.Lines.Count];
            billTax = null;
        }

        var gst = result.Cgst + result.Sgst + result.Igst + result.Cess;
        // The bill counts as matched only when GST, taxable value and subtotal plus other charges
        // all equal the bill's figures.
        var asOnBill = gst == bill.Gst && result.Taxable == bill.Taxable && result.SubTotal + charges == bill.NetBeforeRoundOff;

        // Summary sentences are built in display order and joined with newlines into
        // ImportSummary.
        var summary = new List<string>
        {
            $"Supplier's bill {bill.BillNo} of {Dates.Show(bill.BillDate)} from {supplierName}: {Items(bill.Lines.Count, "item")}, {newItems.Count} new.",
        };

        // This warns only when the supplier was chosen by hand and its name differs from the
        // bill's, ignoring case.
        var otherSupplier = match.Supplier is { } chosen && match.By == SupplierFoundBy.Chosen && bill.SupplierName != ""
                            && !string.Equals(chosen.Name, bill.SupplierName, StringComparison.OrdinalIgnoreCase);
        if (otherSupplier)
        {
            summary.Add($"The bill is from {bill.SupplierName}; it goes on {match.Supplier!.Name}, the supplier you chose.");
        }

        var otherBuyerName = match.Buyer == BuyerFound.OtherName;
        if (otherBuyerName)
        {
            summary.Add("The bill is made out to " + bill.PartyName + ", which is not your shop's name in Prilarex. Check it is your shop's bill before you accept it.");
        }

        // Today is this PC's date, which the summary sentence says plainly.
        var afterToday = bill.BillDate > Today;
        if (afterToday)
        {
            summary.Add($"The bill's date, {Dates.Show(bill.BillDate)}, is after today's date on this PC ({Dates.Show(Today)}). Check the PC's date, or the bill date before saving.");
        }

        if (newSupplier is not null)
        {
            summary.Add(bill.SupplierName + (bill.SupplierPhone != "" ? " (" + bill.SupplierPhone + ")" : "")
                        + " is not in your suppliers: it will be added as a new supplier. To put the bill on a supplier you already have, press N, choose them in Supplier, then Alt+I.");
        }

        if (newItems.Count > 0)
        {
            summary.Add("The " + Items(newItems.Count, "new item") + " below will be added to the item master with the bill's name, barcode, HSN, GST, MRP and cost; their sale rate is the MRP (Item master changes it).");
        }

        summary.AddRange(barcodeNotes);
        summary.AddRange(bill.Notes);
        if (notCharged.Count > 0)
        {
            // This sentence follows the bill's own notes and speaks of the lines not charged on
            // the bill.
            summary.Add("They are filled at rate 0, as free goods, so the purchase comes to the bill's total. Del removes any that did not come.");
        }

        summary.AddRange(bill.Differences);
        if (taxRefused != null)
        {
            summary.Add("The bill's own GST cannot be taken as it is, so Prilarex works the GST out itself. " + taxRefused);
        }

        if (discount > 0m)
        {
            summary.Add("The ₹" + Inv.Inr(discount) + " is put on the purchase as a bill discount, so it comes to the bill's total.");
        }

        if (charges > 0m)
        {
            summary.Add("The ₹" + Inv.Inr(charges) + " is put on the purchase as other charges (Freight), so it comes to the bill's total.");
        }

        // When the figures differ, both GST amounts, their absolute gap and both taxable values
        // are shown, plus a note when a discount was spread.
        summary.Add(asOnBill
            ? $"Taxable ₹{Inv.Inr(bill.Taxable)}, GST ₹{Inv.Inr(bill.Gst)} and total ₹{Inv.Inr(bill.Net)}: as on the bill."
            : $"GST: the bill says ₹{Inv.Inr(bill.Gst)}, Prilarex works out ₹{Inv.Inr(gst)} (₹{Inv.Inr(Math.Abs(gst - bill.Gst))} apart). Taxable: the bill says ₹{Inv.Inr(bill.Taxable)}, Prilarex ₹{Inv.Inr(result.Taxable)}."
              + (discount > 0m ? " Prilarex spreads the bill discount over the items by their value; the bill does not say how it did." : ""));

        // This status text is kept in the plan instead of being shown now.
        var status = $"Supplier's bill {bill.BillNo} from {supplierName}: {Items(bill.Lines.Count, "item")}, {newItems.Count} new. Check and press End to save."
                     + (notCharged.Count > 0 ? " " + Items(notCharged.Count, "item") + " not charged on the bill are at rate 0." : "")
                     + (asOnBill ? "" : " GST is ₹" + Inv.Inr(Math.Abs(gst - bill.Gst)) + " apart from the bill's.");

        // The plan is stored before either path, so both the direct fill and the review work from
        // the same figures.
        _plan = new ImportPlan(bill, match, newSupplier, products, newItemOf, notCharged, discount, charges, lineTax, billTax, status);
        // The review list is rebuilt with this bill's new items only.
        ImportNewItems.Clear();
        foreach (var item in newItems)
        {
            ImportNewItems.Add(item);
        }

        ImportSummary = string.Join("\n", summary);

        // The bill is filled straight in only when every one of these checks finds nothing to look
        // at; any single one opens the review instead.
        if (newItems.Count == 0 && newSupplier is null && notCharged.Count == 0 && bill.Unexplained == 0m
            && bill.Differences.Count == 0 && barcodeNotes.Count == 0 && asOnBill
            && !otherSupplier && !otherBuyerName && !afterToday && taxRefused == null)
        {
            await FillImportAsync();
            return;
        }

        // The review starts at its first row, and ImportKeys becomes the status while it is open.
        ImportIndex = 0;
        OnPropertyChanged(nameof(ImportIndex));
        ImportOpen = true;
        Status = ImportKeys;
    }

    /// <summary>The billing engine's input for line <paramref name="i"/> of a supplier's bill, worked as <see cref="Fill"/>
    /// will put it on the purchase: the bill's quantity, rate and GST, rate 0 on a line not charged, and the cess of the
    /// matched item (none for an item still to be added).</summary>
    private BillLineInput ImportLine(MargInvoiceLine l, int i, Guid?[] products, IReadOnlySet<int> notCharged)
    {
        // Cess comes from the matched product in _index. It is 0 for a line without a product or
        // one the index no longer has.
        var cess = products[i] is { } id && _index.Get(id) is { } p ? p.CessRate : 0m;
        // Not-charged lines go in at rate 0, and the line discount is always 0 here.
        return PurchaseService.LineInput(l.Qty, notCharged.Contains(i) ? 0m : l.Rate, 0m, l.GstRate, cess);
    }

    /// <summary>Re-reads the chosen supplier if it is the one given, and re-runs the supplier search when Supplier has focus.</summary>
    public async Task PartyEditedAsync(Guid id)
    {
        Party? fresh = null;
        // The supplier is re-read only when the edited party is the chosen supplier and a query
        // service exists.
        var found = Supplier?.Id == id && _queries != null;
        if (found)
        {
            fresh = await _queries!.PartyAsync(id);
            // If the party can no longer be read, the chosen supplier is left as it was.
            found = fresh is not null;
        }

        if (found)
        {
            // The flag is raised only while Supplier and SupplierText are assigned, and finally
            // lowers it even if a setter throws.
            _settingSupplier = true;
            try
            {
                Supplier = fresh;
                SupplierText = fresh!.Name;
            }
            finally
            {
                _settingSupplier = false;
            }
        }

        // The search re-runs only while the Supplier field has focus.
        if (Focus != PurchaseField.Supplier)
        {
            return;
        }

        // The search text is empty when the edited party is the chosen supplier, else the typed
        // text. The task is kept in _supplierSearch before it is awaited.
        _supplierSearch = SearchSuppliersAsync(Supplier?.Id == id ? "" : SupplierText, false, true, id);
        await _supplierSearch;
    }

    /// <summary>Puts a saved draft back on screen. A line whose item is no longer on the item master is left out, with the
    /// count in the status line.</summary>
    private async Task RestoreAsync(Draft d)
    {
        // _restoring stays true for the whole restore and is lowered in finally. The Total notice
        // and autosave come only after it is lowered.
        _restoring = true;
        try
        {
            // Lines are cleared first, so a restore replaces the purchase rather than adding to
            // it.
            Lines.Clear();
            DateText = d.Date;
            BillDate = d.BillDate;
            BillNo = d.BillNo;
            Freight = d.Freight;
            PaidNow = d.PaidNow;
            _key = d.Key;
            RatesIncludeGst = d.RatesIncludeGst;
            BillDiscount = d.BillDiscount;
            BillTax = d.BillTax;

            // With no supplier id, no query service or no party found, Supplier is null and the
            // draft's typed text is kept.
            var supplier = d.SupplierId is { } supplierId && _queries != null ? await _queries.PartyAsync(supplierId) : null;
            _settingSupplier = true;
            try
            {
                Supplier = supplier;
                SupplierText = supplier?.Name ?? d.SupplierText;
            }
            finally
            {
                _settingSupplier = false;
            }

            var missing = 0;
            foreach (var saved in d.Lines)
            {
                // Lines whose item is gone from the index are counted and skipped.
                var product = _index.Get(saved.ProductId);
                if (product is null)
                {
                    missing++;
                    continue;
                }

                // Item details come from the current item master and entry figures from the draft.
                // RateA to RateC fall back to the master's when the draft has none, and TaxShown
                // is true only when the draft saved a Tax.
                var line = new PurchaseLine
                {
                    ProductId = product.Id,
                    Name = product.Name,
                    BaseUnit = product.Unit,
                    Packs = product.Units,
                    TrackBatches = product.TrackBatches,
                    OriginalSaleRate = product.SalePrice,
                    CessRate = product.CessRate,
                    Unit = saved.Unit,
                    Batch = saved.Batch,
                    Expiry = saved.Expiry,
                    Qty = saved.Qty,
                    Free = saved.Free,
                    Rate = saved.Rate,
                    Disc = saved.Disc,
                    Disc2 = saved.Disc2,
                    Gst = saved.Gst,
                    Mrp = saved.Mrp,
                    SaleRate = saved.SaleRate,
                    ItemLevels = (product.RateA, product.RateB, product.RateC),
                    RateA = saved.RateA ?? product.RateA,
                    RateB = saved.RateB ?? product.RateB,
                    RateC = saved.RateC ?? product.RateC,
                    RateIncludesGst = d.RatesIncludeGst,
                    SupplierItemCode = saved.SupplierCode,
                    Tax = saved.Tax,
                    TaxShown = saved.Tax is not null,
                    Mfg = saved.Mfg ?? "",
                };
                // Each restored line reports its own changes back to the view model.
                line.PropertyChanged += (_, _) => Notify();
                Lines.Add(line);
            }

            // Row is set to the line count, one past the last restored line, with an empty item
            // box.
            Row = Lines.Count;
            ItemText = "";
            // Focus goes to Supplier when none was restored, so the user picks one first.
            Focus = Supplier is null ? PurchaseField.Supplier : PurchaseField.Item;
            // The left-out wording is singular only when exactly one line was missing.
            Status = $"Purchase restored: {Counts.Of(Lines.Count, "item", null)}, ₹{Total:0.00}."
                     + (missing <= 0 ? "" : $" {Counts.Of(missing, "item", null)} {(missing == 1 ? "no longer exists and was" : "no longer exist and were")} left out.")
                     + " Check it and save (End).";
        }
        finally
        {
            _restoring = false;
        }

        // Total is announced and an autosave queued after the restore flag is down.
        OnPropertyChanged(nameof(Total));
        QueueAutosave();
    }
}
