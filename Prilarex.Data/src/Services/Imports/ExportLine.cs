namespace Prilarex.Data.Services.Imports;

/// <summary>
/// One data row from an export as the pipeline works on it: the mapped fields that hold a value, keyed by
/// the spec's own field names. Row stays the position in the source file, so a preview cell reads the same
/// number the operator sees in Excel and two fields mapped to one header stay two cells.
/// </summary>
public sealed class ExportLine : Dictionary<string, object?>
{
	/// <summary>
	/// Row is the source file's row number, not an index into the parsed rows, so dropping blanks
	/// and totals never shifts it.
	/// </summary>
	public ExportLine(int row) => Row = row;

    public int Row { get; }

	/// <summary>
	/// A value stored as anything other than a string reads as null here, not as its text.
	/// </summary>
	public string? Text(string field)
		=> TryGetValue(field, out var value) ? value as string : null;

	/// <summary>
	/// Only a boxed decimal counts; a field holding text or another numeric type reads as null.
	/// </summary>
	public decimal? Number(string field)
		=> TryGetValue(field, out var value) && value is decimal number ? number : null;

	/// <summary>
	/// Only a DateOnly counts; a date left as text reads as null.
	/// </summary>
	public DateOnly? Date(string field)
		=> TryGetValue(field, out var value) && value is DateOnly date ? date : null;

	/// <summary>A field with a value worth reading: text that is not empty, a figure that is not zero.</summary>
	public bool Has(string field) => TryGetValue(field, out var value)
		&& value switch { null => false, string text => text != "", decimal number => number != 0m, _ => true };
}
