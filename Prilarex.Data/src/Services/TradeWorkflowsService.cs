/*
 * Declares immutable records that hold catalog snapshots, bill rows, last deals and per-party
 * activity.
 */
namespace Prilarex.Data.Services;

public sealed record CatalogIndex(IReadOnlyList<IndexedProduct> Items, IReadOnlyList<(string, Guid, string)> Codes, DateTime At);
public sealed record RecentBillRow(string DocNo, decimal Total);
public sealed record LastDeal(DateOnly Date, string DocNo, decimal UnitPrice, decimal Qty);
/// <summary>
/// The nullable fields let a party with no bills or payments be represented, and Kind defaults to
/// Customer when omitted.
/// </summary>
public sealed record PartyActivity(DateOnly? LastBillDate, decimal? LastBillTotal, string? LastBillNo, DateOnly? LastPaymentDate, decimal? LastPaymentTotal, PartyKind Kind = PartyKind.Customer, bool LeftOut = false);
