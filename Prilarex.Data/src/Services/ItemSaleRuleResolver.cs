namespace Prilarex.Data.Services;

/// <summary>The rule a sale line is billed under, read off its item: the item and the line
/// together, and whether the item keeps its stock in MRP lots.</summary>
public sealed record ItemSaleRule(Product Product, SaleLineRequest Line)
{
    /// <summary>An item that keeps stock apart by MRP sells out of its unnamed lots.</summary>
    public bool InLots => MrpLots.Kept(Product);

    /// <summary>The whole rule, as the line-level helpers take it.</summary>
    public (Product Product, SaleLineRequest Line, bool InLots) All => (Product, Line, InLots);
}

/// <summary>Resolves the rule each sale line of an item is billed under.</summary>
public static class ItemSaleRuleResolver
{
    /// <summary>The rule for one line of <paramref name="product"/>.</summary>
    public static ItemSaleRule Resolve(Product product, SaleLineRequest line) => new(product, line);
}
