namespace Prilarex.Data.Services;

/// <summary>Suggested document to match for a bank-statement line. Read-only suggestion.</summary>
public sealed record BankMatch(
    Guid StatementLineId, DateOnly Date, string Description, decimal Amount,
    Guid? DocumentId, string? DocNo, string Suggestion);
