namespace Prilarex.Data;

using Prilarex.Core;

/// <summary>What a bill line carries as its price facts, worked from the item and the lot it is
/// sold from, so the counter screen and the posted line agree.</summary>
public static class LinePrice
{
    /// <summary>The MRP a line shows in its own unit: the lot's MRP when the line is sold from a
    /// lot that has one, else the item's, times the unit factor and rounded as a unit price.</summary>
    /// <param name="itemMrp">The item's MRP per base unit.</param>
    /// <param name="factor">Base units in one of the line's units.</param>
    /// <param name="lotMrp">The chosen lot's MRP per base unit, or null when no lot is chosen.</param>
    public static decimal Mrp(decimal itemMrp, decimal factor, decimal? lotMrp) =>
        // A lot stocked without an MRP of its own (0) leaves the item's MRP on the line.
        Rounding.UnitPrice((lotMrp is > 0m and var lot ? lot : itemMrp) * factor);
}
