/*
 * Prices a sale and rewrites a posted one. PriceCoreAsync checks the request, loads its products,
 * batches, open schemes and party, and builds one BillLineInput per requested line. It then hands
 * those inputs to BillCalculator.Compute. It returns the bill totals together with a list of
 * per-line details (product, unit, factor, price, scheme free quantity, request line and rates),
 * in the same order as the calculator's inputs. ReplaceSaleCoreAsync cancels the original document
 * with a credit note first, then posts the corrected request, then writes the audit records.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class SalesService : ServiceBase
{
    /// <summary>Price a sale's lines (unit, lot rate, offer, tax) and compute the bill's totals.</summary>
    static async Task<(BillResult Result, List<(Product Product, ProductUnit? Unit, decimal PriceFactor,
        decimal Price, decimal FreeQty, SaleLineRequest Line, decimal Tax, decimal Cess)> Lines)> PriceCoreAsync(
        PrilarexDb db, Store store, StorePolicy policy, SaleRequest r, DateOnly date,
        IReadOnlyDictionary<Guid, DocumentLine>? kept)
    {
        // An empty cart is rejected before any database query runs.
        if (r.Lines.Count == 0) 
            throw new PrilarexException("Add at least one item to the bill.");

        ServiceBase.CheckName(r.WalkInName, "Party");
        ServiceBase.CheckName(r.WalkInAddress, "BuyerAddress");

        // A blank state code is allowed; only a non-empty code is checked against the GST list.
        var state = r.WalkInStateCode.Trim();
        if (state.Length > 0 && !GstStates.Valid(state))
            throw new PrilarexException(
                $"{state} is not a GST state code. Type the customer's 2-digit state code (Maharashtra 27, Karnataka 29).",
                "BuyerState");

        // Every line discount and both bill-level discounts are checked up front, so a single
        // negative value rejects the whole bill.
        if (r.Lines.Any(l => l.DiscountAmount < 0 || l.DiscountPercent < 0)
            || r.BillDiscountAmount < 0 || r.BillDiscountPercent < 0)
            throw new PrilarexException("Discount cannot be negative.", "Discount");

        // Distinct loads a repeated product only once, and the dictionary keyed by Id serves every
        // line that names it.
        var ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.Include(p => p.Units).Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

        // The request is replaced here, so all later steps, including the batch lookup, read the
        // returned request.
        r = await NameDefaultLotsAsync(db, r, products);

        // The open offers on this cart's items, as of this business date.
        var schemes = policy.EnableSchemes
            ? await db.Schemes.AsNoTracking().Where(x => ids.Contains(x.ProductId) && x.Active
                && x.From <= date && x.To >= date).ToListAsync()
            : [];

        // Party is null when no PartyId is given; MasterPrice then uses PriceLevel.None.
        var party = r.PartyId is { } partyId ? await db.Parties.FindAsync(partyId) : null;
        var supply = SupplyFor(store, party);

        var batchIds = r.Lines.Where(l => l.BatchId.HasValue).Select(l => l.BatchId!.Value).ToList();
        var batches = await db.Batches.AsNoTracking().Where(b => batchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id);

        // A batch id that is not found, or that belongs to another product, rejects the bill.
        if (r.Lines.Any(l => l.BatchId is { } batchId
                && (!batches.TryGetValue(batchId, out var batch) || batch.ProductId != l.ProductId)))
            throw new PrilarexException("Selected batch is not of this item. Choose the batch again.");

        var pendingLines = new List<(Product Product, ProductUnit? Unit, decimal PriceFactor,
            decimal Price, decimal FreeQty, SaleLineRequest Line, decimal Tax, decimal Cess)>();

        var billItems = new List<BillLineInput>();

        foreach (var taken in r.Lines)
        {
            if (!products.TryGetValue(taken.ProductId, out var product))
                throw new PrilarexException("Item not found. Search the item again.");
            if (!product.Active)
                throw new PrilarexException($"{product.Name} is deactivated. Ask the owner to activate it in Item Master.");
            // The unit stays null, and the factor 1, when no unit is typed or the typed unit
            // matches the base unit ignoring case.
            ProductUnit? unit = null;
            if (taken.Unit is not null && !string.Equals(taken.Unit, product.BaseUnit, StringComparison.OrdinalIgnoreCase))
            {
                unit = product.Units.FirstOrDefault(x => string.Equals(x.Unit, taken.Unit, StringComparison.OrdinalIgnoreCase))
                       ?? throw new PrilarexException($"{product.Name} has no unit {taken.Unit}.");
            }

            var convert = unit?.Factor ?? 1m;
            // The decimal check runs on the base quantity, so 1.5 of a 12-factor unit (18 base
            // units) must survive rounding unchanged.
            if (Rounding.Quantity(taken.Qty * convert) != taken.Qty * convert)
                throw new PrilarexException("Quantity has too many decimals.", "Qty");
            if (taken.Qty <= 0)
                throw new PrilarexException("Quantity must be more than zero.", "Qty");
            // A non-loose item needs a whole base quantity: 0.5 of a 12-factor box is 6 and
            // passes, while 0.5 of the base unit fails.
            if (!product.IsLoose && taken.Qty * convert != decimal.Truncate(taken.Qty * convert))
                throw new PrilarexException($"{product.Name} is sold in whole {product.BaseUnit}. Enter a whole quantity.", "Qty");

            // A typed free quantity is refused outright when the policy turns it off; otherwise
            // FreeAtCounter may still refuse it.
            if (taken.TypedFreeQty != 0)
            {
                if (!policy.AskFreeQty)
                    throw new PrilarexException(FreeAtCounter.Off(product.Name), "Free");
                var refusal = FreeAtCounter.Refusal(product.Name, product.BaseUnit, product.IsLoose, convert, taken.TypedFreeQty);
                if (refusal is not null) throw new PrilarexException(refusal, "Free");
            }
            var master = MasterPrice(product, unit, convert, taken.BatchId is { } counterId
                    ? (batches.GetValueOrDefault(counterId)) : null, party?.RateLevel ?? PriceLevel.None);

            // A typed rate overrides the master price, but it is checked against the lot's MRP
            // only when a batch is also chosen.
            var price = taken.UnitPrice ?? master;
            if (taken.UnitPrice is decimal typed && taken.BatchId is { } lotId)
            {
                var above = MrpLots.AboveLotMrp(typed, batches.GetValueOrDefault(lotId), convert);
                if (above is not null) throw new PrilarexException(above, "Rate");
            }

            var scheme = schemes.FirstOrDefault(x => x.ProductId == product.Id);
            var (tax, cess) = RatesFor(product, taken, kept);
            // The first matching scheme applies only to lines sold in the base unit; an alternate
            // unit gets no scheme.
            var lineInput = new BillLineInput
            {
                Qty = taken.Qty, UnitPrice = price,
                ItemDiscountPercent = taken.DiscountPercent, ItemDiscountAmount = taken.DiscountAmount,
                TaxRatePercent = tax, CessRatePercent = cess,
                Scheme = scheme is null || unit is not null ? null : new BuyXGetY(scheme.BuyQty, scheme.FreeQty),
            };

            billItems.Add(lineInput);
            // The stored free quantity comes only from the scheme (0 without one), not from the
            // typed free quantity.
            pendingLines.Add((product, unit, convert, price,
                lineInput.Scheme?.FreeUnitsFor(taken.Qty) ?? 0m, taken, tax, cess));
        }

        BillResult result;
        // Calculator errors are rethrown as PrilarexException with the same message.
        try
        {
            result = BillCalculator.Compute(new BillInput
            {
                Lines = billItems, BillDiscountPercent = r.BillDiscountPercent,
                BillDiscountAmount = r.BillDiscountAmount, Regime = store.Regime, PriceMode = store.PriceMode, Supply = supply,
                RoundOffStep = policy.RoundOffStep,
            });
        }
        catch (BillingException e) { throw new PrilarexException(e.Message); }

        return (result, pendingLines);
    }

    /// <summary>Edit a posted sale: cancel it with a credit note, post the corrected one, and audit the change.</summary>
    async Task<(Document Doc, decimal Settled)> ReplaceSaleCoreAsync(
        PrilarexDb db, PostingScope scope, Session s, Document orig, SaleRequest r, string reason, User? approver,
        StorePolicy policy)
    {
        // Cancelling comes before posting, so the credit note exists before the corrected bill is
        // saved.
        var credit = await CancelCoreAsync(db, scope, s, orig.Id, reason, approver, "", null, true);

        // BusinessDate is cleared, and the original document is passed along with the corrected
        // request.
        var (doc, settled) = await PostSaleCoreAsync(db, scope, s, r with { BusinessDate = null }, null, orig);

        scope.Audit("document.modify", "Document", orig.Id,
            $"{orig.DocNo} -> {doc.DocNo} (credit note {credit.DocNo}) total {Inv.S(orig.Total)} -> {Inv.S(doc.Total)} by {s.UserName}");

        // A review entry is added when a non-manager acts without an approver and the larger total
        // is above the limit. For example, totals of 800 and 1200 against a limit of 1000 give
        // 1200 > 1000, so the change is flagged.
        if (!s.IsAtLeast(UserRole.Manager) && approver is null
            && Math.Max(orig.Total, doc.Total) > policy.CashierModifyLimit)
            scope.Audit(ReviewAction, "Document", doc.Id,
                $"{s.UserName} changed bill {orig.DocNo} (₹{Inv.Inr(orig.Total)}) into new bill {doc.DocNo} (₹{Inv.Inr(doc.Total)}) with credit note {credit.DocNo}. "
                + $"Above the cashier's Modify Bill limit of ₹{Inv.Inr(policy.CashierModifyLimit)}: saved, for the owner to review.");

        return (doc, settled);
    }
}
