using Prilarex.Data;

namespace Prilarex.Presentation;

/// <summary>
/// A books year: the first and the last day it covers.
/// </summary>
public sealed record BooksYear(DateOnly From, DateOnly To)
{
    /// <summary>
    /// The name is derived from From's own month, so a year with a non-April start is named by that
    /// start.
    /// </summary>
    public string Name => FinancialYear.For(From, From.Month);

    /// <summary>The books year a day falls in; a start month outside 1–12 means April.</summary>
    public static BooksYear Of(DateOnly day, int startMonth = 4)
    {
        // A start month outside 1–12 falls back to April rather than throwing.
        var month = startMonth is >= 1 and <= 12 ? startMonth : 4;
        // A day before the start month belongs to the year begun the previous calendar year: with
        // an April start, 15-02-2025 falls in 01-04-2024 to 31-03-2025.
        var start = new DateOnly(day.Month >= month ? day.Year : day.Year - 1, month, 1);
        return new BooksYear(start, start.AddYears(1).AddDays(-1));
    }

    public bool Contains(DateOnly d) => d >= From && d <= To;

    /// <summary>
    /// The years from the one holding <paramref name="first"/> (or today, when
    /// that is later or missing) up to today's, oldest first, at most 100.
    /// </summary>
    public static IReadOnlyList<BooksYear> Span(DateOnly? first, DateOnly today, int startMonth = 4)
    {
        var current = Of(today, startMonth);
        var years = new List<BooksYear>();
        // A first day that is missing, or not earlier than today, starts the list at today's year,
        // so the result always has at least one entry.
        var year = Of(first is { } start && start < today ? start : today, startMonth);
        // The cap of 100 keeps a very old first day from producing an unbounded list.
        while (year.From <= current.From && years.Count < 100)
        {
            years.Add(year);
            year = Of(year.From.AddYears(1), startMonth);
        }
        return years;
    }
}

/// <summary>
/// One company row in the Companies register.
/// </summary>
public sealed record CompanyRow(string Code, string Name, CompanyKind Kind, BooksYear Year,
    bool InUse, Guid? CompanyId = null, string Note = "")
{
    /// <summary>
    /// Dates are written as dd-MM-yyyy with the invariant culture, so the text does not change with
    /// the machine's regional settings.
    /// </summary>
    public string From => Year?.From.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "";
    public string To => Year?.To.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "";
}

/// <summary>
/// What was chosen on the Companies register; <see cref="None"/> when nothing was.
/// </summary>
public sealed record CompanyChoice(CompanyAction Action, string? Screen = null, BooksYear? Year = null, Guid? CompanyId = null)
{
    public static readonly CompanyChoice None = new(CompanyAction.None);
}
