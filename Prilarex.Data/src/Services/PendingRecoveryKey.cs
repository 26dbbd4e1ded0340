namespace Prilarex.Data.Services;

/// <summary>
/// A recovery key and the key pair it belongs to, together.
/// </summary>
public sealed record PendingRecoveryKey(string RecoveryKey, BackupKeyInfo Info);
