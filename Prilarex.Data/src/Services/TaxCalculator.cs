namespace Prilarex.Data.Services;

/// <summary>Line-level steps a sale line goes through before it is priced and taxed.</summary>
public static class TaxCalculator
{
    /// <summary>
    /// A line with no batch of an item kept in MRP lots is put on the lot it would start on at the
    /// counter (<see cref="MrpLots.Default"/>), so its stock, MRP and rate come from that lot.
    /// Any other line comes back as it was.
    /// </summary>
    /// <param name="rule">The line's rule, from <see cref="ItemSaleRuleResolver"/>.</param>
    /// <param name="lots">The unnamed lots of the items on the bill, by item id.</param>
    public static SaleLineRequest WithDistributionBatch(
        (Product Product, SaleLineRequest Line, bool InLots) rule, IReadOnlyDictionary<Guid, List<Batch>> lots)
    {
        if (rule.Line.BatchId is not null || !rule.InLots) return rule.Line;
        return lots.TryGetValue(rule.Product.Id, out var mine) && MrpLots.Default(mine, rule.Product.Mrp) is { } lot
            ? rule.Line with { BatchId = lot.Id }
            : rule.Line;
    }
}
