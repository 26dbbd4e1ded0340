namespace Prilarex.Core;

/// <summary>Buy X Get Y — buy BuyQty, get FreeQty free (units).</summary>
public sealed record BuyXGetY(decimal BuyQty, decimal FreeQty)
{
    /// <summary>Free units carried by <paramref name="qty"/> — FreeQty for every whole
    /// block of BuyQty + FreeQty units. Zero when the scheme or quantity can
    /// carry no free goods. Exact decimal math, never floating point.</summary>
    public decimal FreeUnitsFor(decimal qty)
    {
        // Also guarantees a positive divisor below.
        if (BuyQty <= 0 || FreeQty <= 0 || qty <= 0)
            return 0m;
        // E.g. buy 2 get 1, qty 7: floor(7 / 3) = 2 blocks, so 2 free units.
        return decimal.Floor(qty / (BuyQty + FreeQty)) * FreeQty;
    }
}
