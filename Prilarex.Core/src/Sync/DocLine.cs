namespace Prilarex.Core.Sync;

/// <summary>One invoice/return line — the shared billing line shape. 30 fields; the sales and
/// return write paths read this identical object. Schematized in C#/JSON Schema/TS; the four optional
/// trailing fields (<c>hsn</c>, <c>discount_percent</c>, <c>cess_rate</c>, <c>price_overridden</c>) default
/// to null and are OMITTED from the canonical bytes when null — so adding them to a
/// type whose <c>doc_checksum</c> is already established changes no existing checksums. Later fields:
/// <c>typed_free_qty</c> — separate free-qty mirror for camera-lane free
/// adjacency; <c>discount2_percent</c> — second percent slab (composite discount); <c>mfg_date</c> —
/// per-line billed-batch manufacture date.</summary>
public sealed record DocLine(
    Guid Id, int LineNo,
    Guid ProductId, string ProductName,
    Guid? BatchId, string? BatchNo, DateOnly? Expiry, string Unit, decimal UnitFactor,
    decimal Qty, decimal FreeQty, decimal BaseQty,
    decimal UnitPrice, decimal Mrp,
    decimal ItemDiscount, decimal SchemeDiscount, decimal BillDiscount,
    decimal Gross, decimal Taxable,
    decimal TaxRate, decimal Cgst, decimal Sgst, decimal Igst, decimal Cess,
    decimal LineTotal, decimal UnitCost, decimal CostAmount,
    Guid? OriginalLineId, string Disposition, string Reason,
    string? Hsn = null, decimal? DiscountPercent = null, decimal? CessRate = null, bool? PriceOverridden = null,
    decimal TypedFreeQty = 0m, decimal Discount2Percent = 0m, DateOnly? MfgDate = null);
