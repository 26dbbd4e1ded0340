namespace Prilarex.Data.Sync;

/// <summary>
/// What one push is about: the audit cursor and the ids its events name.
/// </summary>
public sealed record RowScope(long AuditAfter, List<Guid> Products, List<Guid> Parties, List<Guid> Documents)
{
    /// <summary>
    /// What one push is about: the audit cursor and the distinct ids its events name.
    /// </summary>
    public static RowScope Of(long auditAfter, IReadOnlyCollection<OutboxEvent> events)
    {
        // Ids are deduplicated, so repeated events for one entity give one id; an event type with
        // no events gives an empty list.
        List<Guid> Ids(string type) => [.. events.Where(e => e.EventType == type)
            .Select(e => e.EntityId).Distinct()];

        // Only these three event types fill the scope; events of any other type are ignored.
        return new RowScope(auditAfter, Ids("product.upserted"),
            Ids("party.upserted"), Ids("document.posted"));
    }
}
