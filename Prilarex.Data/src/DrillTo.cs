namespace Prilarex.Data;

/// Where the next drill goes: a report name, its argument and an optional
/// date window (From and To).
public sealed record DrillTo(string Report, string Arg = "", DateOnly? From = null, DateOnly? To = null)
{
    /// <summary>
    /// Report name for a drill that opens the ledger box.
    /// </summary>
    public const string LedgerBox = "ledger-box";
}
