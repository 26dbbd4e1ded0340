using Prilarex.Core;

namespace Prilarex.Data.Services.Exports;

/// <summary>The check that keeps an exported Sales voucher from importing quietly wrong.</summary>
/// <remarks>
/// Tally recomputes a voucher's tax from the rate named on each line, so the tax we post per rate
/// must agree with what that rate implies on the taxable value.
/// </remarks>
public static class TallyGst
{
    public const string Cgst = "CGST", Sgst = "SGST", Igst = "IGST";

    public readonly record struct Line(decimal Rate, decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst);

    /// <summary>Heads per GST rate whose posted tax differs from the tax the rate implies.</summary>
    /// <remarks>
    /// Lines without a rate are skipped. Inter-state supplies are checked on IGST at the full rate;
    /// all others on CGST and SGST at half the rate each.
    /// </remarks>
    public static IReadOnlyList<Difference> Differences(IEnumerable<Line> lines, SupplyType supply)
    {
        var differences = new List<Difference>();

        void Compare(decimal rate, string head, decimal prilarex, decimal tally)
        {
            // Exact decimal equality, so any posted figure that differs from the rounded
            // expectation, even by a paisa, is reported.
            if (prilarex != tally) differences.Add(new Difference(rate, head, prilarex, tally));
        }

        // Grouping sums every line of one rate before rounding, so the comparison is per rate, not
        // per line; ordering by rate keeps the differences list stable.
        foreach (var bucket in lines.Where(l => l.Rate != 0).GroupBy(l => l.Rate).OrderBy(g => g.Key))
        {
            var taxable = bucket.Sum(l => l.Taxable);
            // Only Inter is checked on IGST; every other supply type falls to the CGST and SGST
            // branch.
            if (supply == SupplyType.InterState)
                Compare(bucket.Key, Igst, bucket.Sum(l => l.Igst), Rounding.Money(taxable * bucket.Key / 100m));
            else
            {
                // Both halves share one expected value. Example: taxable 1000.00 at rate 18 gives
                // 90.00 each for CGST and SGST.
                var expected = Rounding.Money(taxable * bucket.Key / 2m / 100m);
                Compare(bucket.Key, Cgst, bucket.Sum(l => l.Cgst), expected);
                Compare(bucket.Key, Sgst, bucket.Sum(l => l.Sgst), expected);
            }
        }
        return differences;
    }

    public sealed record Difference(decimal Rate, string Head, decimal Prilarex, decimal Tally);
}
