using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Prilarex.Data;

namespace Prilarex.Data.Services;

/// <summary>A verified backup file.</summary>
public sealed record BackupManifest(
    string   File,
    DateTime TakenAt,
    string   Reason,
    Guid     StoreId,
    Guid     InstallationId,
    int      Epoch,
    long     LastOutboxSeq,
    string   LastMigration,
    string   Sha256,
    long     Bytes,
    bool     Verified);

/// <summary>Marker for an upgrade: the backup taken before it and the target version.</summary>
public sealed record UpgradeMarker(string Backup, string Target, bool Fresh = false);

/// <summary>
/// Outcome of a restore: the epoch after it, the epoch and outbox sequence the backup reached, when
/// that backup was taken, and a safety copy; MissingBills stays null unless a caller supplies it.
/// </summary>
public sealed record RestoreResult(
    int      NewEpoch,
    int      RestoredFromEpoch,
    long     RestoredThroughSeq,
    DateTime BackupTakenAt,
    string   SafetyCopy,
    IReadOnlyList<string>? MissingBills = null);
