namespace Prilarex.Data.Services.Imports;

/// <summary>
/// One column the export file may contribute. Aliases are the spellings the export's report has been seen
/// using, already normalised, tightest first: a column is claimed by its first data-bearing match, so the
/// exact names outrank the loose ones.
/// </summary>
public sealed record ExportColumn(string Field, string[] Aliases, string Type = "text", bool Required = false, bool Total = false);
