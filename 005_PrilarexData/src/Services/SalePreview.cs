namespace Prilarex.Data.Services;

/// <summary>
/// Each line holds the product with its quantity, line amount and tax.
/// </summary>
public sealed record SalePreview(
  Prilarex.Core.BillResult Bill,
  IReadOnlyList<(Product product, decimal qty, decimal line, decimal tax)> Lines,
  decimal PointsValue);
