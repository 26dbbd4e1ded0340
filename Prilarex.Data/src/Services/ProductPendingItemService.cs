namespace Prilarex.Data.Services;

/// <summary>
/// Items still waiting to be finished in the item master: an item saved with neither a sale price nor
/// an MRP cannot yet be sold at a price, so the stock reports mark it beside its name.
/// </summary>
public static class ProductPendingItemService
{
    /// <summary>The words the reports put beside a pending item's name and in its row note.</summary>
    public const string Marker = "(price pending)";

    extension(Product p)
    {
        /// <summary>Whether the item is still pending: no sale price and no MRP entered yet.</summary>
        public bool PendingItem => p.SalePrice == 0 && p.Mrp == 0;
    }
}
