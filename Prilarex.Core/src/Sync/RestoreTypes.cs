namespace Prilarex.Core.Sync;

/// <summary>Restore, step 1: name the shop to find backups for (Find), then choose among the shops the server names (Choose).</summary>
public sealed record RestoreRequest(string? LicenceKey = null, string? MelrotroAccessToken = null, string? PairingCode = null, Guid? StoreId = null, string? Verifier = null, string? MachineId = null, Guid? InstallationId = null, Guid? VersionId = null)
{
  /// <summary>
  /// ToString prints only the store id, so the licence key, access token, pairing code and verifier
  /// never reach a log line that formats this request; a null StoreId prints as empty.
  /// </summary>
  public override string ToString() => $"restore store={StoreId}";
}

/// <summary>A shop the server reports a backup of, for the caller to choose among.</summary>
public sealed record RestoreShopChoice(Guid StoreId, string Name, string Code)
{
  /// <summary>
  /// Only the name is shown, so a list of these displays as shop names while StoreId stays the
  /// value sent back.
  /// </summary>
  public override string ToString() => Name;
}

/// <summary>One restore point, as the server names it; VersionId is what downloads it back when chosen.</summary>
public sealed record RestoreVersion(Guid VersionId, DateTime TakenAt, DateTime BaseTakenAt, long Bytes, int Increments, string? VerifierSalt, int VerifierIterations);

/// <summary>The server's reply: which fields are missing, the shops to choose among, the shop's own verifier, or no licence and its message.</summary>
public sealed record RestoreFindResponse(string? Needs, IReadOnlyList<RestoreShopChoice>? Shops, Guid? StoreId, DateTime? TakenAt, long? Bytes, string? VerifierSalt, int? VerifierIterations, string? NoLicence, IReadOnlyList<RestoreVersion>? Versions = null);
