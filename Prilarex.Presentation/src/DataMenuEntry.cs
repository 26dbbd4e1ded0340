using Prilarex.Data.Services.Imports;

namespace Prilarex.Presentation;

/// <summary>One row of the Get data section's menu.</summary>
public sealed record DataMenuEntry(
    string Group,
    string Label,
    DataEntryKind Kind,
    OldSoftware Software = OldSoftware.None,
    DataExport? Export = null);
