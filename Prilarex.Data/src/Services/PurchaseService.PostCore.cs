using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

/// <summary>
/// Goods in against a supplier bill: stock in, batches, supplier balance, prices.
/// </summary>
public partial class PurchaseService : ServiceBase
{
    /// <summary>
    /// Records a supplier bill. Each line is checked and taken into stock at its
    /// landed cost, in batches or MRP lots where the item keeps them. The item's
    /// cost, prices and level rates move with the bill and are audited. The bill is
    /// journalled, the supplier's balance goes up by its total, and whatever was
    /// paid on the spot is tendered, journalled and taken off that balance again;
    /// the rest stays on credit. A bill that replaces an earlier one keeps its
    /// number and financial year.
    /// </summary>
    private async Task<Document> PostPurchaseCoreAsync(PrilarexDb db, PostingScope scope, Session session, PurchaseRequest r,
        Document? replaces, IReadOnlyDictionary<Guid, KeptPrices>? kept)
    {
        var store = await StoreAsync(db, session.StoreId);
        var set = await SettingsStore.LoadPolicyAsync(db);
        var day = await ResolveBusinessDateAsync(db, store, r.BusinessDate);
        var sup = await db.Parties.FindAsync(r.SupplierId) ?? throw new PrilarexException("Supplier not found.");
        if (sup.Kind != PartyKind.Supplier) throw new PrilarexException("Select a supplier.");
        var invNo = r.SupplierInvoiceNo.Trim();
        var fy = FinancialYear.For(day, store.FyStartMonth);
        // A supplier's bill number is entered once per financial year: a posted bill
        // with the same number from the same supplier stops it, unless the caller
        // allows duplicates. A posting that replaces an earlier bill skips that bill.
        var clash = r.AllowDuplicateInvoiceNo ? false : await db.Documents.AnyAsync(d => d.Type == DocType.Purchase
                         && d.Status == DocStatus.Posted
                         && d.PartyId == sup.Id && d.RefNo!.ToUpper() == invNo.ToUpperInvariant() && d.Fy == fy
                         && (replaces == null || d.Id != replaces.Id));
        if (clash) throw new PrilarexException($"Bill {invNo} from {sup.Name} is already entered. Check Purchase list before entering it again.", "BillNo");
        var inclusive = store.Regime == TaxRegime.Regular;
        var supply = SupplyFrom(store.StateCode, sup.StateCode);
        // Distinct ids keep the query list short. A product on several lines is still checked on
        // every one of them.
        var ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Every product of the bill is fetched with its units and codes in one trip,
        // keyed by id, instead of two round trips per line.
        var byId = await db.Products.Include(p => p.Units).Include(p => p.Barcodes)
            .Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        var lines = new List<(Product p, ProductUnit? u, decimal factor, PurchaseLineRequest req)>();
        // Discontinued pulls a product from daily selling only. A supplier bill may
        // restock one, so the guard takes only the products genuinely new on this
        // bill. Items already on the bill being replaced were checked when it was
        // saved, so they pass here. An item added by the edit is still subject to
        // the guard.
        var replacedIds = replaces == null ? []
            : (await db.DocumentLines.AsNoTracking().Where(x => x.DocumentId == replaces.Id)
                .Select(x => x.ProductId).ToListAsync());
        foreach (var x in r.Lines)
        {
            var p = byId.GetValueOrDefault(x.ProductId) ?? throw new PrilarexException("Item not found.");
            // The guard is skipped only for products that were on the replaced bill.
            if (p.Discontinued && !replacedIds.Contains(p.Id))
                throw new PrilarexException(ItemRules.Discontinued(p.Name, true), "Item");
            // A missing unit, or the base unit in any case, means a factor of 1. Any other unit
            // must exist on the product, or the line fails.
            ProductUnit? u = x.Unit is null || string.Equals(x.Unit, p.BaseUnit, StringComparison.OrdinalIgnoreCase)
                ? null : p.Units.FirstOrDefault(z => string.Equals(z.Unit, x.Unit, StringComparison.OrdinalIgnoreCase))
                    ?? throw new PrilarexException($"{p.Name} has no unit {x.Unit}.");
            if (x.Qty <= 0) throw new PrilarexException("Quantity must be more than zero.", "Qty");
            if (x.FreeQty < 0) throw new PrilarexException("Free quantity cannot be negative.", "Free");
            if (x.Rate < 0) throw new PrilarexException("Rate cannot be negative.", "Rate");
            if (MfgDates.Problem(x.MfgDate, x.Expiry, day) is { } dateProblem)
                throw new PrilarexException(dateProblem, "MfgDate");
            // A batch number is required only when both the item and the store settings keep
            // batches. Only the empty string trips this check; a null number passes.
            if (p.TrackBatches && set.EnableBatches && x.BatchNo is "")
                throw new PrilarexException($"{p.Name}: enter the batch number.", "Batch");
            lines.Add((p, u, u?.Factor ?? 1m, x));
        }
        IReadOnlySet<int> placed = await OlderLotLinesAsync(db, r, byId);
        var priceProblems = PriceProblems(r, byId, placed, kept);
        // Any price problem other than above-MRP stops the bill. Above-MRP problems are let
        // through here and recorded in the audit for each line below.
        if (priceProblems.FirstOrDefault(v => !v.AboveMrp) is { } priceProblem)
            throw new PrilarexException($"{priceProblem.Item}: {priceProblem.Words}", priceProblem.Field);
        // The bill takes the rates, the charges and the rounding as given.
        var (bill, totals) = Calculate(r, byId, supply, set.RoundOffStep);
        // Other charges are spread over the lines by taxable value, or by quantity
        // when nothing on the bill is taxable.
        var taxables = bill.Lines.Select(x => x.Taxable).ToArray();
        // With nothing taxable the charges follow base quantity instead. Example: 2 boxes of
        // factor 12 and 6 loose pieces weigh 24 and 6, so 100 of charges splits 80 and 20.
        if (taxables.Sum() == 0) taxables = lines.Select(x => Math.Abs(x.req.Qty * x.factor)).ToArray();
        var extras = Rounding.Allocate(Rounding.Money(r.OtherCharges), taxables);
        var roundOff = totals.RoundOff;
        // The number is drawn after the body is known, so a post that fails midway
        // never leaves the next real bill short. A correction keeps the number of
        // the bill it replaces.
        int number;
        string docNo;
        string series;
        if (replaces == null)
        {
            (number, docNo, series) = await scope.NextNumberAsync("P", fy);
        }
        else
        {
            number = replaces.Number;
            docNo = replaces.DocNo;
            series = replaces.Series;
        }
        if (replaces != null)
        {
            // A later bill from the same supplier moves the rolling year forward,
            // so the fix still carries the year of the bill it replaces.
            fy = replaces.Fy;
        }
        var head = new Document
        {
            Id = Guid.CreateVersion7(),
            StoreId = session.StoreId,
            Type = DocType.Purchase,
            Series = series,
            Fy = fy,
            Number = number,
            DocNo = docNo,
            Revision = replaces == null ? 0 : replaces.Revision + 1,
            OriginalDocId = replaces?.Id,
            BusinessDate = day,
            PostedAt = scope.Now,
            UserId = session.UserId,
            PartyId = sup.Id,
            PartyName = sup.Name,
            PartyGstin = sup.Gstin,
            RefNo = invNo,
            RefDate = r.SupplierInvoiceDate,
            Regime = store.Regime,
            PriceMode = r.RatesIncludeGst ? PriceMode.TaxInclusive : PriceMode.TaxExclusive,
            Supply = supply,
            Gross = bill.Gross,
            ItemDiscount = bill.ItemDiscount,
            BillDiscount = bill.BillDiscount,
            Taxable = bill.Taxable,
            Cgst = bill.Cgst,
            Sgst = bill.Sgst,
            Igst = bill.Igst,
            Cess = bill.Cess,
            OtherCharges = Rounding.Money(r.OtherCharges),
            RoundOff = roundOff,
            Total = totals.Total,
            IdempotencyKey = r.IdempotencyKey,
            Narration = r.Narration,
            Version = 1
        };
        decimal recordedVariance = 0m;   // gained on stock recorded under old buys
        // Each item's prices before this bill moved them, so the saved bill can
        // print the prices as they were when the goods came in.
        var prior = new Dictionary<Guid, PriorPrices>();
        var changedIds = new HashSet<Guid>();              // items the cloud must be told about
        for (var i = 0; i < lines.Count; i++)
        {
            var (p, u, factor, x) = lines[i];
            var at = bill.Lines[i];
            // Item1 is the MRP the line sets, Item2 the sale price, and Item3 to Item5 the A, B
            // and C level rates. A null in any of them leaves the item's current value in place.
            var rates = KeptPrices.Sets(x, kept?.GetValueOrDefault(p.Id), placed.Contains(i));
            decimal baseQty = (x.Qty + x.FreeQty) * factor;
            // Free quantity counts in the base quantity, so it spreads the landed cost over more
            // pieces. Example: 10 paid and 2 free boxes of factor 6 give 72 pieces for the cost of
            // the 10.
            if (Rounding.Quantity(baseQty) != baseQty)
                throw new PrilarexException("Quantity has too many decimals.", "Qty");
            // Cost in: the line's taxable value and its share of the charges, plus
            // the tax where it cannot be claimed back.
            decimal serviceCost = at.Taxable + extras[i];
            // Under GST the tax is claimed back as input and never enters stock cost. Otherwise
            // the tax is part of what the goods cost.
            decimal taxCost = inclusive ? 0m : at.TaxTotal;
            decimal transferOut = serviceCost + taxCost;

            var dl = new DocumentLine
            {
                Id = Guid.CreateVersion7(),
                DocumentId = head.Id,
                LineNo = i + 1,
                ProductId = p.Id,
                ProductName = p.Name,
                Hsn = p.Hsn,
                Unit = u?.Unit ?? p.BaseUnit,
                UnitFactor = factor,
                Qty = x.Qty,
                FreeQty = x.FreeQty,
                BaseQty = baseQty,
                UnitPrice = x.Rate,
                Mrp = x.Mrp ?? p.Mrp,
                DiscountPercent = x.DiscountPercent,
                Discount2Percent = x.Discount2Percent,
                ItemDiscount = at.ItemDiscount,
                BillDiscount = at.BillDiscount,
                Gross = at.Gross,
                Taxable = at.Taxable,
                TaxRate = x.TaxRate ?? p.TaxRate,
                CessRate = p.CessRate,
                Cgst = at.Cgst,
                Sgst = at.Sgst,
                Igst = at.Igst,
                Cess = at.Cess,
                LineTotal = at.LineTotal,
                // Cost in: the bill's own money for the item, over what arrived.
                CostAmount = transferOut,
                UnitCost = Rounding.UnitPrice(transferOut / baseQty),
                BatchNo = x.BatchNo,
                Expiry = x.Expiry,
                MfgDate = x.MfgDate
            };
            head.Lines.Add(dl);

            // Batch find or make. An expiry or manufacturing date entered now is
            // written onto a batch that already exists.
            Batch? batch = null;
            if (p.TrackBatches && x.BatchNo is not "")
            {
                decimal stamped = x.Mrp ?? p.Mrp;
                // A batch is found by product, number and MRP together. The same batch number at a
                // new MRP becomes a separate batch.
                batch = db.Batches.Local.FirstOrDefault(b => b.ProductId == p.Id
                            && b.BatchNo == x.BatchNo && b.Mrp == stamped)
                        ?? await db.Batches.FirstOrDefaultAsync(b => b.ProductId == p.Id
                            && b.BatchNo == x.BatchNo && b.Mrp == stamped);
                if (batch is null)
                {
                    batch = new Batch
                    {
                        Id = Guid.CreateVersion7(),
                        ProductId = p.Id,
                        BatchNo = x.BatchNo,
                        Mrp = stamped,
                        SalePrice = rates.Item2 ?? p.SalePrice,
                        Expiry = x.Expiry
                    };
                    db.Batches.Add(batch);
                }
                else
                {
                    // An existing batch keeps its expiry unless a new one is entered.
                    if (x.Expiry != null) batch.Expiry = x.Expiry;
                }
                if (x.MfgDate != null) batch.MfgDate = x.MfgDate;
                dl.BatchId = batch.Id;
            }

            // An item kept in MRP lots takes its lot from the posting scope.
            if (batch is null && MrpLots.Kept(p))
            {
                decimal mrp = x.Mrp ?? p.Mrp;
                decimal retail = rates.Item2 ?? p.SalePrice;
                batch = await scope.LotForReceiptAsync(p, head, mrp,
                    setsItemMrp: rates.Item1 == mrp, rate: retail,
                    mfg: x.MfgDate, expiry: x.Expiry);
                // The lot's own selling price is cleared when the kept MRP matches and the line
                // brings a new sale price. The item's sale price then applies to the lot.
                if (batch is not null && batch.SalePrice > 0 && rates.Item1 == mrp && x.NewSalePrice is not null)
                    batch.SalePrice = 0m;
                dl.BatchId = batch?.Id;
            }
            decimal remembered = recordedVariance;
            var made = await scope.ReceiveAsync(p, baseQty, transferOut, head, dl, reason: "purchase", batch: batch);
            // Each receipt's variance is added onto the running sum taken before the await. The
            // journal later splits cost between stock and cost of goods sold using this total.
            recordedVariance = remembered + made.Variance;

            // The item's prices before this bill, kept so the bill the store hands
            // over shows the prices then and now. One record per item.
            prior.TryAdd(p.Id, new PriorPrices(p.SalePrice, p.Mrp, p.LastPurchaseCost, p.Version,
                p.RateA, p.RateB, p.RateC));
            bool changed = false;
            // The same per-unit figure as UnitCost on the line, so the item's last cost matches
            // what the bill recorded.
            decimal received = Rounding.UnitPrice(transferOut / baseQty);
            if (p.LastPurchaseCost != received)
            {
                p.LastPurchaseCost = received;
                changed = true;
            }
            if (rates.Item2 is { } arriving && arriving != p.SalePrice)
            {
                scope.Audit("price.change", "Product", p.Id,
                    $"sale price {Inv.S(p.SalePrice)} -> {Inv.S(arriving)} via {docNo}");
                p.SalePrice = arriving;
                changed = true;
            }
            // The MRP the bill sets moves the item too.
            if (rates.Item1 is { } mrpArriving && mrpArriving != p.Mrp)
            {
                p.Mrp = mrpArriving;
                changed = true;
            }
            (decimal, decimal, decimal) levels = (rates.Item3 ?? p.RateA, rates.Item4 ?? p.RateB, rates.Item5 ?? p.RateC);
            if (levels != (p.RateA, p.RateB, p.RateC))
            {
                scope.Audit("rate.levels", "Product", p.Id,
                    $"A {Inv.S(p.RateA)} -> {Inv.S(levels.Item1)}, B {Inv.S(p.RateB)} -> {Inv.S(levels.Item2)}, C {Inv.S(p.RateC)} -> {Inv.S(levels.Item3)} via {docNo}");
                (p.RateA, p.RateB, p.RateC) = levels;
                changed = true;
            }
            // This loop runs for every line and audits all above-MRP problems against the current
            // line's item.
            foreach (var spoken in priceProblems.Where(v => v.AboveMrp))
                scope.Audit("price.abovemrp", "Product", p.Id,
                    string.Create(CultureInfo.InvariantCulture,
                        $"{spoken.Label} {spoken.Value:0.00} kept above MRP {spoken.Mrp:0.00} via {docNo} (to fix in the item)"));
            if (changed)
            {
                p.Version++;
                p.UpdatedAt = scope.Now;
                changedIds.Add(p.Id);
                // The category name is looked up only when the item changed, so unchanged items
                // cost no extra query.
                scope.Emit("Product", p.Id, p.Version, "product.upserted",
                    Snapshots.Product(p, p.CategoryId is { } catId ? (await db.Categories.FindAsync(catId))?.Name : null));
            }

            // Every item has a prior record by now, because TryAdd ran for it earlier in this same
            // pass. Repeated lines of one item overwrite VersionAfter, so it ends as the version
            // after the last line for that item.
            prior[p.Id] = prior[p.Id] with { VersionAfter = p.Version };
        }
        // Only items that really changed have their prior prices saved with the bill.
        var moved = prior.Where(kv => changedIds.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);

        // Remember each item's code for this supplier so a later bill recognises the
        // same item without a human.
        await RememberSupplierCodesAsync(db, scope, session, sup.Id, r.Lines);
        // Nothing is stored when no item changed.
        if (moved.Count > 0)
            db.Settings.Add(new Setting { Key = PriorPrices.Key(head.Id), Value = JsonSerializer.Serialize(moved, Json.Options) });
        // The journal. The gap between the bill's landed cost and the variance the
        // receipts recorded goes to stock; the recorded variance to cost of goods sold.
        var variance = head.Lines.Sum(l => l.CostAmount) - recordedVariance;
        // The stock, its input tax and the rounding, and the supplier credited with
        // the full bill.
        var doc = new List<(string, Guid?, decimal, decimal)>
        {
            ("1200", null, variance, 0),                         // Inventory
            ("5010", null, recordedVariance, 0),                 // Cost of goods sold
            ("1300", null, inclusive ? bill.Cgst + bill.Sgst + bill.Igst + bill.Cess : 0m, 0m), // Tax input
            ("4900", null, roundOff, 0),    // Rounding
            ("2000", sup.Id, 0, head.Total) // Sundry Creditors, supplier-wise
        };
        scope.Journal(head, $"Purchase {docNo} ({sup.Name} bill {invNo})", doc, null);
        // The full total is added first and the on-the-spot payment is taken off afterwards. This
        // matches the two journals: the bill, then the payment.
        sup.Balance += head.Total;
        // What was paid on the spot is tendered and taken off the supplier's
        // balance; the rest stays on credit.
        var paid = r.PaidNow.Where(t => t.Amount > 0).ToList();
        // Only positive tenders count. Zero and negative entries are dropped before this check and
        // the loop.
        if (paid.Sum(t => t.Amount) > head.Total)
            throw new PrilarexException("Paid amount is more than the bill total.");
        foreach (var t in paid)
        {
            // A payment made now must move real money, so credit and wallet tenders are refused.
            if (t.Mode is TenderMode.Credit or TenderMode.Loyalty)
                throw new PrilarexException("Choose cash, bank, UPI or cheque for payment.");
            head.Tenders.Add(new Tender
            {
                Id = Guid.CreateVersion7(),
                DocumentId = head.Id,
                Mode = t.Mode,
                Amount = t.Amount,
                Tendered = t.Amount,
                Reference = t.Reference,
                Verification = PaymentVerification.CashierConfirmed
            });
        }
        var paidNow = paid.Sum(t => t.Amount);
        // The unpaid rest is always recorded as a credit tender, even when it is zero. This way
        // the tenders always add up to the bill total.
        head.Tenders.Add(new Tender
        {
            Id = Guid.CreateVersion7(),
            DocumentId = head.Id,
            Mode = TenderMode.Credit,
            Amount = head.Total - paidNow,
            Tendered = head.Total - paidNow
        });
        if (paidNow > 0)
        {
            // The supplier is debited by the amount paid, and each tender's account is credited
            // with its own share.
            var settle = new List<(string, Guid?, decimal, decimal)> { ("2000", sup.Id, paidNow, 0m) };
            settle.AddRange(paid.Select(t => (Acc.ForTender(t.Mode), (Guid?)null, 0m, t.Amount)));
            scope.Journal(head, $"Paid against {docNo}", settle, null);
            sup.Balance -= paidNow;
        }
        sup.UpdatedAt = scope.Now;
        db.Documents.Add(head);
        scope.Emit("Document", head.Id, head.Version, "document.posted", await Snapshots.DocumentAsync(db, head));
        return head;
    }
}
