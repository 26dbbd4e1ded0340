namespace Prilarex.Data.Services;

/// <summary>
/// The calendar side of the stock reports' sales history: which day a sale fell on.
/// </summary>
public static class SeasonalForecast
{
    /// <summary>The day a moment falls on, read in the clock the moment is already given in (the
    /// slow-moving report passes the shop's local time, so the day is the shop's day).</summary>
    public static DateOnly Day(DateTime at) => DateOnly.FromDateTime(at);
}
