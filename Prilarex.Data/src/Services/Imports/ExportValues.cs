using System.Globalization;
using System.Text.RegularExpressions;

namespace Prilarex.Data.Services.Imports;

/// <summary>
/// How a cell of an exported report is read: a heading brought to the plain spelling the specs' aliases are
/// written in, and a value turned into the text, figure or date its column holds. A sheet gives a cell as
/// text, a number, a date or nothing; a report printed as text spells its figures the way a shop writes
/// them (1,23,456.50, (200), 1,500.00 Dr, 18%), so both are read alike here.
/// </summary>
public static class ExportValues
{
    /// <summary>
    /// A Dr or Cr written at either end of an amount: the side the figure is on, in the report's own words.
    /// </summary>
    public static readonly Regex DrCr = new(@"^\s*(?:dr|cr)\b\.?|\b(?:dr|cr)\.?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A GSTIN inside a line of text, read from the text upper-cased: two digits of the state, the PAN, the
    /// entity digit, Z and the check character. Group 1 is the GSTIN; the caller still checks its digit.
    /// </summary>
    public static readonly Regex GstinInText = new(@"\b([0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][0-9A-Z]Z[0-9A-Z])\b", RegexOptions.CultureInvariant);

    /// <summary>A date written year first, the way a program prints one: 2024-04-01.</summary>
    public static readonly Regex IsoDate = new(@"\b[0-9]{4}-[0-9]{2}-[0-9]{2}\b", RegexOptions.CultureInvariant);

    /// <summary>
    /// A date written day first, the way an Indian report prints one: 01-04-2024, 1/4/24, 1-Apr-2024,
    /// 01.04.2024 or 1 April 2024.
    /// </summary>
    public static readonly Regex DateText = new(
        @"\b[0-9]{1,2}[-/.](?:[0-9]{1,2}|[A-Za-z]{3,9})[-/.](?:[0-9]{4}|[0-9]{2})\b|\b[0-9]{1,2}\s+[A-Za-z]{3,9},?\s+[0-9]{4}\b",
        RegexOptions.CultureInvariant);

    // A text that is a percent and nothing else: "18%", "12.5 %".
    private static readonly Regex WholePercent = new(@"^\s*([+-]?[0-9]+(?:\.[0-9]+)?)\s*%\s*$", RegexOptions.CultureInvariant);

    // Everything a heading may carry besides letters and digits: spaces, dots, slashes, brackets, %.
    private static readonly Regex NotLetterOrDigit = new("[^a-z0-9]", RegexOptions.CultureInvariant);

    // The day-first layouts the DateText pattern finds, and the year-first one a program writes.
    private static readonly string[] DateFormats =
    [
        "yyyy-MM-dd", "d-M-yyyy", "d/M/yyyy", "d.M.yyyy", "d-M-yy", "d/M/yy", "d.M.yy",
        "d-MMM-yyyy", "d-MMM-yy", "d/MMM/yyyy", "d/MMM/yy", "d.MMM.yyyy", "d-MMMM-yyyy", "d-MMMM-yy",
        "d MMM yyyy", "d MMMM yyyy", "d MMM, yyyy", "d MMMM, yyyy",
    ];

    // Excel keeps a date as its day count from 1899-12-30; a sheet read without its styles gives that
    // count as a number. 2958465 is 31-12-9999, the last day Excel has.
    private const decimal LastSerialDay = 2958465m;

    /// <summary>
    /// A heading as the aliases are written: lower case, letters and digits only. "Cl. Stock" is
    /// "clstock", "HSN/SAC" is "hsnsac" and "Dr / Cr" is "drcr".
    /// </summary>
    public static string Normalize(string? text)
        => NotLetterOrDigit.Replace((text ?? "").ToLowerInvariant(), "");

    /// <summary>A cell that says nothing: empty, or text of spaces only.</summary>
    public static bool IsBlank(object? value)
        => value is null || value is string text && string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// A cell as text, trimmed: a number in its plain invariant form and a date as yyyy-MM-dd, so a code
    /// stored as a number reads the same as one stored as text. Null for a blank cell.
    /// </summary>
    public static string? Text(object? value) => value switch
    {
        null => null,
        string text => text.Trim() is { Length: > 0 } trimmed ? trimmed : null,
        decimal number => Plain(number),
        DateTime moment => moment.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateOnly day => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        bool flag => flag ? "Yes" : "No",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim(),
    };

    /// <summary>
    /// A figure as plain invariant text, without grouping and without trailing zeros: 1250.50 is "1250.5",
    /// so the import's own reading takes it back as the same figure.
    /// </summary>
    public static string Plain(decimal value)
        => value.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>
    /// A text that is a percent and nothing else, such as "18%" or "12.5 %". False for any other text,
    /// a bare number included, since a tax category may carry other figures.
    /// </summary>
    public static bool TryPercent(string? text, out decimal? whole)
    {
        whole = null;
        var match = WholePercent.Match(text ?? "");
        if (!match.Success
            || !decimal.TryParse(match.Groups[1].Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var rate))
            return false;
        whole = rate;
        return true;
    }

    /// <summary>
    /// A cell as a figure: a number as it is, or text with its grouping commas, a rupee sign or Rs, and
    /// brackets for a minus. A blank cell or a lone dash reads as no figure and succeeds; a word fails.
    /// </summary>
    public static bool TryNumber(object? value, out decimal? number)
    {
        number = null;
        switch (value)
        {
            case null:
                return true;
            case decimal d:
                number = d;
                return true;
            case int i:
                number = i;
                return true;
            case long l:
                number = l;
                return true;
            case double f when !double.IsNaN(f) && !double.IsInfinity(f) && Math.Abs(f) < 7.9e28:
                number = (decimal)f;
                return true;
            case string text:
                return TryNumberText(text, out number);
            default:
                return false;
        }
    }

    private static bool TryNumberText(string text, out decimal? number)
    {
        number = null;
        var t = text.Replace("₹", "").Replace(",", "").Trim();
        // "Rs." before "Rs", so the dot does not stay behind.
        if (t.StartsWith("Rs.", StringComparison.OrdinalIgnoreCase)) t = t[3..].Trim();
        else if (t.StartsWith("Rs", StringComparison.OrdinalIgnoreCase)) t = t[2..].Trim();
        if (t is "" or "-") return true;
        var sign = 1m;
        // (200) is how an accounts report prints a minus.
        if (t.Length > 1 && t[0] == '(' && t[^1] == ')')
        {
            sign = -1m;
            t = t[1..^1].Trim();
        }
        if (!decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var read)) return false;
        number = sign * read;
        return true;
    }

    /// <summary>
    /// A cell as a day: a date cell, text in one of the layouts reports print, or Excel's own day count
    /// where the sheet gives the date as a number. A blank cell reads as no day and succeeds.
    /// </summary>
    public static bool TryDate(object? value, out DateOnly? day)
    {
        day = null;
        switch (value)
        {
            case null:
                return true;
            case DateTime moment:
                day = DateOnly.FromDateTime(moment);
                return true;
            case DateOnly d:
                day = d;
                return true;
            case decimal serial when serial >= 1 && serial <= LastSerialDay:
                day = DateOnly.FromDateTime(DateTime.FromOADate((double)Math.Floor(serial)));
                return true;
            case string text:
                var t = text.Trim();
                if (t == "") return true;
                if (!DateOnly.TryParseExact(t, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
                    return false;
                day = parsed;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// One cell read as its column's type (text, number, amount, percent or date). An amount takes its
    /// side from a Dr or Cr beside it, Dr positive and Cr negative, the way the books sign a balance. False
    /// where the cell cannot be that type; a blank cell is read as null.
    /// </summary>
    public static bool TryRead(string type, object? cell, out object? read)
    {
        read = null;
        if (IsBlank(cell)) return true;
        switch (type)
        {
            case "number":
            {
                if (!TryNumber(cell, out var number)) return false;
                read = number;
                return true;
            }
            case "amount":
            {
                if (cell is string text && DrCr.Match(text) is { Success: true } side)
                {
                    var credit = side.Value.Trim().StartsWith("c", StringComparison.OrdinalIgnoreCase);
                    if (!TryNumber(DrCr.Replace(text, "", 1), out var figure)) return false;
                    read = figure is { } f ? (credit ? -Math.Abs(f) : Math.Abs(f)) : null;
                    return true;
                }
                if (!TryNumber(cell, out var amount)) return false;
                read = amount;
                return true;
            }
            case "percent":
            {
                if (cell is string text && TryPercent(text, out var whole))
                {
                    read = whole;
                    return true;
                }
                if (!TryNumber(cell, out var rate)) return false;
                read = rate;
                return true;
            }
            case "date":
            {
                if (!TryDate(cell, out var day)) return false;
                read = day;
                return true;
            }
            default:
                read = Text(cell);
                return true;
        }
    }
}
