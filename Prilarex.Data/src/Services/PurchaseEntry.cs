using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// A price field on a line of the purchase screen, with the item's maximum
/// retail price it is checked against.
/// </summary>
public sealed record ItemPriceProblem(
    int Line, string Item, string Label, string Field,
    decimal Value, decimal Mrp, string? Words)
{
    /// <summary>Whether the value is above the MRP.</summary>
    public bool AboveMrp => ItemRules.AboveMrp(Value, Mrp);
}

/// <summary>
/// A supplier's return bill as the purchase screen holds it: its lines and
/// its totals.
/// </summary>
public sealed record ReturnBill(
    IReadOnlyList<DocumentLine> Lines, PurchaseTotals Totals);
