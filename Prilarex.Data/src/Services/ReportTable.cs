/*
 * Holds a titled report as typed columns, rows of object cells and an optional totals row, and
 * turns it into display text or CSV. After System.Text.Json reads it back, the cells arrive as
 * JsonElement values, so the OnDeserialized hook walks every row and the totals and converts each
 * cell according to its column's kind. Format chooses screen text from the cell's type and the
 * column kind, with positive Dr/Cr balances shown as Dr and negative ones as Cr. ToCsv writes
 * invariant values and passes each field through Esc.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public sealed class ReportTable : IJsonOnDeserialized
{
    public required string Title { get; init; }
    public required IReadOnlyList<ReportColumn> Columns { get; init; }
    public List<ReportRow> Rows { get; init; } = new();
    /// <summary>
    /// Null when the report has no totals row, and ToCsv then writes the data rows only.
    /// </summary>
    public object?[]? Totals { get; set; }
    public string Basis { get; init; } = "";

    void IJsonOnDeserialized.OnDeserialized()
    {
        // This runs once the whole object has been read, so Columns is available to pick each
        // cell's kind, and the cells are replaced in place.
        foreach (var r in Rows) Retype(r.Cells);
        if (Totals != null) Retype(Totals);
    }

    private void Retype(object?[] cells)
    {
        // Cells beyond the last declared column are treated as Text, so they stay strings.
        for (var i = 0; i < cells.Length; i++)
            if (cells[i] is JsonElement e) cells[i] = Cell(e, i < Columns.Count ? Columns[i].Kind : ColKind.Text);
    }

    // JSON round-trip: numbers back as int/long/double, numeric-column text as decimal,
    // dates as the invariant "yyyy-MM-dd" text the export wrote.
    private static object? Cell(JsonElement e, ColKind kind) => e.ValueKind switch
    {
        JsonValueKind.Number => e.TryGetInt32(out var i) ? (object)i : e.TryGetInt64(out var l) ? (object)l : e.GetDouble(),
        JsonValueKind.String => e.GetString() is var s && kind is ColKind.Money or ColKind.Qty or ColKind.DrCr or ColKind.Percent
                                                              && decimal.TryParse(s, System.Globalization.NumberStyles.Number,
                                                                  System.Globalization.CultureInfo.InvariantCulture, out var d) ? d
              : kind == ColKind.Date && DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt
              : kind == ColKind.Date && e.TryGetDateTime(out var dtm) ? (object)dtm : s,
        JsonValueKind.True => true, JsonValueKind.False => false,
        JsonValueKind.Null => null,
        _ => e,
    };

    // Display formatting: money in rupees, Dr/Cr balances, dates dd-MM-yyyy.
    public string Format(int col, object? v) => v is decimal d && Columns[col].Kind == ColKind.Money ? Inv.Inr(d)
        : v is decimal b && Columns[col].Kind == ColKind.DrCr
            ? (b == 0 ? Inv.Inr(0) : Inv.Inr(Math.Abs(b)) + (b > 0 ? " Dr" : " Cr"))
        : v is decimal c && Columns[col].Kind == ColKind.Percent ? c.ToString("0.00", CultureInfo.InvariantCulture) + "%"
        : v is decimal q ? q.ToString("0.###", CultureInfo.InvariantCulture)
        : v is DateOnly dd ? dd.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
        : v is DateTime dt ? dt.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    public string ToCsv()
    {
        var sb = new System.Text.StringBuilder();
        // Column names go through the same escaping as the data cells.
        sb.AppendLine(string.Join(',', Columns.Select(c => Esc(c.Name))));
        // When Totals is present, it is written as the final line after the data rows, with
        // nothing to mark it as a totals row.
        foreach (var r in Totals is null ? Rows.Select(r => r.Cells) : Rows.Select(r => r.Cells).Append(Totals))
            sb.AppendLine(string.Join(',', r.Select(v => Esc(v is decimal d ? d.ToString(CultureInfo.InvariantCulture)
                : v is DateOnly dd ? dd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : v is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                : Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""))));
        return sb.ToString();
    }

    // RFC 4180 + CSV-injection guard: free text starting `= + - @` computes in Excel/Sheets.
    private static string Esc(string s)
    {
        // A leading sign is left alone when the whole field parses as a number, so "-12.5" stays
        // as it is, while "-abc" or "=SUM(A1)" gains a leading apostrophe.
        if (s.Length > 0 && "=+-@\t\r".Contains(s[0]) && !decimal.TryParse(s,
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _)) s = "'" + s;
        // A field holding a comma, quote or line break is wrapped in quotes with inner quotes
        // doubled, so a"b becomes "a""b".
        return s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r')
            ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}
