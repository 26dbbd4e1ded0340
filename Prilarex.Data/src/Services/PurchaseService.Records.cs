using Prilarex.Core;
using Microsoft.EntityFrameworkCore;
using Prilarex.Data.Services.Purchases;

namespace Prilarex.Data.Services;

/// <summary>Purchases and purchase returns.</summary>
public partial class PurchaseService : ServiceBase
{
    /// <summary>
    /// A typed purchase bill - the document and the totals the core figured from it,
    /// returned together.
    /// </summary>
    private sealed record PurchaseBill(BillResult Bill, PurchaseTotals Totals);

    /// <summary>
    /// The prices a product currently carries, taken once before a purchase re-prices it,
    /// with the MRPs of the lots listed for that product.
    /// </summary>
    private sealed record KeptPrices(decimal SalePrice, decimal Mrp, decimal RateA, decimal RateB, decimal RateC, IReadOnlySet<decimal> LineMrps)
    {
        /// <summary>The price sets one product ends a purchase at, in <c>(Mrp, SalePrice, RateA, RateB, RateC)</c>.</summary>
        public static (decimal? Mrp, decimal? Sale, decimal? RateA, decimal? RateB, decimal? RateC) Sets(PurchaseLineRequest l, KeptPrices? k, bool intoOlderLot)
            => IntoOlderLotOnly(l, k, intoOlderLot)
                ? default
                : (k is null || l.Mrp is { } m && !k.LineMrps.Contains(m) ? l.Mrp : k.Mrp, l.NewSalePrice ?? k?.SalePrice, l.NewRateA ?? k?.RateA, l.NewRateB ?? k?.RateB, l.NewRateC ?? k?.RateC);

        /// <summary>
        /// True when a line's stock goes into an older MRP lot but there are no kept prices,
        /// or the line names an MRP that is not one of the kept lots' MRPs. No prices are
        /// set for such a line.
        /// </summary>
        public static bool IntoOlderLotOnly(PurchaseLineRequest l, KeptPrices? k, bool intoOlderLot)
            => intoOlderLot && (k is null || l.Mrp is { } m && !k.LineMrps.Contains(m));
    }

    /// <summary>
    /// A product a supplier's bill item may be matched to - its id, its name, and whether
    /// it is active.
    /// </summary>
    private sealed record BillItem(Guid Id, string Name, bool Active);
}
