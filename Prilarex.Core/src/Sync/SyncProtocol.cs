using System;
using System.Collections.Generic;

namespace Prilarex.Core.Sync;

// Sync's external surface: the shapes exchanged between server and client.
// These are kept free of entity/aggregate types so that server and client can
// evolve independently of the domain model.

// Per-event result.
public sealed record EventResult(Guid EventId, long Seq, EventOutcome Outcome, string? Reason);

// Response to a batch submission for an epoch.
// AckedThroughSeq is the server's acknowledged position; the client derives its cursor from it.
public sealed record SyncBatchResponse(
    int Epoch,
    long AckedThroughSeq,
    IReadOnlyList<EventResult> Results,
    long? ExpectedSeq,     // tells the client WHERE to resume
    string? Error);        // set when the whole batch was rejected

// Per-epoch watermark.
public sealed record EpochState(
    int Epoch,
    long LastSeq,
    DateTime? LastEventAt,
    long? RestoredFromSeq,
    int? RestoredFromEpoch);

// Server sync state for an installation.
// InstallationId is the stable, client-chosen durable identifier.
public sealed record SyncStateResponse(
    Guid StoreId,
    Guid InstallationId,
    IReadOnlyList<EpochState> Epochs,
    DateTime ServerTime,
    int ProtocolVersion);

// Request to start a new epoch after restoring from a backup.
public sealed record StartEpochRequest(
    int NewEpoch,
    int RestoredFromEpoch,
    long RestoredThroughSeq,
    DateTime BackupTakenAt);

// Read-through recovery: lets a rehydrating client pull event history back out.
public sealed record RecoveryResponse(
    IReadOnlyList<RecoveredEvent> Events,
    bool More);
