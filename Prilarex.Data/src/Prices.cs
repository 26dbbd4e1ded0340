namespace Prilarex.Data;

using Prilarex.Core;

/// <summary>Price-level rates (Custom 3.8). Resolved once at bill entry: a bill line copies its rate
/// and discount, so changing the assignment later never rewrites an old bill.</summary>
public static class Prices
{
    /// <summary>The rate for one price level: levels A-C take their own column; any other level is 0
    /// (retail).</summary>
    public static decimal LevelRate(PriceLevel level, decimal rateA, decimal rateB, decimal rateC) => level switch
    {
        PriceLevel.A => rateA,
        PriceLevel.B => rateB,
        PriceLevel.C => rateC,
        _ => 0m,
    };

    /// <summary>"Rate-A" etc. for a price level; "" for retail.</summary>
    public static string Name(PriceLevel level) => level == PriceLevel.None ? "" : $"Rate-{level}";

    /// <summary>The unit price a bill line starts from: a pack's own price wins, then the level rate
    /// times the factor, then a loose batch's price, else the sale price times the factor.</summary>
    public static decimal Master(decimal salePrice, decimal levelRate, decimal factor, decimal? packPrice, bool isPack, decimal batchPrice)
    {
        // A pack's own price is used as stored and is not rounded or multiplied by the factor.
        if (packPrice is { } pack) return pack;
        // Example: a level rate of 42 with a factor of 5 starts the line at 210, rounded as a unit
        // price.
        if (levelRate > 0) return Rounding.UnitPrice(levelRate * factor);
        // A batch price applies to loose sale only; a pack with no own price falls through to the
        // sale price.
        if (batchPrice > 0 && !isPack) return batchPrice;
        return Rounding.UnitPrice(salePrice * factor);
    }
}
