namespace Prilarex.Data.Sync;

using System;
using System.Collections.Generic;
using Prilarex.Core;

/// <summary>An upload still planned, with the file, hashes and sequence range it covers.</summary>
public sealed record OnlinePendingUpload(Guid UploadId, Guid VersionId, string Kind, string File, long Bytes, int Parts, string Sha256, int Epoch, long FromSeq, long ToSeq, DateTime TakenAt, string KeyId, long BaseSeq, long AuditId, long DrawerId, IReadOnlyDictionary<string, string> SettingHashes);

/// <summary>A backup problem: too big, or held by another device, with the instant it began.</summary>
public sealed record OnlineTrouble(bool TooBig, DateTime Since, bool Elsewhere = false);

/// <summary>Someone else's restore waiting for this device to say yes or no.</summary>
public sealed record UnclaimedRestore(Guid StoreId, Guid VersionId, DateTime TakenAt = default, int Epoch = 0);
