using System.IO.Pipes;
using System.Text.Json;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Sync;

/// <summary>
/// The shop program's handle on the sync service: it talks over the named pipe instead of
/// keeping its own HTTP client and its own copy of the device key.
/// </summary>
public sealed class PipeSyncControl : ISyncControl
{
    /// <summary>The service's own Windows account. A pipe owned by it is trusted.</summary>
    public const string ServiceAccount = @"NT SERVICE\PrilarexSync";

    /// <summary>What <see cref="ServiceStateAsync"/> reports when the service is stopped and the
    /// shop program may not start it.</summary>
    public const string LeftStopped = "stopped: Setup left it stopped because this shop's data is not locked to the shop's Windows"
        + " account. Run Setup again with the shop's Windows user name, or call support.";

    /// <summary>What <see cref="ActivateLicenceAsync"/> reports when the service cannot be reached.</summary>
    public const string KeyNotSent = "Melrotro Prilarex's background service is not answering, so the licence key was not sent. Restart this"
        + " computer, then enter the key again.";

    /// <summary>
    /// The pipe name every request connects to; fixed for the life of this object.
    /// </summary>
    private readonly string _pipeName;
    /// <summary>
    /// Reads that need no service round trip go straight to the database through this client.
    /// </summary>
    private readonly SyncClient _dbOnly;

    /// <summary>
    /// The three service hooks default to the real service checks; tests or callers replace them
    /// through the init setters.
    /// </summary>
    public PipeSyncControl(string pipeName, SyncClient dbOnly)
    { _pipeName = pipeName; _dbOnly = dbOnly; ServiceQuery = ServiceHealth.Query;
      ServiceStart = ServiceHealth.TryStart; MayStart = () => true; }

    /// <summary>
    /// PRILAREX_PIPE, when set, wins over both names, so a demo and a live install can be pointed at
    /// any pipe.
    /// </summary>
    public static string PipeName(bool demo) => Environment.GetEnvironmentVariable("PRILAREX_PIPE")
        ?? (demo ? @"Prilarex.Sync.demo" : @"Prilarex.Sync");

    /// <summary>How the shop program reads the service; the default is the real one.</summary>
    public Func<ServiceCondition> ServiceQuery { get; init; }

    /// <summary>How the shop program starts the service; the default is the real one.</summary>
    public Func<TimeSpan, bool> ServiceStart { get; init; }

    /// <summary>May the shop program itself start the service when it finds it stopped?
    /// The default allows it.</summary>
    public Func<bool> MayStart { get; init; }

    public Task<SyncStatus> StatusAsync() => _dbOnly.StatusAsync();

    public Task<SyncConfig?> ConfigAsync() => _dbOnly.ConfigAsync();

    public Task<MelrotroLinkInfo?> MelrotroLinkAsync() => _dbOnly.MelrotroLinkAsync();

    public Task<int> RetryQuarantinedAsync() => _dbOnly.RetryQuarantinedAsync();

    public async Task<SyncStatus> RunOnceAsync()
    {
        // Asks the service to sync, allowing five minutes for an answer; a reply without a status
        // falls back to reading status from the database.
        try { return (await CallAsync(new ControlRequest("sync", null, null, null, null, null, null, false, null), TimeSpan.FromMinutes(5))).Status
                    ?? await StatusAsync(); }
        catch (PrilarexException) { }
        // Only when the pipe failed, the service is found stopped, starting it is allowed and it
        // starts within 20 seconds is the sync asked for a second time.
        if (MayStart() && ServiceQuery() == ServiceCondition.Stopped
            && ServiceStart(TimeSpan.FromSeconds(20)))
        { try { return (await CallAsync(new ControlRequest("sync", null, null, null, null, null, null, false, null), TimeSpan.FromMinutes(5))).Status
                    ?? await StatusAsync(); }
          catch (PrilarexException) { } }
        // Every failed path still ends in a status read, so this method reports rather than throws
        // when the service is unreachable.
        return await StatusAsync();
    }

    public async Task PairAsync(Session s, string ownerSecret, string baseUrl, string pairingCode)
        => Check(await CallAsync(new ControlRequest("pair", s.UserName, ownerSecret, baseUrl, pairingCode, null, null, false, null), TimeSpan.FromMinutes(3)));

    public async Task UnpairAsync(Session s, string ownerSecret)
        => Check(await CallAsync(new ControlRequest("unpair", s.UserName, ownerSecret, null, null, null, null, false, null), TimeSpan.FromMinutes(1)));

    public async Task<MelrotroConnectResponse> ConnectMelrotroAsync(Session s, string ownerSecret, string baseUrl,
        string melrotroAccessToken, string workspaceId, string? phone, bool replaceOtherComputer)
    {
        var r = await CallAsync(new ControlRequest("melrotro-connect", s.UserName, ownerSecret, baseUrl,
            melrotroAccessToken, workspaceId, phone, replaceOtherComputer, null), TimeSpan.FromMinutes(3));
        Check(r);
        // After Check passes, the answer to a connect request is taken to carry the connection
        // details.
        return r.Melrotro!;
    }

    public async Task RotateAsync(Session s, string ownerSecret)
        => Check(await CallAsync(new ControlRequest("rotate", s.UserName, ownerSecret, null, null, null, null, false, null), TimeSpan.FromMinutes(2)));

    public async Task ActivateLicenceAsync(string baseUrl, string licenceKey, string ownerPhone)
    {
        ControlResponse r;
        // Any pipe failure is replaced by one fixed sentence, so the user always sees the same
        // licence advice whatever broke.
        try { r = await CallAsync(new ControlRequest("licence-activate", null, null, baseUrl, licenceKey, null, ownerPhone, false, null), TimeSpan.FromMinutes(2)); }
        catch (PrilarexException) { throw new PrilarexException(KeyNotSent); }
        // A refusal from the service is not translated; its own error text reaches the user.
        Check(r);
    }

    public async Task<RestoreClaimResponse> ClaimRestoreAsync(string baseUrl, RestoreRequest request)
    {
        var r = await CallAsync(new ControlRequest("restore-claim", null, null, baseUrl, null, null, null, false, request), TimeSpan.FromMinutes(3));
        Check(r);
        // Check has passed, so the answer is taken to carry the claim.
        return r.Claim!;
    }

    public async Task<string> ServiceStateAsync()
    {
        // A short eight-second limit: this is a health check, and an answer without text counts as
        // running.
        try { return (await CallAsync(new ControlRequest("ping", null, null, null, null, null, null, false, null), TimeSpan.FromSeconds(8))).Info ?? "running"; }
        catch (PrilarexException e)    // no pipe: look at the service itself, and say what is needed
        {
            // Only reached when the pipe failed; the service's own state decides which advice is
            // shown.
            switch (ServiceQuery())
            {
                case ServiceCondition.NotWindows:
                    return e.Message;
                case ServiceCondition.NotInstalled:
                    return "not installed on this computer. Run the Melrotro Prilarex installer again (billing works meanwhile).";
                case ServiceCondition.Starting:
                    return "starting (Windows starts it about a minute after signing in). Check again shortly.";
                case ServiceCondition.Stopped:
                    // When starting is not allowed, the message says why Setup left it stopped
                    // instead of trying.
                    if (!MayStart()) return LeftStopped;
                    // Started but not yet answering is reported as getting ready, not as a
                    // failure.
                    if (ServiceStart(TimeSpan.FromSeconds(20)))
                        try
                        {
                            var r2 = await CallAsync(new ControlRequest("ping", null, null, null, null, null, null, false, null), TimeSpan.FromSeconds(8));
                            return "was stopped and has been started again: " + (r2.Info ?? "running");
                        }
                        catch (PrilarexException) { return "was stopped and has been started again; it is still getting ready."; }
                    return "stopped, and could not be started from here. Restart the computer; "
                        + "if it stays stopped, run the Melrotro Prilarex installer again.";
                case ServiceCondition.Running:
                    return "running but not answering yet (busy uploading or starting up). Check again in a minute.";
                default:
                    return e.Message;
            }
        }
    }

    /// <summary>
    /// Pauses the sync service and keeps it paused until the returned object is disposed.
    /// Null if the service could not be reached or did not agree to pause.
    /// </summary>
    public async Task<IAsyncDisposable?> PauseAsync()
    {
        NamedPipeClientStream? pipe = null;
        try
        {
            // The connection stays open after the answer: the service holds its pause for as long
            // as this pipe lives.
            pipe = await ConnectAsync(TimeSpan.FromSeconds(3));
            var writer = new StreamWriter(pipe) { AutoFlush = true };
            var reader = new StreamReader(pipe);
            await writer.WriteLineAsync(JsonSerializer.Serialize(
                new ControlRequest("pause", null, null, null, null, null, null, false, null), Json.Options));
            // The service may wait up to two minutes for the gate before answering, so five
            // minutes leaves room.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5)); // until the answer
            var line = await reader.ReadLineAsync(cts.Token);
            // Anything other than an explicit yes closes the pipe, which also lets the service
            // drop any turn it took.
            if (line is null || !(JsonSerializer.Deserialize<ControlResponse?>(line, Json.Options)?.Ok ?? false))
            { await pipe.DisposeAsync(); return null; }
            // Ownership of the pipe and writer passes to the returned object; this method no
            // longer disposes them.
            return new Paused(pipe, writer);
        }
        catch (Exception e) when (e is PrilarexException or IOException or OperationCanceledException or JsonException)
        { if (pipe is not null) await pipe.DisposeAsync(); return null; }
    }

    /// <summary>
    /// Holds the pause for the life of one object. Dispose asks the service to resume on the
    /// same pipe, then closes it.
    /// </summary>
    private sealed class Paused(NamedPipeClientStream pipe, StreamWriter w) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            try { await w.WriteLineAsync(JsonSerializer.Serialize(
                new ControlRequest("resume", null, null, null, null, null, null, false, null), Json.Options)); }
            catch (IOException) { } // the service went away
            // Closing the pipe alone also ends the pause on the service side, so a lost resume
            // line leaves nothing held.
            await pipe.DisposeAsync();
        }
    }

    private static void Check(ControlResponse r)
    {
        // A refusal with no text still gets a sentence, so callers never show an empty error.
        if (!r.Ok) throw new PrilarexException(r.Error ?? "The Melrotro Prilarex Sync service refused the request.");
    }

    private async Task<NamedPipeClientStream> ConnectAsync(TimeSpan timeout)
    {
        // Identification level lets the server learn who is calling for its log without being able
        // to act as that user.
        var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
            System.Security.Principal.TokenImpersonationLevel.Identification);
        // The whole timeout goes to one connect call; each failure branch disposes the pipe before
        // throwing.
        try { await pipe.ConnectAsync((int)timeout.TotalMilliseconds); }
        catch (TimeoutException) { await pipe.DisposeAsync(); throw new PrilarexException("The Melrotro Prilarex Sync service is not running. Billing is not affected; support can start it (services.msc › Melrotro Prilarex Sync)."); }
        catch (UnauthorizedAccessException) { await pipe.DisposeAsync(); throw new PrilarexException("This Windows account is not allowed to talk to the Melrotro Prilarex Sync service. Ask support to add it to \"Prilarex Shop Users\"."); }
        // The owner is checked after connecting but before any byte is written, so secrets in a
        // request never reach an unchecked pipe.
        if (OperatingSystem.IsWindows() && !IsTrustedServer(pipe))
        { await pipe.DisposeAsync(); throw new PrilarexException("The Melrotro Prilarex Sync connection on this computer is not genuine (wrong owner). Nothing was sent. Call support."); }
        return pipe;
    }

    /// <summary>
    /// Checks the owner of the pipe the name resolved to before anything is sent, so that a pipe
    /// another program created under the same name is refused. Only pipes owned by LocalSystem,
    /// Administrators or the service's own account pass.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool IsTrustedServer(NamedPipeClientStream pipe)
    {
        // An owner that cannot be read as a SID fails the check.
        var owner = pipe.GetAccessControl().GetOwner(
            typeof(System.Security.Principal.SecurityIdentifier)) as System.Security.Principal.SecurityIdentifier;
        if (owner is null) return false;
        // LocalSystem and Administrators are always theirs to use.
        if (owner.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid)
            || owner.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid))
            return true;
        // The service's own account; comparing SIDs handles username-case differences.
        try
        {
            var expected = (System.Security.Principal.SecurityIdentifier)
                new System.Security.Principal.NTAccount(ServiceAccount).Translate(
                    typeof(System.Security.Principal.SecurityIdentifier));
            // A service account that does not exist on this computer cannot own the pipe, so the
            // mapping error counts as untrusted.
            return owner == expected;
        }
        catch (System.Security.Principal.IdentityNotMappedException) { return false; }
    }

    /// <summary>
    /// One question to the service, then its answer. A broken connection is translated to a sentence
    /// that points at the fix.
    /// </summary>
    private async Task<ControlResponse> CallAsync(ControlRequest r, TimeSpan timeout)
    {
        // Each call uses a fresh connection that is disposed on return; the three-second connect
        // limit is separate from the answer timeout.
        await using var pipe = await ConnectAsync(TimeSpan.FromSeconds(3));
        var writer = new StreamWriter(pipe) { AutoFlush = true };
        var reader = new StreamReader(pipe);
        try { await writer.WriteLineAsync(JsonSerializer.Serialize(r, Json.Options)); }
        catch (IOException) { throw new PrilarexException("The Melrotro Prilarex Sync service closed the connection. Try again."); }
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            // End of stream before a line means the service hung up without answering.
            var line = await reader.ReadLineAsync(cts.Token)
                ?? throw new PrilarexException("The Melrotro Prilarex Sync service closed the connection. Try again.");
            return JsonSerializer.Deserialize<ControlResponse?>(line, Json.Options)
                ?? throw new PrilarexException("Unexpected answer from the Melrotro Prilarex Sync service.");
        }
        catch (OperationCanceledException) { throw new PrilarexException("The Melrotro Prilarex Sync service did not answer in time. Try again."); }
        catch (IOException) { throw new PrilarexException("The Melrotro Prilarex Sync service closed the connection. Try again."); }
    }
}
