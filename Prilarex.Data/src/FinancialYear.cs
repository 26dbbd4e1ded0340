namespace Prilarex.Data;

/// <summary>Financial year logic: by default the FY runs April-March.</summary>
public static class FinancialYear
{
    /// <summary>FY string for a date: e.g. 2026-04-15 -> "2026-27", 2026-02-10 -> "2025-26".</summary>
    public static string For(DateOnly d, int startMonth = 4)
    {
        // Dates before the start month belong to the year that began the previous calendar year; a
        // start month of 1 makes the FY the calendar year.
        int y = d.Month >= startMonth ? d.Year : d.Year - 1;
        // The second part keeps two digits: 2099 gives "2099-00".
        return $"{y}-{(y + 1) % 100:D2}";
    }

    /// <summary>Today's date in the given time zone.</summary>
    public static DateOnly Today(IClock clock, string tz) => ShopTime.Today(clock, tz);
}
