using System.Globalization;

namespace Prilarex.Core;

/// <summary>Conversion between decimal and a fixed-scale integer, enforcing exactness at every boundary.</summary>
public static class Scaled
{
    private static readonly decimal[] Pow10 = [1m, 10m, 100m, 1000m, 10000m, 100000m, 1000000m];

    /// <summary>
    /// Converts to a fixed-scale integer, raising a business error if the supplied value has more
    /// precision than the scale permits; higher precision is never silently rounded.
    /// </summary>
    public static long ToLong(decimal value, int scale)
    {
        var shifted = value * Pow10[scale];
        // Any digit beyond the scale leaves a fractional part after shifting, so 1.005 at scale 2
        // throws instead of rounding.
        if (shifted != decimal.Truncate(shifted))
            throw new PrecisionException($"Value {value.ToString(CultureInfo.InvariantCulture)} has more than {scale} decimal places.");
        // The check runs on the decimal before the cast, so an out-of-range value reports
        // overflow.
        if (shifted > long.MaxValue || shifted < long.MinValue)
            throw new OverflowException($"Value {value} overflows scaled storage.");
        return (long)shifted;
    }

    public static decimal FromLong(long value, int scale) => (decimal)value / Pow10[scale];

    /// <summary>Rounds to the scale, then round-trips the value through the scaled form.</summary>
    public static decimal Normalize(decimal value, int scale) => FromLong(ToLong(Math.Round(value, scale, MidpointRounding.AwayFromZero), scale), scale);
}

/// <summary>A value has more decimal places than its scale.</summary>
public sealed class PrecisionException(string message) : Exception(message);

public static class Rounding
{
    public static decimal Money(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    public static decimal UnitPrice(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);
    public static decimal Quantity(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Adjustment that moves a total to the nearest multiple of step, in money.
    /// Returned positive means the total increases by that amount; negative reduces it. A zero step disables the feature.
    /// </summary>
    public static decimal RoundOff(decimal total, decimal step) =>
        step <= 0m ? 0m : Money(Math.Round(total / step, 0, MidpointRounding.AwayFromZero) * step - total);

    /// <summary>
    /// Largest-remainder allocation of <paramref name="total"/> units of money across weights.
    /// The pieces sum to the total exactly.
    /// </summary>
    public static decimal[] Allocate(decimal total, IReadOnlyList<decimal> weights)
    {
        var result = new decimal[weights.Count];
        var weightSum = weights.Sum();
        if (total == 0m || weightSum == 0m) return result;

        // Money works in whole paise: 10.00 becomes 1000, and the sign is set aside so flooring
        // always runs toward zero.
        var totalPaise = Scaled.ToLong(Money(total), 2);
        var sign = Math.Sign(totalPaise);
        var paise = Math.Abs(totalPaise);

        var floors = new long[weights.Count];
        var remainders = new decimal[weights.Count];
        long distributed = 0;
        for (int i = 0; i < weights.Count; i++)
        {
            // Example: 100 paise at weights 1, 1, 1 gives shares of 33.33 each, floors of 33, and
            // one paisa left over.
            var share = paise * weights[i] / weightSum;
            floors[i] = (long)decimal.Floor(share);
            remainders[i] = share - floors[i];
            distributed += floors[i];
        }

        var left = paise - distributed;
        // The leftover paise go to the largest remainders, ties to the earlier index, so the same
        // inputs always split the same way.
        foreach (var i in Enumerable.Range(0, weights.Count).OrderByDescending(i => remainders[i]).ThenBy(i => i))
        {
            if (left <= 0) break;
            // A zero weight never receives a paisa, even when its remainder ties with the others.
            if (weights[i] == 0m) continue;
            floors[i]++; left--;
        }

        for (int i = 0; i < result.Length; i++)
            result[i] = Scaled.FromLong(sign * floors[i], 2);
        return result;
    }
}

/// <summary>Culture-pinned conversions.</summary>
public static class Inv
{
    /// <summary>Invariant-culture text of a decimal.</summary>
    public static string S(decimal d) => d.ToString(CultureInfo.InvariantCulture);

    /// <summary>Inverse of <see cref="S"/>.</summary>
    public static decimal D(string s) => decimal.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture);

    /// <summary>Indian grouping: 12,34,567.89.</summary>
    public static string Inr(decimal d) => d.ToString("#,##,##0.00", CultureInfo.GetCultureInfo("en-IN"));
}
