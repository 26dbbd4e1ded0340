using System.Text.Json;

namespace Prilarex.Core.Sync;

/// <summary>
/// One event as it travels between peers. Carries the full sender address
/// (epoch, seq) so received events keep their identity and can be backfilled
/// in order. <c>entity_id</c> and <c>created_at</c> are carried explicitly.
/// </summary>
public sealed record RecoveredEvent(
    int Epoch,
    long Seq,
    Guid EventId,
    string EventType,
    Guid EntityId,
    DateTime CreatedAt,
    JsonElement Payload);

/// <summary>
/// POST /api/hub/pair. A client proves it was pointed at this hub by
/// presenting the per-hub pairing code.
/// The client generates <c>InstallationId</c> once, on first run, and keeps
/// it forever.
/// </summary>
public sealed record PairRequest(
    string PairingCode,
    Guid InstallationId,
    Guid StoreId,
    string StoreCode,
    string DeviceName,
    string? Proof = null)
{
    /// <summary>
    /// Overrides the record's generated ToString, which would print every property, so that logging
    /// a request shows only the store and installation and never the pairing code or proof.
    /// </summary>
    public override string ToString() =>
        $"pair store={StoreId} installation={InstallationId}";
}

/// <summary>
/// Reply to a successful pair; Token is the credential the client uses afterwards.
/// </summary>
public sealed record PairResponse(Guid StoreId, string Token, string TenantName);

/// <summary>
/// Reply carrying the replacement token when a client rotates its credential.
/// </summary>
public sealed record RotateResponse(string Token);

/// <summary>
/// Connects a store to the hub with a Melrotro access token instead of a
/// pairing code. <c>ReplaceOtherComputer</c> is the explicit confirmation
/// that the store may move from another computer to this one.
/// </summary>
public sealed record MelrotroConnectRequest(
    string MelrotroAccessToken,
    string WorkspaceId,
    string? ExpectedPhone,
    Guid InstallationId,
    Guid StoreId,
    string StoreCode,
    string StoreName,
    string DeviceName,
    bool ReplaceOtherComputer,
    string? MachineId = null,
    string? Proof = null)
{
    /// <summary>
    /// Overrides the generated ToString so log lines omit the access token, phone, machine id and
    /// proof; only the store and installation ids appear.
    /// </summary>
    public override string ToString() =>
        $"connect store={StoreId} installation={InstallationId}";
}
