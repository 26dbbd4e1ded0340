namespace Prilarex.Data.Services;

/// <summary>
/// Each line holds the product with its quantity in base units, its free units and the rate it is billed at.
/// </summary>
public sealed record SalePreview(
  Prilarex.Core.BillResult Bill,
  IReadOnlyList<(Product Product, decimal Qty, decimal FreeQty, decimal Rate)> Lines,
  decimal PointsValue);
