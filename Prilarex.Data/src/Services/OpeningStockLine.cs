namespace Prilarex.Data.Services;

/// <summary>
/// One opening-stock item. Opening stock lines carry per-batch Qty + UnitCost and the
/// same MRP/Expiry fields purchase receipt uses.
///
/// The value of a batch = Qty x UnitCost; a batch that's already expired as-of the OB date is
/// still recorded (the ledger should balance to the rupee). The opening stock entry
/// doesn't need to be pre-filtered by the caller - it's the clerk's inventory on the day they
/// switched to Prilarex, dates and all.
/// </summary>
public sealed record OpeningStockLine(
    Guid ProductId,
    decimal Qty,
    decimal UnitCost,
    string BatchNo = "",
    DateOnly? Expiry = null,
    decimal? Mrp = null,
    DateOnly? MfgDate = null,
    decimal? SalePrice = null);
