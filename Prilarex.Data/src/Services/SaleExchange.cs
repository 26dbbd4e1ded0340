/*
 * Immutable records describe a taken-back sale: the credit it yields and each returned item's
 * refund.
 */
namespace Prilarex.Data.Services;

public sealed record ExchangeCredit(string DocNo, decimal Cash, decimal Points);

public sealed record ReturnedItem(string Item, decimal Qty, string Unit, decimal Rate, decimal Refund);

public sealed record ReturnTaken(ExchangeCredit Credit, IReadOnlyList<ReturnedItem> Items);
