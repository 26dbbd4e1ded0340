using System.Globalization;
using System.Text;
using System.Xml;

namespace Prilarex.Data.Services.Exports;

public static class TableWriter
{
    /// <summary>
    /// Any format other than Csv, including unknown values, gives a workbook.
    /// </summary>
    public static ITableWriter Open(Stream output, ExportFormat format, bool leaveOpen = false) => format switch
    {
        ExportFormat.Csv => new CsvTableWriter(output, leaveOpen),
        _ => new XlsxWriter(output, leaveOpen)
    };

    /// <summary>The extension of the attachment name.</summary>
    public static string Extension(ExportFormat format) => format switch
    {
        ExportFormat.Csv => ".csv",
        _ => ".xlsx"
    };
}

/// <summary>Guards applied to cell text before writing, shared by both writers' tests.</summary>
public static class ExportText
{
    /// <summary>
    /// XML 1.0 cannot carry some code points at all. They are dropped here, so the text can be written
    /// into a workbook without making it invalid.
    /// </summary>
    public static string Clean(string? s)
    {
        // Null and empty both give "", so callers never receive null.
        if (string.IsNullOrEmpty(s)) return "";
        StringBuilder? b = null;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // Characters after a bad one are appended only once the builder exists; the bad one
            // itself is skipped.
            if (XmlConvert.IsXmlChar(c)) { b?.Append(c); continue; }
            // A lone surrogate half is invalid too, so judge the pair rather than either unit alone.
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && XmlConvert.IsXmlSurrogatePair(s[i + 1], c))
            {
                b?.Append(c).Append(s[i + 1]);
                i++;
                continue;
            }
            // At the first bad character, copy the good prefix s[0..i) and start building; until
            // then nothing is appended, and the input is returned untouched if every character
            // passes.
            b ??= new StringBuilder(s, 0, i, s.Length);
        }
        // No builder means nothing was dropped, so the same string instance comes back.
        return b?.ToString() ?? s;
    }

    /// <summary>
    /// Text that starts `=`, `+`, `-`, `@`, a tab or a carriage return reads as a FORMULA to Excel and LibreOffice
    /// on open, unless it is a plain number.
    /// </summary>
    public static string NoFormula(string s)
        => s.Length > 0 && "=+-@\t\r".Contains(s[0])
            && !decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out _)
            ? "'" + s : s;
}

/// <summary>
/// CSV has no sheets and no types: a cell holds text. This writer holds one table, RFC 4180, UTF-8 BOM, CRLF.
/// Money is written as the plain invariant decimal.
/// </summary>
public sealed class CsvTableWriter : ITableWriter
{
    private readonly StreamWriter _w;
    private bool _sheet;
    public CsvTableWriter(Stream output, bool leaveOpen = false)
        // UTF-8 WITH BOM: without it Excel reads UTF-8 as the local codepage and mangles ₹ and Indic text.
        => _w = new StreamWriter(output, new UTF8Encoding(true), 64 * 1024, leaveOpen) { NewLine = "\r\n" };

    public void AddSheet(string name, IReadOnlyList<ColKind>? kinds = null, int freezeRows = 0)
    {
        // A second call fails, whatever name is given.
        if (_sheet) throw new InvalidOperationException("A CSV file holds one table. Choose Excel for a file with several sheets.");
        _sheet = true;
    }

    /// <summary>
    /// CSV has no title row, so the title is not written.
    /// </summary>
    public void WriteTitle(string title, int width) { }

    /// <summary>
    /// Each row ends with CRLF. Cells are joined by commas with no padding, so rows may differ in
    /// width.
    /// </summary>
    public void WriteRow(IReadOnlyList<object?> cells, bool bold = false)
    {
        for (var i = 0; i < cells.Count; i++)
        {
            if (i > 0) _w.Write(',');
            var s = cells[i] switch
            {
                null => "",
                decimal d => d.ToString(CultureInfo.InvariantCulture),
                DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                bool b => b ? "Yes" : "No",
                string text => ExportText.NoFormula(text),
                var x => Convert.ToString(x, CultureInfo.InvariantCulture) ?? ""
            };
            // Only text cells pass through NoFormula. Numbers, dates and bools are formatted here
            // and cannot start a formula.
            _w.Write(Esc(s));
        }
        _w.WriteLine();
    }

    /// <summary>
    /// RFC 4180 quoting. A cell with a comma, quote or line break is wrapped in quotes and inner
    /// quotes are doubled: a"b becomes "a""b".
    /// </summary>
    private static string Esc(string s)
        => s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r')
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;

    public void Dispose() => _w.Dispose();
}
