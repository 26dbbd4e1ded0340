/*
 * Declares five immutable positional records with value equality; each is a flat row shape whose
 * nullable fields mark optional links or text.
 */
using System;

namespace Prilarex.Core.Sync;

public sealed record IncrementCategory(Guid Id, string Name);

/// <summary>
/// Audit entries use a long Id, like drawer entries, unlike the Guid keys of the other records.
/// </summary>
public sealed record IncrementAudit(
    long Id, DateTime At, Guid? UserId, string Action, string EntityType, Guid? EntityId, string? Details);

public sealed record IncrementDrawer(
    long Id, DateTime At, Guid UserId, string Reason, Guid? DocumentId, bool Succeeded);

public sealed record IncrementGroup(
    Guid Id, string Code, string Name, Guid? ParentId,
    string Nature, bool Direct, bool IsSystem, int Sort);

public sealed record IncrementDelivery(
    Guid Id, Guid DocumentId, string Address, string Phone,
    string Status, string AssignedTo, string? Notes, DateTime UpdatedAt);
