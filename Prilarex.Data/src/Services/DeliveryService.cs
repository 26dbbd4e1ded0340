using Microsoft.EntityFrameworkCore;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

/// <summary>
/// F&amp;V delivery status: open orders and status
/// changes with the assigned driver and notes.
/// </summary>
public class DeliveryService(DbFactory dbs, IClock clock)
{
    /// Set a delivery order's status (and assigned driver/notes), stamped by the
    /// injected clock. Not-found refuses; a delivered or cancelled order refuses
    /// any change of status.
    public virtual async Task UpdateAsync(Session s, Guid orderId, DeliveryStatus status, string assignedTo = "", string notes = "")
    {
        await using var db = dbs.Create();
        await using var scope = await PostingScope.BeginAsync(db, s, clock);
        var order = await db.DeliveryOrders.FindAsync(orderId)
            ?? throw new PrilarexException("Delivery order not found.", null, null);
        // Re-setting the same final status is let through, so a repeat call still refreshes
        // driver, notes and stamp.
        if (order.Status is DeliveryStatus.Delivered or DeliveryStatus.Cancelled && status != order.Status)
            throw new PrilarexException($"Order is already {order.Status}.", null, null);
        order.Status = status;
        // An empty string means keep the current value; these fields can't be cleared through this
        // call.
        if (assignedTo != "")
            order.AssignedTo = assignedTo;
        if (notes != "")
            order.Notes = notes;
        // Stamped with the scope's time so the record, audit and emitted event all carry the same
        // instant.
        order.UpdatedAt = scope.Now;
        scope.Audit("delivery.status", "DeliveryOrder", order.Id, status.ToString());
        // The event version is the scope time in Unix milliseconds.
        scope.Emit("Delivery", order.Id, (long)(scope.Now - DateTime.UnixEpoch).TotalMilliseconds, "delivery.updated",
            new DeliveryPayload(order.Id, order.DocumentId, order.Status.ToString(), order.AssignedTo, order.UpdatedAt));
        // Nothing is saved unless the commit is reached; any earlier throw leaves the order
        // unchanged.
        await scope.CommitAsync();
    }

    /// The open queue: not yet Delivered/Cancelled, in pick
    /// order (UpdatedAt).
    public virtual async Task<IReadOnlyList<DeliveryOrder>> OpenAsync()
    {
        await using var db = dbs.Create();
        return await db.DeliveryOrders.AsNoTracking()
            .Where(o => o.Status != DeliveryStatus.Delivered && o.Status != DeliveryStatus.Cancelled)
            .OrderBy(o => o.UpdatedAt)
            .ToListAsync();
    }
}
