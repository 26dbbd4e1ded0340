namespace Prilarex.Data.Services;

/// <summary>
/// One line of a printed statement - a group label with its total, or one of the ledgers under it.
/// Depth says how far the line is printed under its group.
/// </summary>
public sealed record StatementRow(string Text, decimal? Amount, StatementLine Line = StatementLine.Group,
    Guid? GroupId = null, string? LedgerCode = null, int Depth = 0, decimal? Credit = null);

/// <summary>
/// A printable account statement with both sides already built - so the screen and a pending print
/// job agree, and the print service never needs the database or another service.
/// </summary>
public sealed record Statement(StatementKind Kind, string Title, string Basis,
    string LeftHeading, string RightHeading,
    IReadOnlyList<StatementRow> Left, IReadOnlyList<StatementRow> Right,
    decimal LeftTotal, decimal RightTotal, DateOnly? From, DateOnly To,
    decimal? GrossProfit = null, decimal? NetProfit = null);
