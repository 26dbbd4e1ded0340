namespace Prilarex.Presentation;

/// <summary>
/// Last-wins handoff between an async producer and its display: only the latest Ask's
/// answer is kept, and each answer can ask whether it is still the latest.
/// </summary>
public sealed class LastSearch
{
    private int _asked;
    private Task _answer = Task.CompletedTask;
    private readonly object _keep = new();

    /// <summary>Returns the answer's task.</summary>
    public Task Ask(Func<Func<bool>, Task> answer)
    {
        // Each Ask takes a new number. Its answer stays current only while no later Ask has raised
        // _asked.
        int mine = Interlocked.Increment(ref _asked);
        Task t = answer(() => mine == Volatile.Read(ref _asked));

        // Keep the task only if no later Ask came in while it ran.
        lock (_keep)
        {
            if (mine == Volatile.Read(ref _asked))
                Volatile.Write(ref _answer, t);
        }
        // The task is returned even when it was superseded, so the caller can still await it.
        return t;
    }

    /// <summary>
    /// Completes when the last answer handed off has finished, faulted or not.
    /// </summary>
    public async Task AnsweredAsync()
    {
        // Loops because a newer Ask can replace _answer while the old one is awaited. WhenAny
        // never throws, so faults are not rethrown.
        while (Volatile.Read(ref _answer) is { IsCompleted: false } t)
            await Task.WhenAny(t);
    }
}
