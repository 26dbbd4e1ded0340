using Prilarex.Data;

namespace Prilarex.Presentation;

/// <summary>A line in the menu screen.</summary>
public sealed record MenuEntry(string Label, string Screen, string HotKey = "", UserRole MinRole = UserRole.Cashier);

/// <summary>A heading in the menu screen and the lines under it.</summary>
public sealed record MenuGroup(string Name, IReadOnlyList<MenuEntry> Items);
