namespace Prilarex.Core;

/// <summary>Result of an outbound issue.</summary>
public readonly record struct IssueResult(decimal UnitCost, decimal CostAmount, StockPosition After);

/// <summary>Result of an inbound receipt.</summary>
public readonly record struct ReceiptResult(StockPosition After, decimal Variance);

/// <summary>Thrown when an operation would leave stock negative and negatives are disabled.</summary>
public sealed class NegativeStockException(string message) : Exception(message);

/// <summary>Pure costing arithmetic. No I/O; deterministic.</summary>
public static class Costing
{
    /// <summary>
    /// Issuing stock at the running average cost, or at the fallback cost when there is no average.
    /// When the issue empties the position exactly, the whole balance is consumed so no value is stranded.
    /// </summary>
    public static IssueResult Issue(StockPosition pos, decimal qty, decimal fallbackUnitCost, bool allowNegative)
    {
        if (qty <= 0m) throw new ArgumentOutOfRangeException(nameof(qty));
        if (!allowNegative && qty > pos.Qty)
            throw new NegativeStockException($"Only {pos.Qty} in stock.");

        decimal unitCost, cost;
        // Only a positive position emptied exactly takes its whole value, so rounding in the
        // average can never leave a stray paisa behind; an issue from zero or negative stock
        // always prices at the average or fallback.
        if (pos.Qty > 0m && qty == pos.Qty)
        {
            cost = pos.Value;
            unitCost = Rounding.UnitPrice(cost / qty);
        }
        else
        {
            // A position with no average, such as one at zero quantity, is charged at the fallback
            // cost rounded to four places.
            unitCost = pos.Average ?? Rounding.UnitPrice(fallbackUnitCost);
            cost = Rounding.Money(qty * unitCost);
        }

        // With negatives allowed the new quantity may drop below zero, and the value goes negative
        // with it at the charged cost.
        return new(unitCost, cost, new(pos.Qty - qty, pos.Value - cost));
    }

    /// <summary>
    /// Receiving stock. If the position was negative, the part of the receipt that covers the deficit
    /// is compared with the average cost already charged out; the difference is returned as the variance
    /// and kept out of the stock value.
    /// </summary>
    public static ReceiptResult Receive(StockPosition pos, decimal qty, decimal totalCost)
    {
        if (qty <= 0m) throw new ArgumentOutOfRangeException(nameof(qty));
        // Receipts into zero or positive stock simply add, with no variance.
        if (pos.Qty >= 0m) return new(new(pos.Qty + qty, pos.Value + totalCost), 0m);

        // Only the part of the receipt that fills the deficit is revalued; for a position of -5
        // and a receipt of 8, cover is 5.
        var cover  = Math.Min(qty, -pos.Qty);
        var avg    = pos.Value / pos.Qty;                 // the average already charged out
        var unit   = totalCost / qty;                     // the unit cost of this receipt

        // Example: cover 5, receipt unit 12, average charged 10 gives a variance of 10.00 kept out
        // of stock value.
        var gain  = Rounding.Money(cover * (unit - avg));
        var qtyN  = pos.Qty + qty;
        var value = pos.Value + totalCost - gain;

        // exactly squared: take the whole rest rather than leave a stray amount in stock
        if (qtyN == 0m) { gain += value; value = 0m; }
        return new(new(qtyN, value), gain);
    }

    /// <summary>
    /// Removing a quantity at a given cost.
    /// Value left on an emptied position, or a negative value on a remaining one, is returned as the variance.
    /// </summary>
    public static ReceiptResult RemoveAtCost(StockPosition pos, decimal qty, decimal totalCost)
    {
        var qtyN = pos.Qty - qty;
        var value = pos.Value - totalCost;
        decimal gain = 0m;

        // An emptied position keeps no value; whatever remains, of either sign, becomes the
        // variance.
        if (qtyN == 0m && value != 0m) { gain = value; value = 0m; }
        else if (qtyN > 0m && value < 0m) { (gain, value) = (value, 0m); }

        return new(new(qtyN, value), gain);
    }
}
