namespace Prilarex.Data.Services.Imports;

/// <summary>One problem found while reading an import: the row, the field, the value
/// and a plain message.</summary>
public sealed record ImportProblem(int Row, string Field, string Value, string Message)
{
    /// <summary>What the problem is.</summary>
    public ProblemKind Kind { get; init; }
}
