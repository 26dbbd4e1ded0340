namespace Prilarex.Data.Sync;

/// <summary>
/// One conversation at a time on the device database. The background sync loop and the shop
/// program's questions take turns and must not interleave.
/// </summary>
public sealed class SyncGate
{
    /// <summary>
    /// A single slot: the pause and ordinary requests share this one turn.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    public Task EnterAsync(CancellationToken ct) => _lock.WaitAsync(ct);
    public void Exit() => _lock.Release();

    /// <summary>
    /// Hold the turn for the caller's own pace, waiting up to <paramref name="wait"/> to get it.
    /// False if the turn could not be had in time. Pair with <see cref="Resume"/>.
    /// </summary>
    public Task<bool> TryPauseAsync(TimeSpan wait, CancellationToken ct) => _lock.WaitAsync(wait, ct);
    /// <summary>
    /// Releases the same slot EnterAsync takes; calling it without holding a turn would let two
    /// conversations in at once.
    /// </summary>
    public void Resume() => _lock.Release();
}
