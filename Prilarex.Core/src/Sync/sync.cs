/*
 * Immutable records that carry unit, product-master and party values with value-based equality and
 * no behaviour of their own.
 */
namespace Prilarex.Core.Sync;

/// <summary>
/// SalePrice is nullable, so a unit can exist without a price.
/// </summary>
public sealed record UnitPayload(string Unit, decimal Factor, decimal? SalePrice);

public sealed record ProductMasterPayload(
    bool Discontinued,
    bool Hidden,
    string FastCode,
    string GstSupply,
    decimal RateA,
    decimal RateB,
    decimal RateC,
    bool BuyInPack,
    decimal DefaultSaleQty,
    string NegativeStock,
    decimal MaxQty,
    decimal ReorderQty,
    int ReorderDays,
    decimal MaxDiscountPercent,
    decimal MinMarginPercent,
    decimal PurchaseDiscountPercent);

/// <summary>
/// Trailing parameters have defaults, so callers may pass only the first ten values; RateLevel then
/// becomes "None" and the contact fields null.
/// </summary>
public sealed record PartyPayload(
    Guid Id,
    string Kind,
    string Name,
    string Phone,
    string Gstin,
    string StateCode,
    decimal CreditLimit,
    bool Active,
    long Version,
    DateTime UpdatedAt,
    string RegType = "",
    string Area = "",
    string Route = "",
    int CreditDays = 0,
    string RateLevel = "None",
    string? Address = null,
    string? Phone2 = null,
    string? Email = null);
