namespace Prilarex.Presentation;

/// <summary>One data export: its id, its label, and whether it reads a period.</summary>
public sealed record DataExport(string Id, string Label, bool Period);
