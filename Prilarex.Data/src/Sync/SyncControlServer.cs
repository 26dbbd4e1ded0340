using System.IO.Pipes;
using System.Text.Json;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Sync;

/// <summary>
/// The sync service's pipe server: one short question in, one answer out, on the same pipe.
/// Each conversation is served on its own while the loop waits for the next caller; the loop
/// only stops when the service does.
/// </summary>
public sealed class SyncControlServer(
    string pipeName,
    SyncControlHandler handler,
    SyncGate gate,
    Func<PipeSecurity?>? security = null,  // per instance: ACLs are mutable and not thread-safe to share
    Action<string>? log = null)
{
    /// <summary>
    /// Pipe name shared with the client side.
    /// </summary>
    private readonly string _pipeName = pipeName;
    private readonly SyncControlHandler _handler = handler;
    private readonly SyncGate _gate = gate;
    /// <summary>
    /// A factory, so each new server instance gets its own security object.
    /// </summary>
    private readonly Func<System.IO.Pipes.PipeSecurity?>? _security = security;
    private readonly Action<string>? _log = log;

    /// <summary>Runs until the token is cancelled (the service stopped).</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A new server instance is made before each wait, so one caller never blocks the next
            // from connecting.
            var server = Create();
            try { await server.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException) { await server.DisposeAsync(); break; }

            // Each conversation runs unawaited; its failures are caught inside ServeAsync, never
            // here.
            _ = Task.Run(() => ServeAsync(server, ct));
        }
    }

    private NamedPipeServerStream Create()
    {
        // With no security factory, or off Windows, the pipe gets default access rules.
        if (OperatingSystem.IsWindows() && _security?.Invoke() is { } sec)
            return NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut,
                8, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                0, 0, sec, HandleInheritability.None);
        return new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
            8, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    /// <summary>
    /// One conversation. A pause holds the sync gate until the caller hangs up or the limit runs
    /// out; any other question is handled inside the gate and answered. One turn's trouble must
    /// not take the service down.
    /// </summary>
    private async Task ServeAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        await using var _ = server;
        try
        {
            var rd = new StreamReader(server);
            var w = new StreamWriter(server) { AutoFlush = true };
            var line = await rd.ReadLineAsync(ct);
            // A line over 8192 characters is dropped unread, before any JSON parsing.
            if (line is null || line.Length > 8192) return;  // no one spoke, or this is no question of ours

            var req = JsonSerializer.Deserialize<ControlRequest?>(line, Json.Options);
            if (req is null) return;
            // The caller name is read after the first line arrives, since impersonation needs data
            // from the client.
            var caller = Caller(server);

            // Pause keeps the gate's turn for the caller's own pace -- the shop data is untouchable
            // while it holds this turn -- until the caller hangs up or the limit runs out.
            if (req.Op == "pause")
            {
                // Waits at most two minutes for the sync loop to finish its turn; on timeout the
                // caller is told it is busy.
                if (!await _gate.TryPauseAsync(TimeSpan.FromMinutes(2), ct))
                { await w.WriteLineAsync(JsonSerializer.Serialize(new ControlResponse(false, "Busy; try again.", null, null, null, null), Json.Options)); return; }
                // From here on the gate is held, so the finally must release it whatever happens.
                try
                {
                    _log?.Invoke("Paused by " + caller);
                    await w.WriteLineAsync(JsonSerializer.Serialize(new ControlResponse(true, null, null, null, null, null), Json.Options));
                    using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Example: a pause taken at 10:00 is released by 10:15 even if the shop
                    // program never hangs up.
                    limit.CancelAfter(TimeSpan.FromMinutes(15)); // never leave the shop frozen if its program died
                    // Any line or end of stream from the caller ends the pause; its content is not
                    // read.
                    try { await rd.ReadLineAsync(limit.Token); } catch (OperationCanceledException) { /* caller gone or limit reached */ }
                }
                finally { _gate.Resume(); _log?.Invoke("Resumed"); }
                return;
            }

            _log?.Invoke($"Control request {req.Op} from {caller}");
            ControlResponse response;
            // The gate is released before the answer is written, so a slow reader cannot hold up
            // the sync loop.
            await _gate.EnterAsync(ct);   // one database conversation at a time, shared with the sync loop
            try
            {
                response = await _handler.HandleAsync(req, caller);
            }
            finally
            {
                _gate.Exit();
            }
            await w.WriteLineAsync(JsonSerializer.Serialize(response, Json.Options));
        }
        catch (Exception ex) when (ex is IOException or JsonException or OperationCanceledException or ObjectDisposedException)
        { _log?.Invoke("Control connection ended: " + ex.GetType().Name); }  // one turn's trouble must not take the service down
    }

    /// <summary>Who is asking, for the log.</summary>
    private static string Caller(NamedPipeServerStream s)
    {
        if (!OperatingSystem.IsWindows()) return Environment.UserName;
        // Impersonation can fail once the caller has gone, so an unknown name is logged instead.
        try { return s.GetImpersonationUserName(); }
        catch (IOException) { return "unknown"; }
    }
}
