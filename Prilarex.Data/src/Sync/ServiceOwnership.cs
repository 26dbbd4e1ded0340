namespace Prilarex.Data.Sync;

/// <summary>
/// A Windows account: its SID and its name.
/// </summary>
public readonly record struct WindowsAccount(string Sid, string Name);

/// <summary>
/// Allow is true for an allow rule and false for a deny rule.
/// </summary>
public readonly record struct AclRule(string Sid, bool Allow);

/// <summary>
/// The access rules on the data folder and on its database.
/// </summary>
public sealed record DataAcl(bool Protected, IReadOnlyList<AclRule> Folder, IReadOnlyList<AclRule> Database);

/// <summary>
/// A name looked up for a SID, with the kind of account it is.
/// </summary>
public readonly record struct NameLookup(string Sid, SidUse Use, string Name);

public sealed record AccountCheck(WindowsAccount? Account, string? Group);
