namespace Prilarex.Data.Sync;

// One upload's answer.
#if OTHER_VERSION // another version of OnlineBackupOutcome (Sync.cs), used nowhere: Sync.cs's fits every use
public enum OnlineBackupOutcome { Saved, Success, Unchanged }
#endif
/// <summary>
/// Kind is null unless the upload says otherwise, and Message is empty by default.
/// </summary>
public sealed record OnlineBackupResult(OnlineBackupOutcome Outcome, string Message = "", string? Kind = null);

// The shop's running picture of its online backup: the cloud's time of the upload, the epoch, the newest sequence sent and the byte count. The later fields are optional, so an older saved state without them still loads.
public sealed record OnlineBackupState(DateTime At, int Epoch, long Seq, long Bytes, Guid? VersionId = null, DateTime? BaseAt = null, long BaseBytes = 0, long BaseSeq = 0, long SinceBaseBytes = 0, string KeyId = "", long AuditId = 0, long DrawerId = 0, IReadOnlyDictionary<string, string>? SettingHashes = null, string? Coverage = null);
