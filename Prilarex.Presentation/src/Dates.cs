using System.Globalization;
using Prilarex.Data;

namespace Prilarex.Presentation;

/// <summary>How dates are typed and shown — dd-mm-yyyy. <see cref="TryParse"/> reads what is typed into a text box; a bare day and month take the year of the given today.</summary>
public static class Dates
{
    /// <summary>The day-and-month forms, read as a date of today's year.</summary>
    private static readonly string[] DayMonth = ["dd-MM", "d-M", "dd/MM", "d/M"];

    /// <summary>The full forms, the year in four or two digits, with <c>-</c>, <c>/</c>, <c>.</c> or nothing between the parts.</summary>
    private static readonly string[] Full = ["dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "ddMMyyyy", "ddMMyy", "dd-MM-yy", "d-M-yy", "dd/MM/yy"];

    /// <summary>Reads a date out of a box's text.</summary>
    public delegate bool Reader(string text, out DateOnly d);

    /// <summary>Whether <paramref name="s"/> names a date, and which, in <paramref name="d"/>.</summary>
    public static bool TryParse(string s, DateOnly today, out DateOnly d)
    {
        // Leading and trailing blanks are dropped first, since every accepted form is read
        // exactly.
        string t = s.Trim();
        // The full forms are tried before the day-and-month ones, so "05-03-2024" keeps its own
        // year rather than today's.
        if (DateOnly.TryParseExact(t, Full, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
        {
            return true;
        }

        // A day and month alone take today's year.
        return DateOnly.TryParseExact(t, DayMonth, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly dayMonth)
            && (d = new DateOnly(today.Year, dayMonth.Month, dayMonth.Day)) is var _;
    }

    /// <summary>The date a box holds, for saving; throws when the text names no date.</summary>
    public static DateOnly ForSaving(string text, DateOnly today) => ForSaving(text, (string t, out DateOnly d) => TryParse(t, today, out d));

    /// <inheritdoc cref="ForSaving(string, DateOnly)"/>
    public static DateOnly ForSaving(string text, Reader read)
    {
        // The default date (01-01-0001) counts as not understood, so a reader that reports success
        // with an empty date still fails here.
        if (!read(text, out DateOnly d) || d == default)
        {
            // The second argument names the field the message belongs to.
            throw new PrilarexException("Date not understood. Type it as dd-mm-yyyy.", "Date");
        }

        return d;
    }

    /// <summary>A date as dd-mm-yyyy.</summary>
    public static string Show(DateOnly d) => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
}
