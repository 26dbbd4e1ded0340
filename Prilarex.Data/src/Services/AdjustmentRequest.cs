namespace Prilarex.Data.Services;

/// <summary>
/// Adjusts stock: corrections (found good, count diff) and damage. One adjustment is one voucher.
///
/// Per line:
///   - counted mode:  qty_delta = new_qty - on_hand.
///   - delta mode:    qty_delta is signed directly (negative = damage, rotted, lost, etc.).
/// </summary>
public sealed record AdjustmentRequest(
    string IdempotencyKey,
    AdjustmentReason Reason,
    IReadOnlyList<AdjustmentLine> Lines,
    string Narration = "",
    Approval? Approval = null);
