using Prilarex.Data;

namespace Prilarex.Data.Services;

// One account group in the tree, with its depth for indented display and the number of
// ledgers under it.
public sealed record GroupRow(Guid Id, string Code, string Name, Guid? ParentId, string Under,
    AccountType Nature, bool Direct, bool IsSystem, int Depth, int Ledgers)
{
    /// <summary>
    /// Three spaces per level; depth 2 gives six leading spaces.
    /// </summary>
    public string Indented => new string(' ', Depth * 3) + Name;
}
