using System;

namespace Prilarex.Presentation;

/// <summary>
/// One selectable MRP choice: a product's batch with its on-hand stock,
/// unit, MRP, sale price and optional batch number and expiry.
/// </summary>
public sealed record MrpChoice(string Name, decimal OnHand, string Unit,
    decimal Mrp, decimal SalePrice, string? BatchNo, DateOnly? Expiry);
