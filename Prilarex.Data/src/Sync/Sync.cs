/*
 * Declares the sync-side contracts: a token store, the asynchronous ISyncControl surface, and
 * enums naming states, outcomes and modes. Every ISyncControl member returns a Task and is
 * awaited. Pairing, Melrotro connection, unpairing and rotation all take the Session and the owner
 * secret. Restore claims and licence activation take a base URL instead.
 */
using System;
using System.Threading.Tasks;

namespace Prilarex.Data.Sync;

public enum Carry
{
  Event = 0,
  Table = 1,
  Rows = 2,
  Not = 3,
}

/// <summary>
/// Both directions allow null: Read may return no token, and Write accepts a null token.
/// </summary>
public interface ICredentialStore
{
  string? Read();
  void Write(string? token);
}

public interface ISyncControl
{
  Task<SyncStatus> StatusAsync();
  Task<SyncConfig?> ConfigAsync();
  Task<MelrotroLinkInfo?> MelrotroLinkAsync();
  Task<SyncStatus> RunOnceAsync();
  Task PairAsync(Session s, string ownerSecret, string baseUrl, string pairingCode);
  Task<Prilarex.Core.Sync.MelrotroConnectResponse> ConnectMelrotroAsync(Session s, string ownerSecret, string baseUrl, string melrotroAccessToken, string workspaceId, string phone, bool replaceOtherComputer);
  Task UnpairAsync(Session s, string ownerSecret);
  Task RotateAsync(Session s, string ownerSecret);
  Task<Prilarex.Core.Sync.RestoreClaimResponse> ClaimRestoreAsync(string baseUrl, Prilarex.Core.Sync.RestoreRequest request);
  Task ActivateLicenceAsync(string baseUrl, string licenceKey, string ownerPhone);
  Task<int> RetryQuarantinedAsync();
  /// <summary>
  /// The pause stays in effect until the returned handle is disposed, so callers should hold it in
  /// an await using.
  /// </summary>
  Task<IAsyncDisposable?> PauseAsync();
  Task<string> ServiceStateAsync();
}

/// <summary>
/// The zero member, and so default(OnlineBackupOutcome), is Uploaded.
/// </summary>
public enum OnlineBackupOutcome
{
  Uploaded = 0,
  NotDue = 1,
  NotLicensed = 2,
  NoRecoveryKey = 3,
  NoVerifier = 4,
  RestoredElsewhere = 5,
  TooBig = 6,
  Refused = 7,
  Offline = 8,
}

public enum RowMode
{
  Upsert = 0,
  Patch = 1,
}

public enum ServiceCondition
{
  NotWindows = 0,
  NotInstalled = 1,
  Stopped = 2,
  Starting = 3,
  Running = 4,
  Other = 5,
}

/// <summary>
/// Numbering starts at 1, so default(SidUse) is 0 and matches no named member; the numbers follow
/// the Windows SID_NAME_USE values.
/// </summary>
public enum SidUse
{
  User = 1,
  Group = 2,
  Domain = 3,
  Alias = 4,
  WellKnownGroup = 5,
  DeletedAccount = 6,
  Invalid = 7,
  Unknown = 8,
  Computer = 9,
  Label = 10,
  LogonSession = 11,
}

public enum SyncState
{
  NotConfigured = 0,
  Ok = 1,
  Offline = 2,
  NeedsPairing = 3,
  Error = 4,
  Recovering = 5,
  Paused = 6,
  MovedAway = 7,
}
