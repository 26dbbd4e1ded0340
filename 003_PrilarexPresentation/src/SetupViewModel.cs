namespace Prilarex.Presentation;

/// <summary>One key line of a setup page: its key, its label and its help text.</summary>
public sealed record SetupRow(string Key, string Label = "", string Help = "");

/// <summary>
/// A setup page: an id, the letter it is picked by (null when none), its title, its key lines, a note shown under
/// them, and <see cref="Opens"/> when the letter opens something else instead (null for a page opened like any other).
/// </summary>
public sealed record SetupPage(string Id, char? Letter, string Title, IReadOnlyList<SetupRow> Rows, string Note = "", string? Opens = null);
