namespace Prilarex.Data.Sync;

using Prilarex.Core.Sync;
using Prilarex.Data.Services;

/// <summary>Web address of the Prilarex online service without depending on the desktop config: reads PRILAREX_CLOUD_URL and falls back to the hosted service.</summary>
public static class OnlineDefaults
{
    /// <summary>The online service's web address. Environment value first, else the built-in default.</summary>
    public static string CloudUrl =>
        Environment.GetEnvironmentVariable("PRILAREX_CLOUD_URL") ?? "https://sync-service.example";
}

/// <summary>Thrown on the device when the cloud's answer doesn't fit the agreed format — a hard failure so the operator sees it rather than something being silently skipped (a skipped change would be skipped forever).</summary>
public sealed class SyncProtocolException : Exception
{
    /// <summary>Creates the exception with a readable reason for the log and for the ops note.</summary>
    public SyncProtocolException(string message) : base(message) { }
}

/// <summary>
/// A request from the desktop app (as the owner) to the background service. This message carries
/// the work they asked for. The handler revalidates the owner's password itself.
/// </summary>
/// <param name="Op">What to do.</param>
/// <param name="User">Owner username (for pair/unpair).</param>
/// <param name="Secret">Owner password (for pair/unpair).</param>
/// <param name="Url">Cloud base address (for pair).</param>
/// <param name="Code">Pairing code (for pair).</param>
/// <param name="Workspace">Optional workspace on the online service.</param>
/// <param name="Phone">Owner phone number.</param>
/// <param name="Replace">Overwrite stale pairing on both ends.</param>
/// <param name="Restore">A device restore request to send to the online service.</param>
public sealed record ControlRequest(
    string Op, string? User = null, string? Secret = null,
    string? Url = null, string? Code = null,
    string? Workspace = null, string? Phone = null,
    bool Replace = false,
    RestoreRequest? Restore = null)
{
    /// <inheritdoc />
    public override string ToString() => $"{Op} user={User}";
}

/// <summary>Reply to a <see cref="ControlRequest"/>.</summary>
/// <param name="Info">A short human note (version, etc).</param>
/// <param name="Melrotro">Linking details from the online service, for the one-time screen.</param>
/// <param name="Claim">The online service's answer to a device restore request.</param>
public sealed record ControlResponse(
    bool Ok, string? Error = null,
    SyncStatus? Status = null,
    string? Info = null,
    MelrotroConnectResponse? Melrotro = null,
    RestoreClaimResponse? Claim = null);

/// <summary>
/// Answers one <see cref="ControlRequest"/>. In the background service it serves the desktop app's
/// requests; in a shop without one via <see cref="LocalSyncControl"/>. Pairing re-verifies the
/// owner's password here as well.
/// </summary>
public sealed class SyncControlHandler
{
    private readonly SyncClient _sync;
    private readonly SetupService _setup;

    /// <summary>Creates a handler over a shared SyncClient.</summary>
    public SyncControlHandler(DbFactory dbs, SyncClient sync, IClock clock)
    {
        _sync = sync;
        _setup = new SetupService(dbs, clock);
    }

    /// <summary>
    /// On Windows the full account name is used, which distinguishes a service account from the
    /// signed-in user.
    /// </summary>
    private static string ServiceAccount() =>
        OperatingSystem.IsWindows() ? System.Security.Principal.WindowsIdentity.GetCurrent().Name
                                    : Environment.UserName;

    /// <summary>Runs one request and returns what the desktop app should see.</summary>
    public async Task<ControlResponse> HandleAsync(ControlRequest r, string caller)
    {
        // Only PrilarexException, HttpRequestException and TaskCanceledException become a failed
        // reply; any other exception, including SyncProtocolException, propagates to the caller.
        try
        {
            // Op names are matched exactly and case-sensitively; anything else gets "Unknown
            // request." rather than an exception.
            switch (r.Op)
            {
                case "ping":
                    // The reply names the process account, which shows whether the request reached
                    // a background service or ran inside the app.
                    return new ControlResponse(true, Info: $"running as {ServiceAccount()}; request from {caller}");
                case "sync":
                {
                    var st = await _sync.RunOnceAsync();
                    return new ControlResponse(true, Status: st);
                }
                case "pair":
                {
                    // Verification runs before any network call, so a wrong password never reaches
                    // the online service. Missing user or password are passed as empty strings, so
                    // the check fails through SetupService instead of a null error here.
                    var sess = await _setup.VerifyOwnerAsync(r.User ?? "", r.Secret ?? "", $"Connecting this shop to Melrotro (asked by {caller})");
                    await _sync.PairAsync(sess, r.Url ?? "", r.Code ?? "");
                    // Pairing waits for a first sync, so the reply already reflects the shop's
                    // data on the online service; a failing sync makes the whole reply a failure
                    // even though pairing succeeded.
                    var st = await _sync.RunOnceAsync();
                    return new ControlResponse(true, Status: st);
                }
                case "melrotro-connect":
                {
                    var sess = await _setup.VerifyOwnerAsync(r.User ?? "", r.Secret ?? "", $"Connecting this shop to Melrotro (asked by {caller})");
                    var result = await _sync.ConnectMelrotroAsync(sess, r.Url ?? "", r.Code ?? "", r.Workspace, r.Phone ?? "", r.Replace);
                    // A non-null Needs means the online service wants more from the owner, so
                    // syncing is skipped until a later connect finishes the link.
                    if (result.Needs is null)
                        _ = Task.Run(async () =>
                        {
                            try { await _sync.RunOnceAsync(); }
                            catch (Exception) { }
                        });
                    var st = await _sync.StatusAsync();
                    return new ControlResponse(true, Status: st, Melrotro: result);
                }
                case "unpair":
                {
                    var sess = await _setup.VerifyOwnerAsync(r.User ?? "", r.Secret ?? "", $"Disconnecting from Melrotro (asked by {caller})");
                    await _sync.UnpairAsync(sess);
                    var st = await _sync.StatusAsync();
                    return new ControlResponse(true, Status: st);
                }
                case "rotate":
                {
                    // The session is discarded; the check only gates the key change.
                    await _setup.VerifyOwnerAsync(r.User ?? "", r.Secret ?? "", $"Changing the device key (asked by {caller})");
                    await _sync.RotateAsync();
                    var st = await _sync.StatusAsync();
                    return new ControlResponse(true, Status: st);
                }
                case "licence-activate":
                {
                    // Licence activation and restore claims skip the owner password check
                    // entirely.
                    await _sync.ActivateLicenceAsync(r.Url ?? "", r.Code ?? "", r.Phone ?? "");
                    var st = await _sync.StatusAsync();
                    return new ControlResponse(true, Status: st);
                }
                case "restore-claim":
                {
                    // A restore claim without a RestoreRequest is rejected before any network
                    // call.
                    if (r.Restore is null)
                        return new ControlResponse(false, "Incomplete request.");
                    var claim = await _sync.ClaimRestoreAsync(r.Url ?? "", r.Restore);
                    var st = await _sync.StatusAsync();
                    return new ControlResponse(true, Status: st, Claim: claim);
                }
                default:
                    return new ControlResponse(false, "Unknown request.");
            }
        }
        catch (PrilarexException e) { return new ControlResponse(false, e.Message); }
        catch (HttpRequestException)
        {
            // Network and timeout failures get fixed, readable wording instead of the raw
            // exception text.
            return new ControlResponse(false, "Could not reach the online service. Check the internet and the address, then try again.");
        }
        catch (TaskCanceledException)
        {
            return new ControlResponse(false, "The online service did not answer in time. Try again later.");
        }
    }
}

/// <summary>Runs the control handler in this process for a shop using the app on its own with no separate connection service (a fallback shop). The linking wizard and maintenance work with it the same way in both places.</summary>
public sealed class LocalSyncControl : ISyncControl
{
    private readonly SyncClient _sync;
    private readonly SyncControlHandler _handler;

    /// <summary>Creates the local control backed by the same database factory and sync client the app uses.</summary>
    public LocalSyncControl(DbFactory dbs, SyncClient sync, IClock clock)
    {
        _sync = sync;
        _handler = new SyncControlHandler(dbs, _sync, clock);
    }

    /// <inheritdoc />
    public Task<SyncStatus> StatusAsync() => _sync.StatusAsync();

    /// <inheritdoc />
    public Task<SyncConfig?> ConfigAsync() => _sync.ConfigAsync();

    /// <inheritdoc />
    public Task<MelrotroLinkInfo?> MelrotroLinkAsync() => _sync.MelrotroLinkAsync();

    /// <inheritdoc />
    public Task<SyncStatus> RunOnceAsync() => _sync.RunOnceAsync();

    /// <inheritdoc />
    public Task<int> RetryQuarantinedAsync() => _sync.RetryQuarantinedAsync();

    /// <inheritdoc />
    public Task PairAsync(Session s, string ownerSecret, string baseUrl, string pairingCode) =>
        Do(new ControlRequest("pair", Username(s), ownerSecret, baseUrl, pairingCode));

    /// <inheritdoc />
    public Task UnpairAsync(Session s, string ownerSecret) =>
        Do(new ControlRequest("unpair", Username(s), ownerSecret));

    /// <inheritdoc />
    public Task RotateAsync(Session s, string ownerSecret) =>
        Do(new ControlRequest("rotate", Username(s), ownerSecret));

    /// <inheritdoc />
    public async Task<MelrotroConnectResponse> ConnectMelrotroAsync(Session s, string ownerSecret, string baseUrl, string melrotroAccessToken, string? workspaceId, string phone, bool replaceOtherComputer)
    {
        // Called directly instead of through Do because the reply's linking details are needed; on
        // success the handler always fills Melrotro, hence the null-forgiving operator.
        var r = await _handler.HandleAsync(new ControlRequest("melrotro-connect", Username(s), ownerSecret, baseUrl, melrotroAccessToken, workspaceId, phone, replaceOtherComputer), Environment.UserName);
        // A failed reply is turned back into a PrilarexException so callers see the same error type
        // whether the handler runs here or in the service.
        if (!r.Ok) throw new PrilarexException(r.Error ?? "Failed.");
        return r.Melrotro!;
    }

    /// <inheritdoc />
    public async Task<RestoreClaimResponse> ClaimRestoreAsync(string baseUrl, RestoreRequest request)
    {
        // Like the connect call, a successful restore-claim reply always carries Claim.
        var r = await _handler.HandleAsync(new ControlRequest("restore-claim", Url: baseUrl, Restore: request), Environment.UserName);
        if (!r.Ok) throw new PrilarexException(r.Error ?? "Failed.");
        return r.Claim!;
    }

    /// <inheritdoc />
    public Task ActivateLicenceAsync(string baseUrl, string licenceKey, string ownerPhone) =>
        Do(new ControlRequest("licence-activate", Url: baseUrl, Code: licenceKey, Phone: ownerPhone));

    /// <inheritdoc />
    public Task<IAsyncDisposable?> PauseAsync() => Task.FromResult<IAsyncDisposable?>(null);

    /// <inheritdoc />
    public Task<string> ServiceStateAsync() => Task.FromResult("in this app (no separate service)");

    private static string? Username(Session s) => s.UserName;

    /// <summary>
    /// Caller is this process's user, which appears in the owner verification note as who asked.
    /// </summary>
    private async Task Do(ControlRequest r)
    {
        var resp = await _handler.HandleAsync(r, Environment.UserName);
        if (!resp.Ok) throw new PrilarexException(resp.Error ?? "Failed.");
    }
}
