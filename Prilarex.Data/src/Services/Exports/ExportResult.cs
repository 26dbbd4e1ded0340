namespace Prilarex.Data.Services.Exports;

/// <summary>
/// What an export produced: the files written, the row count, a summary headline
/// (<see cref="Words"/>) and any notes about the export.
/// </summary>
public sealed record ExportResult(
    IReadOnlyList<string> Files,
    int Rows,
    string Words,
    IReadOnlyList<string> Notes,
    IReadOnlyCollection<string>? Names = null);
