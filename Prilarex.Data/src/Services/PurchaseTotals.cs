namespace Prilarex.Data.Services;

/// <summary>
/// Result of applying round-off to a purchase bill. Pure data.
/// </summary>
public sealed record PurchaseTotals(
    decimal BeforeRoundOff,
    decimal RoundOff,
    decimal Total);
