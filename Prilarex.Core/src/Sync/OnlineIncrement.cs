using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Prilarex.Core.Sync;

// One file of a backup version. Bytes is the sum of the chunk objects as stored.
public sealed record RestoreFile(
    Guid FileId,
    string Kind, // "attachments" | "exports"
    long Bytes,
    int Parts,
    string Sha256,
    long FromSeq,
    long ToSeq
);

// The version with its files and the ticket that reads them.
public sealed record RestoreFilesResponse(
    Guid VersionId,
    string Ticket,
    IReadOnlyList<RestoreFile> Files
)
{
    // The ticket is valid for 2h.
    public const int RestoreTicketHours = 2;

    /// <summary>
    /// Replaces the compiler-generated record ToString, which would print every member including
    /// Ticket and the list's type name rather than its contents; this prints only the version id
    /// and file count. Files must be non-null here, or formatting throws. An example output is
    /// "version=&lt;guid&gt; files=3".
    /// </summary>
    public override string ToString() => $"version={VersionId} files={Files.Count}";
}

// Result of claiming a restore. Token is shown once.
public sealed record RestoreClaimResponse(
    string Licence,
    DateTime? ValidUntil,
    string Renewal, // store_id | "<id>,<id>…" | "" | null
    string Token,
    bool Moved
);

// A backup version's increment. Events is the raw change-log rows inside
// (FromSeq, ToSeq]; Tables is the same change log folded to each entity's
// last write. FromSeq/ToSeq is the version's log window.
public sealed record OnlineIncrement(
    Guid StoreId,
    Guid VersionId,
    int Epoch,
    long FromSeq,
    long ToSeq,
    DateTime TakenAt,
    IReadOnlyList<IncrementEvent> Events,
    IncrementTables Tables
);

// One raw change-log row of an increment.
public sealed record IncrementEvent(
    long Seq,
    int Epoch,
    Guid EventId,
    string EntityType,
    Guid EntityId,
    long EntityVersion,
    string EventType,
    DateTime CreatedAt,
    JsonElement Payload
);
