namespace Prilarex.Data.Services.Imports;

/// <summary>
/// One spreadsheet's worth of data buffered in memory: its rows, the problems
/// found while reading it, and its totals.
/// </summary>
public sealed record SourceTable(
    ImportKind Kind,
    string FileName,
    string Source,
    IReadOnlyList<Dictionary<string, string>> Rows,
    IReadOnlyList<ImportProblem> Problems,
    IReadOnlyDictionary<string, decimal> SourceTotals)
{
    /// <summary>How the openings baseline reads; see <see cref="OpeningsAsOf"/>.</summary>
    public OpeningsAsOf Openings { get; init; } = OpeningsAsOf.YearStart;

    /// <summary>The date an explicit openings baseline measures from.</summary>
    public DateOnly? OpeningsDate { get; init; }

    /// <summary>
    /// When the sheet's own entries begin, taken from the sheet itself: "From 1
    /// January". Empty when not given.
    /// </summary>
    public string CurrentFiguresFrom { get; init; } = "";
}

/// <summary>A spreadsheet row: its number and its cell values.</summary>
public readonly record struct SheetRow(int Number, object?[] Values);
