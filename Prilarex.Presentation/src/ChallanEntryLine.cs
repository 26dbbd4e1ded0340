using Prilarex.Core;

namespace Prilarex.Presentation;

/// <summary>
/// One line in the challan picker: product, units, quantity, rate, optional unit price,
/// line discount and optional batch. The Amount recomputes from qty × rate.
/// </summary>
public sealed record ChallanEntryLine(
    Guid    ProductId,
    string  Name,
    string  Unit,
    string  SaleUnit,
    decimal Qty,
    decimal Rate,
    decimal? UnitPrice,
    decimal DiscountPercent,
    Guid?   BatchId = null)
{
    /// <summary>Net = qty × rate − line discount.</summary>
    public decimal Amount => Rounding.Money(Qty * Rate) - Rounding.Money(Rounding.Money(Qty * Rate) * DiscountPercent / 100m);
}
