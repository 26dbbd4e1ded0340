/*
 * Immutable positional records carrying tender, stock movement, journal and allocation data for
 * sync, with value equality and no behavior.
 */
namespace Prilarex.Core.Sync;

/// <summary>Wire model for the synced documents.</summary>
public sealed record DocTender(Guid Id, string Mode, decimal Amount, decimal Tendered, decimal Change,
    string? Reference, string? Verification);

public sealed record DocMovement(
    Guid Id, Guid ProductId, Guid? BatchId, Guid? LineId, string Location, decimal Qty, decimal UnitCost,
    decimal Value, DateOnly BusinessDate, string Reason, Guid? ReversalOfId = null);

/// <summary>
/// Lines link to their entry through EntryId and hold debit and credit as separate amounts.
/// </summary>
public sealed record DocJournalLine(Guid Id, Guid EntryId, string AccountCode, Guid? PartyId, decimal Debit,
    decimal Credit);
public sealed record DocJournalEntry(Guid Id, string Narration, Guid? ReversalOfId);

public sealed record DocAllocation(Guid Id, Guid SourceDocId, Guid TargetDocId, decimal Amount);
