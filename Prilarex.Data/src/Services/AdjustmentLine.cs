namespace Prilarex.Data.Services;

/// <summary>
/// One line on an adjustment: a product to change. What counted gives:
///   - CountedQty counted-mode: the physical count; the difference becomes a correction
///   - QtyDelta            delta-mode (negative for damage): a change added to the current quantity
/// Exactly one of the two should be given.
///
/// BatchId says which batch to adjust; set it when the batch is known (a count list does), leave it
/// empty and the product's single batch is taken.
///
/// UnitCost, given on an additive (QtyDelta, positive) line, is the unit cost the added stock is
/// valued at. On a removal line (negative QtyDelta) there is nothing to do with a cost.
/// </summary>
public sealed record AdjustmentLine(
    Guid ProductId,
    decimal? QtyDelta,
    decimal? CountedQty,
    Guid? BatchId = null,
    decimal? UnitCost = null);
