namespace Prilarex.Data.Services;

/// <summary>
/// A fully-denormalized product row folded out of SQLite into the in-memory index — every field
/// <see cref="ProductIndexService.Search"/>, the label/price-list prints and the dual-screen
/// "currently selling" card need, so none of those hit the DB.
/// </summary>
/// <remarks>A positional <c>record</c>, not <c>init</c> properties: the constructor is the single
/// place every new field is forced to appear, because a row missing one used to surface much later
/// as a silently blank label in the print preview, with nothing pointing back here.</remarks>
public sealed record IndexedProduct(
    Guid Id, string Sku, string Name, string NameLower, string Unit, bool IsLoose,
    decimal SalePrice, decimal Mrp, decimal TaxRate, decimal OnHand, string Rack,
    bool TrackBatches,
    // (UnitName, QtyPerBase, Mrp|null) — preloaded so no DB hit during scans; the Mrp slot is what
    // lets a carton/crate row in the sale grid show that unit's own printed MRP instead of the piece's.
    IReadOnlyList<(string UnitName, decimal QtyPerBase, decimal? Mrp)> Units,
    string Brand, string Category,
    decimal DiscountPercent = 0,
    decimal CessRate = 0,
    bool Discontinued = false,
    bool Hidden = false,
    string FastCode = "",
    decimal RateA = 0, decimal RateB = 0, decimal RateC = 0,
    bool BuyInPack = false,
    decimal DefaultSaleQty = 0,
    // What selling this item with no stock on the shelf is allowed to do — see NegativeStock.
    // Defaults to Shop (the DB's own default) so callers that don't thread the column through yet
    // keep behaving exactly as the guardrail did before this was wired in.
    NegativeStock NegativeStock = NegativeStock.Shop,
    // Per-product cap on the bill-level discount, in percent.
    decimal MaxDiscountPercent = 0,
    decimal PurchaseDiscountPercent = 0,
    // Buy-X-get-Y schemes (see ProductScheme). Date-windowed, so this snapshot is taken at
    // index-load time.
    IReadOnlyList<ProductScheme>? Schemes = null,
    // True when any unit of this product has a MinMarginPercent floor configured — so the
    // per-keystroke margin ratio (CalculateMarginRatio) can skip itself entirely for the 99%
    // of products none of whose units carry a floor at all. Defaults to false so callers that
    // build a row without threading unit data through (label-print lookups etc.) keep working.
    bool HasMinMargin = false
)
{
    /// <summary>"Discontinued" wins over "Hidden": both are the same disable flag, just the two
    /// different reasons it gets set (see <c>ProductRepository.SetDisabledAsync</c>).</summary>
    public string StatusText => Discontinued ? "Discontinued" : Hidden ? "Hidden" : "";

    /// <summary>
    /// Replaces the record's built-in ToString, which would list every positional field, including
    /// the Units and Schemes lists. Any place that formats a row, such as string interpolation,
    /// logging or a list control with no display member set, shows just the product name instead.
    /// Only this text changes: equality and hashing still cover every field.
    /// </summary>
    public override string ToString() => Name;
};
