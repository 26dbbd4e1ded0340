using System.Text.Json;

namespace Prilarex.Core.Sync;

/// <summary>A ledger account from a store's Increment.</summary>
public sealed record IncrementLedger(
    Guid Id, string Code, string Name, string Type, bool IsSystem,
    Guid? GroupId, string Alias, string BankAccountNo, string Ifsc, string BankBranch);

/// <summary>
/// Shop details from a store's Increment, held as plain strings.
/// </summary>
public sealed record IncrementShop(string Name, string Address, string Phone, string Gstin, string StateCode, string Regime);

/// <summary>A sync table's raw rows from a store's Increment.</summary>
public sealed record IncrementRows(string Set, IReadOnlyList<IReadOnlyDictionary<string, JsonElement>> Rows);

/// <summary>Sync event type catalog — the stable wire vocabulary between stores and fleet.</summary>
public static class EventTypes
{
    /// <summary>
    /// These strings travel between stores and fleet, so changing a value breaks agreement with the
    /// other side even if the constant name stays.
    /// </summary>
    public const string ProductUpserted = "product.upserted";
    public const string PartyUpserted = "party.upserted";
    public const string DocumentPosted = "document.posted";
    public const string DayClosed = "day.closed";
    public const string DayReopened = "day.reopened";
    public const string DeliveryUpdated = "delivery.updated";
    public const string StoreUpdated = "store.updated";

    /// <summary>
    /// Membership test for the catalog; a type string missing here is outside the wire vocabulary.
    /// Adding a constant above without listing it here leaves it out of All.
    /// </summary>
    public static readonly HashSet<string> All =
    [
        ProductUpserted, PartyUpserted, DocumentPosted, DayClosed, DayReopened,
        DeliveryUpdated, StoreUpdated,
    ];
}

/// <summary>One event in a store's outbox, with its payload.</summary>
public sealed record SyncEvent(
    long Seq,
    Guid EventId,
    string EntityType,
    Guid EntityId,
    long EntityVersion,
    string EventType,
    DateTime CreatedAt,
    JsonElement Payload);

/// <summary>A batch of events pushed by a store.</summary>
public sealed record SyncBatchRequest(
    int ProtocolVersion,
    Guid StoreId,
    Guid InstallationId,
    int Epoch,
    IReadOnlyList<SyncEvent> Events);
