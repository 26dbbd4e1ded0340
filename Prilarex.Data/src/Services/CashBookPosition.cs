namespace Prilarex.Data.Services;

/// <summary>
/// Opening and current balance of one cash book on a date.
/// </summary>
public sealed record CashBookPosition(string Account, DateOnly Date, decimal Opening, decimal Current);
