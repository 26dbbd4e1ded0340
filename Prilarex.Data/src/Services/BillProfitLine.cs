namespace Prilarex.Data.Services;

// Wire shapes for the Profit view. Amounts are plain decimals.

/// <summary>
/// One stock line of a bill for the Profit view.
///
/// <c>Cost</c> is null when no cost is known for the line.
/// </summary>
public sealed record BillProfitLine(
    string Item,
    decimal Qty,
    string Unit,
    decimal SaleValue,
    decimal? Cost);
