namespace Prilarex.Core.Sync;

/// <summary>
/// What an upload starts with: the version's range, size and hash, the key it is sealed
/// under, and the verifier for its recovery key.
/// </summary>
public sealed record BackupUploadStart(
    string    Kind,
    Guid?     VersionId,
    int       Epoch,
    long      FromSeq,
    long      ToSeq,
    DateTime  TakenAt,
    long      Bytes,
    int       Parts,         // by the part size both ends use
    string    Sha256,        // of the part hashes, chained
    string    KeyId,         // the key this version is sealed under
    string    VerifierSalt,
    int       VerifierIterations,
    string    Verifier)
{
    /// <summary>
    /// Only range and size are printed; the salt and verifier are left out of logs.
    /// </summary>
    public override string ToString() => $"{Kind} epoch={Epoch} seq={FromSeq}..{ToSeq} bytes={Bytes}";
}

/// <summary>
/// What an upload's state says: which parts the server already received, and whether the
/// upload is complete.
/// </summary>
public sealed record BackupUploadState(
    Guid UploadId,
    Guid VersionId,
    IReadOnlyList<int> Received,
    bool Completed);
