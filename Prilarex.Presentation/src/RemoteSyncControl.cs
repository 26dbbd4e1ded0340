using System.Reflection;
using Prilarex.Core.Sync;
using Prilarex.Data;
using Prilarex.Data.Remote;
using Prilarex.Data.Sync;

namespace Prilarex.Presentation;

/// <summary>
/// A counter's handle on sync: the shop's server holds the shop's data and its link with
/// Melrotro, so every question and every act goes to the server's own sync control, over the
/// same wire as the forwarded services (<see cref="RemoteServices"/>, service name
/// <c>ISyncControl</c>). The signed-in session travels as the connection's session, not as an
/// argument.
/// </summary>
public sealed class RemoteSyncControl(ServerConnection server) : ISyncControl
{
    /// <summary>The name the server knows this control by.</summary>
    const string Service = nameof(ISyncControl);

    /// <summary>The interface's own method, whose parameters say what travels.</summary>
    static MethodInfo Method(string name) => typeof(ISyncControl).GetMethod(name)!;

    Task<T> Ask<T>(string name, params object?[] args) => RemoteServices.CallAsync<T>(server, Service, Method(name), args);

    Task Tell(string name, params object?[] args) => RemoteServices.SendAsync(server, Service, Method(name), args);

    /// <inheritdoc />
    public Task<SyncStatus> StatusAsync() => Ask<SyncStatus>(nameof(StatusAsync));

    /// <inheritdoc />
    public Task<SyncConfig?> ConfigAsync() => Ask<SyncConfig?>(nameof(ConfigAsync));

    /// <inheritdoc />
    public Task<MelrotroLinkInfo?> MelrotroLinkAsync() => Ask<MelrotroLinkInfo?>(nameof(MelrotroLinkAsync));

    /// <inheritdoc />
    public Task<SyncStatus> RunOnceAsync() => Ask<SyncStatus>(nameof(RunOnceAsync));

    /// <inheritdoc />
    public Task PairAsync(Session s, string ownerSecret, string baseUrl, string pairingCode) =>
        Tell(nameof(PairAsync), s, ownerSecret, baseUrl, pairingCode);

    /// <inheritdoc />
    public Task<MelrotroConnectResponse> ConnectMelrotroAsync(Session s, string ownerSecret, string baseUrl,
        string melrotroAccessToken, string workspaceId, string phone, bool replaceOtherComputer) =>
        Ask<MelrotroConnectResponse>(nameof(ConnectMelrotroAsync), s, ownerSecret, baseUrl, melrotroAccessToken,
            workspaceId, phone, replaceOtherComputer);

    /// <inheritdoc />
    public Task UnpairAsync(Session s, string ownerSecret) => Tell(nameof(UnpairAsync), s, ownerSecret);

    /// <inheritdoc />
    public Task RotateAsync(Session s, string ownerSecret) => Tell(nameof(RotateAsync), s, ownerSecret);

    /// <inheritdoc />
    public Task<RestoreClaimResponse> ClaimRestoreAsync(string baseUrl, RestoreRequest request) =>
        Ask<RestoreClaimResponse>(nameof(ClaimRestoreAsync), baseUrl, request);

    /// <inheritdoc />
    public Task ActivateLicenceAsync(string baseUrl, string licenceKey, string ownerPhone) =>
        Tell(nameof(ActivateLicenceAsync), baseUrl, licenceKey, ownerPhone);

    /// <inheritdoc />
    public Task<int> RetryQuarantinedAsync() => Ask<int>(nameof(RetryQuarantinedAsync));

    /// <summary>
    /// A counter restores nothing, so it has no sync of its own to hold: the server pauses its
    /// own while it restores. Nothing to release.
    /// </summary>
    public Task<IAsyncDisposable?> PauseAsync() => Task.FromResult<IAsyncDisposable?>(null);

    /// <inheritdoc />
    public Task<string> ServiceStateAsync() => Ask<string>(nameof(ServiceStateAsync));
}
