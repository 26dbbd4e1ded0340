namespace Prilarex.Core.Sync;

/// <summary>One upload's answer when it is not "accepted". Needs names the next step to take.</summary>
public sealed record BackupUploadRefusal(string Error, string? Needs = null, long? ExpectedSeq = null);
