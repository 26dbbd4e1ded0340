namespace Prilarex.Data.Services;

/// <summary>
/// Building an item's barcodes and packs inside a save. A barcode is stamped with its
/// <c>StoreId</c>; a pack is not.
/// </summary>
internal static class ItemParts
{
    /// <summary>
    /// Only adds the barcode to the save; nothing reaches the database until the caller saves. Ids
    /// come from CreateVersion7, so they sort in the order they were made.
    /// </summary>
    public static Barcode AddBarcode(PrilarexDb db, Guid storeId, Guid productId, string code, string? unit = null) =>
        db.Barcodes.Add(new Barcode { Id = Guid.CreateVersion7(), StoreId = storeId, ProductId = productId, Code = code, Unit = unit }).Entity;

    /// <summary>
    /// Takes no StoreId: a pack belongs to the store through its item.
    /// </summary>
    public static ProductUnit AddPack(PrilarexDb db, Guid productId, string unit, decimal factor, decimal? salePrice) =>
        db.ProductUnits.Add(new ProductUnit { Id = Guid.CreateVersion7(), ProductId = productId, Unit = unit, Factor = factor, SalePrice = salePrice }).Entity;
}
