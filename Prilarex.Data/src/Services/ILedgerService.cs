/*
 * Three immutable records carry the data for settling one party's bills with a payment, recording
 * an expense, and describing one outstanding bill.
 */
namespace Prilarex.Data.Services;
/// <summary>A request to settle one party's outstanding bills with a single payment.</summary>
public sealed record SettlementRequest
{
    /// <summary>
    /// Marked required, so the compiler rejects any object initializer that leaves out the key, the
    /// party or the amount.
    /// </summary>
    public required string IdempotencyKey { get; init; }
    public required Guid  PartyId         { get; init; }
    public required decimal Amount        { get; init; }
    /// <summary>
    /// When not set, the tender mode defaults to Cash.
    /// </summary>
    public TenderMode     Mode            { get; init; } = TenderMode.Cash;
    public string         Reference       { get; init; } = "";
    /// <summary>Optional (billId, allocatedAmount) pairs.</summary>
    public IReadOnlyList<(Guid BillId, decimal Amount)>? Allocations { get; init; }
    public DateOnly?      BusinessDate    { get; init; }
    public string         Narration       { get; init; } = "";
}

/// <summary>
/// Positional record; Narration, BusinessDate and LedgerCode may be left out and take their
/// defaults.
/// </summary>
public sealed record ExpenseRequest(
    string IdempotencyKey,
    string Head,
    decimal Amount,
    TenderMode Mode,
    string Narration = "",
    DateOnly? BusinessDate = null,
    string? LedgerCode = null);

public sealed record OutstandingBill(
    Guid    DocId,
    string  DocNo,
    DateOnly Date,
    decimal Amount,
    decimal Outstanding,
    int     AgeDays);
