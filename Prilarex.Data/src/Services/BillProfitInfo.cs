namespace Prilarex.Data.Services;

/// <summary>
/// The lightweight shape a profit-report row needs: a bill's identity, its date, its
/// cancelled flag, and the chit(s) it became.
/// </summary>
public sealed record BillProfitInfo(
    Guid Id,
    string DocNo,
    DateOnly Date,
    string Party,
    bool Cancelled,
    string ChangedInto,
    IReadOnlyList<BillProfitLine> Lines);
