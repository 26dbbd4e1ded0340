namespace Prilarex.Core;

/// <summary>A product's stock on hand and what it is worth, as the costing rules see it.</summary>
public readonly record struct StockPosition(decimal Qty, decimal Value)
{
    /// <summary>The running average unit cost; null when there is no quantity to average over.</summary>
    public decimal? Average => Qty == 0m ? null : Rounding.UnitPrice(Value / Qty);
}
