using System.IO.Compression;

namespace Prilarex.Data.Services;

// Wire shapes for the Bill Status view. Amounts are plain decimals.

/// <summary>
/// A read-only snapshot of one bill for the Bill Status view: who made and
/// last modified it, what it replaced or was changed into, its cancellation,
/// the returns, payments and adjustments against it, the resulting credit and
/// balance, and its print history.
///
/// Who-fields may be null when the user is not known.
/// </summary>
public sealed record BillStatusInfo(
    Guid Id,
    string DocNo,
    DateOnly Date,
    string Party,
    decimal Total,
    int Modifications,
    BillStatusWho? Made,
    BillStatusWho? LastModified,
    string? InPlaceOf,
    string? ChangedInto,
    string? CreditNote,
    DateOnly? ChangedOn,
    string? ChangedBy,
    DateOnly? CancelledOn,
    string? CancelledBy,
    string? CancelReason,
    IReadOnlyList<BillStatusMoney> Returns,
    IReadOnlyList<BillStatusMoney> Paid,
    IReadOnlyList<BillStatusMoney> Adjusted,
    decimal Credit,
    decimal Balance,
    int PrintCount,
    IReadOnlyList<BillStatusWho> Prints);
