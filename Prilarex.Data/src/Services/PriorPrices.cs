using System.Text.Json;
using System.Text.Json.Serialization;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>A purchase's own record of what the product's costs and price were BEFORE that purchase changed them,
/// and the product's version number right after it wrote those values: what a reversal needs that the product row
/// cannot answer. A reversal puts the prices back only while the product's version is still VersionAfter.</summary>
public sealed record PriorPrices(decimal SalePrice, decimal Mrp, decimal LastPurchaseCost, long VersionAfter,
    decimal? RateA = null, decimal? RateB = null, decimal? RateC = null)
{
    /// <summary>
    /// There is one storage key for each purchase; the Guid is written in its default "D" format.
    /// </summary>
    public static string Key(Guid purchaseId) => $"purchase.prices.{purchaseId}";

    /// Reads the stored map; a null read is an empty map.
    public static Dictionary<Guid, PriorPrices> Read(string json) => JsonSerializer.Deserialize<Dictionary<Guid, PriorPrices>>(json, Json.Options) ?? [];

    /// <summary>
    /// Any later save that changes the product's version makes this record stop applying, so newer
    /// prices are not overwritten.
    /// </summary>
    public bool Applies(Product p) => p.Version == VersionAfter;

    /// Restores the stored prices onto the product. A rate that was not stored is left where it is.
    public void PutBack(Product p)
    {
        p.SalePrice = SalePrice; p.Mrp = Mrp; p.LastPurchaseCost = LastPurchaseCost;
        // A null rate means that rate was not recorded, so the product's current value is kept.
        p.RateA = RateA ?? p.RateA; p.RateB = RateB ?? p.RateB; p.RateC = RateC ?? p.RateC;
    }
}
