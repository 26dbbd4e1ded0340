namespace Prilarex.Presentation;

/// <summary>What one export from the Data Import / Export screen wrote: the files, and the
/// export's own words about them (which may name an old program as <c>{Tally}</c>, filled in
/// from the guide).</summary>
public sealed record ExportRun(IReadOnlyList<string> Files, string Words);
