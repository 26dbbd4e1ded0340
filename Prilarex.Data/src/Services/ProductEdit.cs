namespace Prilarex.Data.Services;

/// <summary>
/// Full edit payload for a product. Barcodes are provided via the set API (replaced
/// wholesale). ExpectedVersion gates concurrent edits (optimistic concurrency).
/// </summary>
public sealed record ProductEdit
{
    /// <summary>
    /// Null means create; a value means update of that product.
    /// </summary>
    public Guid? Id { get; init; }  // null on create.
    public required string Name { get; init; }
    public string Sku { get; init; } = "";
    public string Category { get; init; } = "";
    public string Brand { get; init; } = "";
    public string Rack { get; init; } = "";
    public string BaseUnit { get; init; } = "PCS";
    public bool IsLoose { get; init; }
    public decimal SalePrice { get; init; }
    public decimal Mrp { get; init; }
    public decimal PurchaseCost { get; init; }
    public decimal TaxRate { get; init; }
    public decimal CessRate { get; init; }
    public decimal DiscountPercent { get; init; }
    public string Hsn { get; init; } = "";
    public decimal ReorderLevel { get; init; }
    public bool TrackBatches { get; init; }
    public bool Active { get; init; } = true;
    /// <summary>
    /// Replaces the whole barcode set, so an empty list removes every barcode.
    /// </summary>
    public IReadOnlyList<string> Barcodes { get; init; } = [];
    /// <summary>
    /// Factor is the number of base units in one pack; a null Price leaves that pack without its
    /// own price.
    /// </summary>
    public IReadOnlyList<(string Name, decimal Factor, decimal? Price)> Units { get; init; } = [];
    // Per-pack barcodes accompany Units: (UnitName, Barcode) for each unit-row barcode.
    public IReadOnlyList<(string UnitName, string Barcode)>? PackBarcodes { get; init; }
    /// <summary>
    /// Compared with the stored product's version so an edit made against stale data is rejected
    /// rather than silently overwriting a newer change; null skips that check.
    /// </summary>
    public long? ExpectedVersion { get; init; }
    public Approval? Approval { get; init; }

    // --- Lifecycle (discontinue / hide) + the item card's extra fields (all optional;
    //     null = leave unchanged) ---
    public bool? Discontinued { get; init; }
    public bool? Hidden { get; init; }
    public string? FastCode { get; init; }
    public GstSupply? GstSupply { get; init; }
    public decimal? RateA { get; init; }       // optional named price tiers
    public decimal? RateB { get; init; }
    public decimal? RateC { get; init; }
    public bool? BuyInPack { get; init; }
    public decimal? DefaultSaleQty { get; init; }
    public NegativeStock? NegativeStock { get; init; }
    public decimal? MaxQty { get; init; }
    public decimal? ReorderQty { get; init; }
    public int? ReorderDays { get; init; }
    public decimal? MaxDiscountPercent { get; init; }
    public decimal? MinMarginPercent { get; init; }
    public decimal? PurchaseDiscountPercent { get; init; }
}
