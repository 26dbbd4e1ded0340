/*
 * Immutable records carrying one note's inputs (key, debit flag, party, ledger and amount, all
 * required at initialisation) and a pair of a ledger code and its name.
 */
namespace Prilarex.Data.Services;

public sealed record NoteRequest {
    public required string IdempotencyKey { get; init; }
    public required bool Debit { get; init; }
    public required Guid PartyId { get; init; }
    public required string Ledger { get; init; }
    public required decimal Amount { get; init; }
    public DateOnly? BusinessDate { get; init; }
    /// <summary>
    /// Reference and Narration default to an empty string, not null, when they are left out.
    /// </summary>
    public string Reference { get; init; } = "";
    public string Narration { get; init; } = "";
}
public sealed record NoteLedger(string Code, string Name);
