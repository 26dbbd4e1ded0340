namespace Prilarex.Data.Services;

/// <summary>One result row of a barcode / SKU search (stock screen + POS).</summary>
public sealed record ProductHit(Guid Id, string Sku, string Name, string Unit, decimal SalePrice, decimal Mrp, decimal OnHand, string Rack, string ScannedUnit);
