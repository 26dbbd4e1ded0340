/*
 * Declares the immutable records that make up an incremental sync payload: one envelope holding a
 * list of changed rows per table, plus the row shapes for users, settings and schemes. The
 * trailing envelope members default to null, so a payload can leave those tables out entirely.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prilarex.Core.Sync;

/// <summary>
/// The incremental envelope: the changed rows of each replicated table.
/// <c>Users</c> carries the secret hash verbatim.
/// </summary>
public sealed record IncrementTables(
    IReadOnlyList<IncrementUser> Users,
    IReadOnlyList<IncrementSetting> Settings,
    IReadOnlyList<IncrementScheme> Schemes,
    IReadOnlyList<IncrementCategory> Categories,
    IReadOnlyList<IncrementAudit> Audit,
    IReadOnlyList<IncrementDrawer> Drawer,
    IReadOnlyList<string>? RemovedSettings = null,
    IReadOnlyList<IncrementDelivery>? Deliveries = null,
    IncrementShop? Shop = null,
    IReadOnlyList<IncrementGroup>? Groups = null,
    IReadOnlyList<IncrementLedger>? Ledgers = null,
    IReadOnlyList<IncrementRows>? Rows = null);

/// <summary>
/// LockedUntil is nullable, so an unlocked user carries null.
/// </summary>
public sealed record IncrementUser(Guid Id, string Name, string Username,
    string Role, string SecretHash, bool Active, int FailedAttempts,
    DateTime? LockedUntil, DateTime CreatedAt);

/// <summary>
/// Settings travel as plain string pairs; deleted keys are listed separately in RemovedSettings.
/// </summary>
public sealed record IncrementSetting(string Key, string Value);

/// <summary>
/// From and To are DateOnly, so the range has no time-of-day part.
/// </summary>
public sealed record IncrementScheme(Guid Id, Guid ProductId, decimal BuyQty,
    decimal FreeQty, DateOnly From, DateOnly To, bool Active);
