using Prilarex.Data;

namespace Prilarex.Presentation;

/// <summary>
/// A ledger book: its code and the date range it covers.
/// </summary>
public sealed record LedgerBook(string Code, DateOnly From, DateOnly To);
