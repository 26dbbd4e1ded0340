namespace Prilarex.Data;

/// <summary>A stock row as the picker sees it.</summary>
public sealed record LotRow(Guid Id, decimal Mrp, decimal Rate, decimal OnHand, DateOnly? MfgDate, DateOnly? Expiry, bool AtItemMrp);
