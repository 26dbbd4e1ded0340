using Microsoft.EntityFrameworkCore;

using Prilarex.Core;
using Prilarex.Data.Services.Purchases;

namespace Prilarex.Data.Services;

/// <summary>
/// PURCHASE side: bills from a supplier that put stock in, their returns
/// to the supplier, and the price checks around them.
/// </summary>
public partial class PurchaseService : ServiceBase
{
    public PurchaseService(DbFactory dbs, IClock clock)
        : base(dbs, clock) { }

    /// <summary>
    /// The posted result already stored under this idempotency key, if
    /// there is one. An empty key finds nothing.
    /// </summary>
    public virtual async Task<PostResult?> FindByKeyAsync(string? key)
    {
        await using var db = Dbs.Create();
        // A blank or whitespace key returns null without querying, but a database context is still
        // opened.
        return string.IsNullOrWhiteSpace(key) ? null : await SalesService.ExistingAsync(db, key);
    }

    /// <summary>
    /// Is there already a posted purchase from this supplier with this
    /// invoice number? Compared trimmed and without regard to case.
    /// Cancelled bills do not count.
    /// </summary>
    public virtual async Task<bool> IsDuplicateInvoiceAsync(Guid supplierId, string invoiceNo)
    {
        await using var db = Dbs.Create();
        // Stored numbers are upper-cased in the query, so "inv-7 " and "INV-7" match. The stored
        // value itself is not trimmed.
        var norm = invoiceNo.Trim().ToUpperInvariant();
        return await db.Documents.AnyAsync(d => d.Type == DocType.Purchase
            && d.Status == DocStatus.Posted
            && d.PartyId == supplierId
            && d.RefNo.ToUpper() == norm);
    }

    /// <summary>
    /// The bill's own figures for the screen panel, worked out from the
    /// request before it is posted. Nothing is saved.
    /// </summary>
    public virtual async Task<PurchaseTotals> PurchaseTotalsAsync(Session s, PurchaseRequest r)
    {
        RequireRole(s, UserRole.Manager, "Purchase bill");
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);
        var policy = await SettingsStore.LoadPolicyAsync(db);
        var supplier = await db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == r.SupplierId)
                       ?? throw new PrilarexException("Supplier not found.");
        var ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        var bill = Calculate(r, products, SupplyFrom(store.StateCode, supplier.StateCode), policy.RoundOffStep);
        return bill.Totals;
    }

    private static PurchaseBill Calculate(PurchaseRequest r, IReadOnlyDictionary<Guid, Product> products,
        Prilarex.Core.SupplyType supply, decimal roundOffStep)
    {
        // The items list follows the request lines by position, so items[i] belongs to the line at
        // index i. An unknown product stops the whole bill.
        var items = r.Lines.Select(l => products.GetValueOrDefault(l.ProductId) ?? throw new PrilarexException("Item not found.")).ToList();
        var inputs = r.Lines.Select((l, i) => LineInput(l.Qty, l.Rate, l.DiscountPercent,
            l.TaxRate ?? items[i].TaxRate, items[i].CessRate, l.Discount2Percent)).ToList();
        var mode = r.RatesIncludeGst ? PriceMode.TaxInclusive : PriceMode.TaxExclusive;
        BillResult result;
        try
        {
            result = Work(inputs, mode, supply, r.BillDiscountAmount, roundOffStep);
        }
        catch (BillingException ex)
        {
            // Calculator errors are raised again as the service's own error type, with the same
            // message, for the screen.
            throw new PrilarexException(ex.Message);
        }
        // Supplier tax is applied after the regular GST breakup, so it starts from the computed
        // result and not from the raw lines.
        result = SupplierTax.Apply(result, mode, supply, items.Select(p => p.Name).ToList(), r.Lines.Select(l => l.SupplierTax).ToList(), r.SupplierTax, roundOffStep);

        if (r.OtherCharges < 0)
        {
            throw new PrilarexException("Other charges cannot be negative.");
        }
        if (r.OtherCharges > 10_000_000_000m)
        {
            throw new PrilarexException("Other charges look wrong: check the amount.");
        }
        // The round-off is taken over the charges too, the same as on every
        // other bill.
        var total = Rounding.RoundOff(result.SubTotal + r.OtherCharges, roundOffStep);
        // Other charges are rounded to money and added after the supplier tax has been applied, so
        // they carry no GST.
        var raw = result.SubTotal + Rounding.Money(r.OtherCharges);
        return new PurchaseBill(result, new PurchaseTotals(raw, total, raw + total));
    }

    public virtual async Task<PostResult> PostPurchaseAsync(Session s, PurchaseRequest r)
    {
        RequireRole(s, UserRole.Manager, "Purchase bill");
        await using var db = Dbs.Create();
        // A repeat with the same idempotency key gets back the stored result before any checks
        // run, so a retried post never makes a second bill.
        var existing = await SalesService.ExistingAsync(db, r.IdempotencyKey);
        if (existing is not null) { return existing; }
        if (r.Lines.Count == 0) { throw new PrilarexException("Add at least one item."); }
        if (string.IsNullOrWhiteSpace(r.SupplierInvoiceNo))
        {
            throw new PrilarexException("Enter the supplier's bill number.", "BillNo");
        }
        // The bill is written inside the posting scope and is kept only when the scope commits.
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var doc = await PostPurchaseCoreAsync(db, scope, s, r, replaces: null, kept: null);
        await scope.CommitAsync();
        return new PostResult(doc.Id, doc.DocNo, doc.Total, 0m, false);
    }

    /// <summary>
    /// The GST breakup input of a bill line. Rates are percents (18), cess
    /// too.
    /// </summary>
    public static BillLineInput LineInput(decimal qty, decimal rate, decimal discountPercent,
        decimal taxRate, decimal cessRate, decimal discount2Percent = 0m) =>
        new()
        {
            Qty = qty,
            UnitPrice = rate,
            ItemDiscountPercent = discountPercent,
            SecondDiscountPercent = discount2Percent,
            TaxRatePercent = taxRate,
            CessRatePercent = cessRate
        };


    public static BillResult Work(IReadOnlyList<BillLineInput> lines, PriceMode mode, SupplyType supply,
        decimal billDiscount = 0m, decimal roundOffStep = 0m)
    {
        var result = BillCalculator.Compute(new BillInput
        {
            Lines = lines,
            BillDiscountAmount = billDiscount,
            Regime = TaxRegime.Regular,
            PriceMode = mode,
            Supply = supply,
            RoundOffStep = roundOffStep,
            Split = Split(mode)
        });
        return result;
    }

    /// <summary>
    /// A supplier's rate is keyed either with the tax already in it or
    /// without it; the split follows the way the rate was keyed.
    /// </summary>
    public static GstSplit Split(PriceMode mode) =>
        mode == PriceMode.TaxInclusive ? GstSplit.TaxThenHalves : GstSplit.EqualHalves;

    /// <summary> Same state, or a state not known: intra-state. Another state: inter-state. </summary>
    public static SupplyType SupplyFrom(string shopState, string supplierState) =>
        supplierState is "" || shopState is "" || supplierState == shopState ? SupplyType.IntraState : SupplyType.InterState;

    /// <summary>
    /// The rates a bill would set that clash with the MRP, one entry per
    /// clashing rate. Empty means nothing to warn about. When the bill
    /// replaces an earlier one, the prices that bill overwrote are put
    /// back first, and the earlier bill's kept figures are used.
    /// </summary>
    public virtual async Task<IReadOnlyList<ItemPriceProblem>> PriceProblemsAsync(Session s, PurchaseRequest r,
        Guid? replaces = null)
    {
        RequireRole(s, UserRole.Manager, "Purchase bill");
        await using var db = Dbs.Create();
        var ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        var key = replaces is { } replacedId ? PriorPrices.Key(replacedId) : null;
        Dictionary<Guid, KeptPrices>? kept = replaces is { } originalId ? await KeptPricesAsync(db, originalId) : null;
        // Prices that the replaced bill overwrote are put back onto the untracked copies before
        // checking, so the check sees the rates as they were before that bill. Nothing is saved.
        if (key is not null)
        {
            var row = await db.Settings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == key);
            if (row is not null)
            {
                foreach (var (productId, prior) in PriorPrices.Read(row.Value))
                {
                    var product = products.GetValueOrDefault(productId);
                    if (product is not null && prior.Applies(product))
                    {
                        prior.PutBack(product);
                    }
                }
            }
        }
        var olderLot = await OlderLotLinesAsync(db, r, products);
        return PriceProblems(r, products, olderLot, kept);
    }

    private static List<ItemPriceProblem> PriceProblems(PurchaseRequest r, IReadOnlyDictionary<Guid, Product> products,
        IReadOnlySet<int> olderLot, IReadOnlyDictionary<Guid, KeptPrices>? kept = null)
    {
        var shelf = new Dictionary<Guid, (decimal Mrp, decimal Sale, decimal A, decimal B, decimal C)>();
        var result = new List<ItemPriceProblem>();
        for (var i = 0; i < r.Lines.Count; i++)
        {
            var stock = r.Lines[i];
            var product = products.GetValueOrDefault(stock.ProductId);
            if (product is null) { continue; }
            // A product on several lines carries forward the rates set by its earlier lines, so
            // later lines are checked against what the bill as a whole would leave.
            var now = shelf.TryGetValue(product.Id, out var held) ? held : (product.Mrp, Sale: product.SalePrice, A: product.RateA, B: product.RateB, C: product.RateC);
            var itemKept = kept?.GetValueOrDefault(product.Id);
            // A line that only goes into an older lot sets no rates, so it
            // has nothing to report.
            if (PurchaseService.KeptPrices.IntoOlderLotOnly(stock, itemKept, olderLot.Contains(i))) { continue; }
            var rates = PurchaseService.KeptPrices.Sets(stock, itemKept, olderLot.Contains(i));
            var mrp = rates.Mrp ?? now.Mrp;
            var sale = rates.Sale ?? now.Sale;
            var a = rates.RateA ?? now.A;
            var b = rates.RateB ?? now.B;
            var c = rates.RateC ?? now.C;
            // The rates are stored even when nothing is flagged, so the next line for the same
            // product starts from them.
            shelf[product.Id] = (mrp, sale, a, b, c);
            foreach (var (label, column, current, entered) in (IReadOnlyList<(string Label, string Column, decimal Current,
                         decimal? Entered)>)
                     [("Sale rate", "SaleRate", sale, stock.NewSalePrice),
                      ("Rate-A", "RateA", a, stock.NewRateA), ("Rate-B", "RateB", b, stock.NewRateB),
                      ("Rate-C", "RateC", c, stock.NewRateC)])
            {
                // A rate is checked only when this line enters an MRP or that rate. Otherwise the
                // shelf figures are carried over without a warning.
                if (stock.Mrp is null && entered is null)
                {
                    continue;
                }
                if (ItemRules.PriceProblem(label, current, mrp) is { } problem)
                {
                    // Index i points to the request line, so the screen can mark the right row.
                    result.Add(new ItemPriceProblem(i, product.Name, label, column, current, mrp, problem));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// What each item of a posted purchase carries now, read before a change of that
    /// purchase re-prices it, with the MRPs that purchase's lines gave the item.
    /// </summary>
    private static async Task<Dictionary<Guid, KeptPrices>> KeptPricesAsync(PrilarexDb db, Guid purchaseId)
    {
        var lines = await db.DocumentLines.AsNoTracking().Where(l => l.DocumentId == purchaseId)
            .Select(l => new { l.ProductId, l.Mrp }).ToListAsync();
        var ids = lines.Select(l => l.ProductId).Distinct().ToList();
        // Read untracked, so the figures stay as they are now even when the cancel that follows
        // puts the item's earlier prices back.
        var products = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToListAsync();
        return products.ToDictionary(p => p.Id, p => new KeptPrices(p.SalePrice, p.Mrp, p.RateA, p.RateB, p.RateC,
            lines.Where(l => l.ProductId == p.Id).Select(l => l.Mrp).ToHashSet()));
    }

    /// <summary>
    /// The indexes of the request lines whose stock goes into an older MRP lot of a
    /// kept-apart item: a line MRP other than the item's, at which the item already
    /// has a lot.
    /// </summary>
    private static async Task<IReadOnlySet<int>> OlderLotLinesAsync(PrilarexDb db, PurchaseRequest r,
        IReadOnlyDictionary<Guid, Product> products)
    {
        // Only kept-apart items have MRP lots, so only theirs are read.
        var ids = products.Values.Where(p => MrpLots.Kept(p)).Select(p => p.Id).ToList();
        var lots = await db.Batches.AsNoTracking().Where(b => ids.Contains(b.ProductId) && b.BatchNo == "")
            .Select(b => new { b.ProductId, b.Mrp }).ToListAsync();
        // Lots opened earlier in this same operation are not saved yet, so they are taken from
        // the local set too, as the posting scope does.
        lots.AddRange(db.Batches.Local.Where(b => ids.Contains(b.ProductId) && b.BatchNo == "")
            .Select(b => new { b.ProductId, b.Mrp }));
        var olderLot = new HashSet<int>();
        for (var i = 0; i < r.Lines.Count; i++)
        {
            var line = r.Lines[i];
            if (products.GetValueOrDefault(line.ProductId) is { } p
                && MrpLots.IntoOlderLot(p, line.Mrp, lots.Where(l => l.ProductId == p.Id).Select(l => l.Mrp)))
            {
                olderLot.Add(i);
            }
        }
        return olderLot;
    }

    /// <summary>
    /// The credit note for a return: every line taken off one posted bill,
    /// the taxable value and tax of each handed back in proportion to the
    /// units returned. No line gives back more units than were received,
    /// free units included.
    /// </summary>
    /// <param name="returnedBefore">What is already out on earlier returns,
    ///   per document line.</param>
    public static ReturnBill CalculateReturn(Document bought, IEnumerable<(Guid LineId, decimal Qty)> returned,
        IReadOnlyDictionary<Guid, decimal> returnedBefore, decimal roundOffStep)
    {
        var lines = new List<DocumentLine>();
        // Lines with zero or negative quantity are skipped. If nothing is left, the note has no
        // lines and zero totals.
        foreach (var (lineId, qty) in returned.Where(x => x.Qty > 0))
        {
            var ol = bought.Lines.FirstOrDefault(l => l.Id == lineId)
                     ?? throw new PrilarexException("Item is not on the purchase bill.");
            var receivedUnits = ol.Qty + ol.FreeQty;
            // Units already given back on earlier returns plus units of this line taken earlier in
            // the same request, so two entries for one bill line cannot together pass the received
            // count.
            var before = returnedBefore.GetValueOrDefault(ol.Id) + lines.Where(l => l.OriginalLineId == ol.Id).Sum(l => l.Qty);
            var after = before + qty;
            // Free units count as received, so a line bought as 10 plus 2 free can give back up to
            // 12.
            if (after > receivedUnits)
            {
                throw new PrilarexException($"{ol.ProductName}: only {receivedUnits - before:0.###} {ol.Unit} can be returned.", "Qty");
            }
            // The share of a line figure for the units between what was
            // already returned and what will have been returned after this.
            decimal Part(decimal value, int places) =>
                Math.Round(value * after / receivedUnits, places, MidpointRounding.AwayFromZero) - Math.Round(value * before / receivedUnits, places, MidpointRounding.AwayFromZero);
            var credit = new DocumentLine
            {
                ProductId = ol.ProductId, ProductName = ol.ProductName, Hsn = ol.Hsn,
                BatchId = ol.BatchId, BatchNo = ol.BatchNo, Expiry = ol.Expiry, MfgDate = ol.MfgDate,
                Unit = ol.Unit, UnitFactor = ol.UnitFactor, Qty = qty,
                BaseQty = Part(ol.BaseQty, 3),
                UnitPrice = ol.UnitPrice, Mrp = ol.Mrp,
                Gross = Part(ol.Gross, 2), ItemDiscount = Part(ol.ItemDiscount, 2),
                BillDiscount = Part(ol.BillDiscount, 2), Taxable = Part(ol.Taxable, 2),
                TaxRate = ol.TaxRate, Cgst = Part(ol.Cgst, 2), Sgst = Part(ol.Sgst, 2),
                Igst = Part(ol.Igst, 2), Cess = Part(ol.Cess, 2),
                LineTotal = Part(ol.LineTotal, 2),
                UnitCost = ol.UnitCost, CostAmount = Part(ol.CostAmount, 2),
                OriginalLineId = ol.Id
            };
            // Taxable is worked out again from the total less the taxes, so the credit line always
            // adds up even where the rounded parts would differ by a paisa.
            credit.Taxable = credit.LineTotal - credit.Cgst - credit.Sgst - credit.Igst - credit.Cess;
            lines.Add(credit);
        }
        var gross = lines.Sum(l => l.LineTotal);
        var rounded = Rounding.RoundOff(gross, roundOffStep);
        // The round-off is worked on the summed line totals, and the final amount is the gross
        // plus that adjustment.
        return new ReturnBill(lines, new PurchaseTotals(gross, rounded, gross + rounded));
    }

    /// <summary>
    /// The words for what a posted purchase kept apart: for each item whose older stock
    /// was set aside at its old MRP, what the bill brought in at which MRP, then what
    /// stays at which. Empty when the purchase kept nothing apart.
    /// </summary>
    public virtual async Task<string> KeptApartWordsAsync(Guid documentId)
    {
        await using var db = Dbs.Create();
        // Only stock going into a lot is read: the other half of each kept-apart pair leaves
        // the item's unbatched stock and names no MRP.
        var moves = await (from m in db.StockMovements.AsNoTracking()
                           join b in db.Batches.AsNoTracking() on m.BatchId equals (Guid?)b.Id
                           join p in db.Products.AsNoTracking() on m.ProductId equals p.Id
                           where m.DocumentId == documentId && m.Qty > 0
                           select new { m.ProductId, p.Name, m.Reason, m.Qty, b.Mrp }).ToListAsync();
        // The quantities of one item by MRP, either those kept apart or those the bill received.
        IReadOnlyList<(decimal Qty, decimal Mrp)> AtMrp(Guid productId, bool keptApart) =>
            moves.Where(m => m.ProductId == productId && (m.Reason == MrpLots.KeptApartReason) == keptApart)
                .GroupBy(m => m.Mrp).Select(g => (g.Sum(m => m.Qty), g.Key)).ToList();
        var items = moves.Where(m => m.Reason == MrpLots.KeptApartReason)
            .GroupBy(m => m.ProductId)
            .Select(g => (g.First().Name, AtMrp(g.Key, false), AtMrp(g.Key, true)))
            .ToList();
        return MrpLots.KeptApartWords(items);
    }

    public static string SupplierCodeKey(string? code) => ItemMatcher<object>.CodeKey(code);

    private static bool IsShopName(string name, string shopName) =>
        name.Trim().ToLowerInvariant() is { Length: > 0 } lower && lower == shopName.Trim().ToLowerInvariant();

    /// <summary>
    /// Stores the supplier's own item codes from a bill against the items
    /// they were matched to. Where several lines name the same code, the
    /// last one decides; a code already known for another item is moved.
    /// </summary>
    private static async Task RememberSupplierCodesAsync(PrilarexDb db, PostingScope scope, Session s, Guid supplierId,
        IReadOnlyList<PurchaseLineRequest> lines)
    {
        var codes = lines.Where(l => !string.IsNullOrWhiteSpace(l.SupplierItemCode))
            .Select(l => (Code: SupplierCodeKey(l.SupplierItemCode), l.ProductId))
            .Where(x => x.Code.Length <= 40)
            .GroupBy(x => x.Code)
            .Select(g => g.Last())
            .ToList();
        if (codes.Count == 0) { return; }
        var keys = codes.Select(c => c.Code).ToList();
        var known = await db.SupplierItemCodes.Where(x => x.SupplierId == supplierId && keys.Contains(x.Code)).ToListAsync();
        foreach (var (code, productId) in codes)
        {
            var row = known.FirstOrDefault(x => x.Code == code);
            if (row is null)
            {
                db.SupplierItemCodes.Add(new SupplierItemCode
                {
                    Id = Guid.CreateVersion7(),
                    StoreId = s.StoreId,
                    SupplierId = supplierId,
                    Code = code,
                    ProductId = productId,
                    UpdatedAt = scope.Now
                });
            }
            else if (row.ProductId != productId)
            {
                row.ProductId = productId;
                row.UpdatedAt = scope.Now;
            }
        }
    }

    /// <summary>
    /// The digits of a phone number, without a leading 91 country code
    /// (12 digits) or a leading 0 (11 digits).
    /// </summary>
    private static string Digits(string s)
    {
        var digits = new string(s.Where(char.IsDigit).ToArray());
        // "919876543210" becomes "9876543210", and "09876543210" becomes the same. Any other
        // length is returned as is.
        if (digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal))
        {
            return digits[2..];
        }
        if (digits.Length == 11 && digits[0] == '0')
        {
            return digits[1..];
        }
        return digits;
    }
}
