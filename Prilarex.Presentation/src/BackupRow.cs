using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// One line of the backup list: the backup itself, and when it was taken in the shop's own
/// time, already worded, so the list needs no time zone of its own.
/// </summary>
public sealed record BackupRow(BackupManifest Backup, string Taken);
