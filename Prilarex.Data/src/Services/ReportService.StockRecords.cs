/*
 * Declares private nested data types for ReportService: Move holds one movement record, Flow holds
 * running decimal totals, and MrpPart groups an MRP with quantity, rate, unit cost and its Batch.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class ReportService
{
    /// <summary>
    /// BatchId and LineId are nullable, so a movement may carry no batch or line reference.
    /// </summary>
    private sealed record Move(
        long Seq,
        Guid ProductId,
        Guid? BatchId,
        Guid DocumentId,
        Guid? LineId,
        decimal Qty,
        decimal Value,
        DateOnly Date,
        DateTime PostedAt);

    /// <summary>
    /// Public fields start at zero and can be incremented in place with +=.
    /// </summary>
    private sealed class Flow
    {
        public decimal Opening;
        public decimal Purchase;
        public decimal PurchaseReturn;
        public decimal Sale;
        public decimal SaleReturn;
        public decimal Adjust;
        public decimal SaleValue;
    }

    private sealed record MrpPart(
        decimal Mrp,
        decimal Qty,
        decimal Rate,
        decimal UnitCost,
        Batch Batch);
}
