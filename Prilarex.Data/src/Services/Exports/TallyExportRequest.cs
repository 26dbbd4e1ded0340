namespace Prilarex.Data.Services.Exports;

/// <summary>
/// What the Export-to-Tally operator asked for: a date range, the target folder, which
/// Tally version, and whether cancelled bills are included.
/// </summary>
public sealed record TallyExportRequest(
    DateOnly From,
    DateOnly To,
    string Folder,
    TallyVersion Version = TallyVersion.TallyPrime,
    bool IncludeCancelled = true);
