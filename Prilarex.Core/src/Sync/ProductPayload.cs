using System.Text.Json;

namespace Prilarex.Core.Sync;

/// <summary>
/// Versioned, self-describing product payload for sync.
/// Every entity carries the full row (not a diff) so a lost message or a late
/// join is healed by the next event.
/// </summary>

public sealed record ProductPayload(
    Guid Id, string Sku, string Name, string? Category, string? Brand,
    string? Rack, string BaseUnit, bool IsLoose, decimal SalePrice, decimal Mrp,
    decimal LastPurchaseCost, decimal TaxRate, decimal CessRate, string? Hsn,
    decimal ReorderLevel, bool Active, long Version, DateTime UpdatedAt,
    IReadOnlyList<string> Barcodes, bool TrackBatches,
    IReadOnlyList<UnitPayload> Units,
    decimal DiscountPercent = 0m,
    // Optional central product master; null when it is not sent.
    ProductMasterPayload? Master = null);
