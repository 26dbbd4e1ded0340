namespace Prilarex.Core.Sync;

/// <summary>
/// The canonical document payload. NEVER hand-construct one outside of
/// Prilarex.Core.Sync — the field set is the wire contract.
/// </summary>
public sealed record DocumentPayload(
    DocHeader Document,
    IReadOnlyList<DocLine> Lines,
    IReadOnlyList<DocTender> Tenders,
    IReadOnlyList<DocMovement> Movements,
    IReadOnlyList<DocJournalLine> Journal,
    IReadOnlyList<DocAllocation> Allocations,
    IReadOnlyList<DocLoyalty> Loyalty,
    IReadOnlyList<DocBatch> Batches,
    // Optional journal entries, carried in addition to (not instead of) Journal.
    IReadOnlyList<DocJournalEntry>? Entries = null);

/// <summary>
/// Snapshot of the <c>Batch</c> row a stock-moving document referenced, pushed
/// in the same payload so the batch number and expiry travel with it.
/// </summary>
/// <param name="ProductId">The product this batch belongs to.</param>
/// <param name="MfgDate">Manufacturing date, when the source captured one.</param>
public sealed record DocBatch(
    Guid Id,
    Guid ProductId,
    string BatchNo,
    DateOnly? Expiry,
    decimal Mrp,
    decimal SalePrice,
    DateOnly? MfgDate = null);
