namespace Prilarex.Data.Services;

/// <summary>
/// The figures of one business day's close.
/// </summary>
public sealed record DayCloseSummary(
    DateOnly Date,
    decimal OpeningCash,
    decimal ExpectedCash,
    IReadOnlyDictionary<string, decimal> Tenders,
    int Bills,
    int Returns,
    decimal Sales,
    decimal ReturnsTotal,
    decimal CashExpenses,
    decimal CashReceipts,
    decimal CashPayments,
    bool AlreadyClosed,
    int ModifiedBills = 0,
    decimal? CountedCash = null,
    decimal? CashDifference = null);
