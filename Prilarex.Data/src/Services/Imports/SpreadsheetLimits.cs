namespace Prilarex.Data.Services.Imports;

/// <summary>A spreadsheet that cannot be parsed safely.</summary>
public class SpreadsheetException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>A spreadsheet over the decompression limits.</summary>
public sealed class SpreadsheetTooBigException(string message) : SpreadsheetException(message)
{
}

/// <summary>
/// The limits on a spreadsheet, guarding against a small file that inflates
/// without end.
/// </summary>
public sealed record SpreadsheetLimits
{
    /// <summary>
    /// 1,048,576 rows and 16,384 columns match Excel's own sheet maximums.
    /// </summary>
    public int Rows { get; init; } = 1_048_576;

    public int Columns { get; init; } = 16_384;

    /// <summary>
    /// 128L &lt;&lt; 20 is 128 MiB, shifted as a long so the product cannot overflow int.
    /// </summary>
    public long FileBytes { get; init; } = 128L << 20;

    /// <summary>
    /// 512L &lt;&lt; 20 is 512 MiB for a single inflated sheet.
    /// </summary>
    public long SheetBytes { get; init; } = 512L << 20;

    public long StringsBytes { get; init; } = 128L << 20;

    public long OtherBytes { get; init; } = 16L << 20;

    /// <summary>
    /// A ratio of 200 to 1 between inflated and stored size; the shown code does not apply it.
    /// </summary>
    public long Ratio { get; init; } = 200;

    public long RatioFrom { get; init; } = 32L << 20;

    public int TextChars { get; init; } = 10_000_000;

    /// <summary>The default limits.</summary>
    public static readonly SpreadsheetLimits Default = new();
}
