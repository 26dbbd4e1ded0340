namespace Prilarex.Data.Services;

/// <summary>
/// A buy-X-get-Y sampling scheme: buying <paramref name="BuyQty"/> brings <paramref name="FreeQty"/>
/// free, valid from <paramref name="From"/> to <paramref name="To"/>.
/// </summary>
/// <remarks>
/// A positional <c>record</c>, not <c>init</c> properties — for the same reason
/// <see cref="IndexedProduct"/> is one: the constructor is the single place a new field is forced to
/// appear, so creating this type in one spot and leaving another still one field short is a compile
/// error rather than a silently-wrong discount.
/// </remarks>
public sealed record ProductScheme(decimal BuyQty, decimal FreeQty, DateOnly From, DateOnly To);
