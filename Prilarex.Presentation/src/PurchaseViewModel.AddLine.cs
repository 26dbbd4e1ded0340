using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Services.Purchases;

namespace Prilarex.Presentation;

/// <summary>The purchase window: a supplier bill and its lines.</summary>
public sealed partial class PurchaseViewModel : ObservableObject
{
    /// <summary>One bill's worth of typed values: the header fields and the rows.</summary>
    /// <param name="RatesIncludeGst">Rates in this bill carry GST (captured at draft time).</param>
    /// <param name="BillDiscount">The bill's discount (rupees), when keyed across the bill's tiles.</param>
    /// <param name="BillTax">The figures typed on the bill's tax box, carried with the draft.</param>
    public sealed record Draft(
        string Date, Guid? SupplierId, string SupplierText, string BillNo,
        string BillDate, string Freight, string PaidNow, string Key, List<DraftLine> Lines,
        bool RatesIncludeGst = false, decimal BillDiscount = 0m, TaxFigures? BillTax = null);

    /// <summary>
    /// Adds a row for the product, priced at its last purchase cost (per pack when it is
    /// bought in packs) and seeded from the chosen batch when there is one.
    /// </summary>
    private async Task AddLineAsync(IndexedProduct p, MrpChoice? batch)
    {
        // The indexed entry supplies names, units and rates even when the catalog lookup returns
        // null; only the last cost and the A/B/C rates depend on the fetched product.
        var product = await _catalog.GetProductAsync(p.Id);
        // The first listed unit is taken as the pack; without pack buying, or with no units, the
        // row stays in the base unit.
        var pack = p.BuyInPack && p.Units.Count > 0 ? p.Units[0] : default;
        // A default tuple has a null unit name, so the multiplier falls back to 1 and the rate
        // stays per base unit.
        var perPack = pack.Item1 is null ? 1m : pack.Item2;
        // Example: last cost 10, pack of 12, GST 18% with GST-inclusive rates gives 10 × 12 × 1.18
        // = 141.60 per pack.
        var line = new PurchaseLine
        {
            ProductId = p.Id,
            Name = p.Name,
            BaseUnit = p.Unit,
            Packs = p.Units,
            TrackBatches = p.TrackBatches,
            Unit = pack.Item1 ?? p.Unit,
            Gst = p.TaxRate,
            CessRate = p.CessRate,
            Mrp = batch?.Mrp ?? p.Mrp,
            SaleRate = batch?.SalePrice ?? p.SalePrice,
            OriginalSaleRate = batch?.SalePrice ?? p.SalePrice,
            Batch = batch?.BatchNo ?? "",
            Expiry = batch?.Expiry is { } expiry ? Dates.Show(expiry) : "",
            Rate = Rounding.UnitPrice((product?.LastPurchaseCost ?? 0m) * perPack * (RatesIncludeGst ? 1m + p.TaxRate / 100m : 1m)),
            RateIncludesGst = RatesIncludeGst,
            Disc = p.PurchaseDiscountPercent,
            ItemLevels = product is null ? (p.RateA, p.RateB, p.RateC) : (product.RateA, product.RateB, product.RateC),
            LastCost = product?.LastPurchaseCost ?? 0m,
        };
        Lines.Add(line);
        // Each row edit triggers Notify, so totals recalculate after any field changes.
        line.PropertyChanged += (_, _) => Notify();
        // The new row becomes the selection before editing starts on its first field.
        Row = Lines.Count - 1;
        StartCell(LineFields(line)[0]);
        Status = $"{p.Name}: last rate ₹{line.Rate:0.00}/{line.Unit}, MRP ₹{line.Mrp:0.00}, stock {p.OnHand:0.###}."
            + (batch is null ? "" : " Adds to batch " + batch.BatchNo + ".");
        await ShowHistoryAsync();
    }
}
