namespace Prilarex.Data;

using System.Diagnostics;

/// <summary>Power-cut fault injection. Inert unless the process is
/// launched with PRILAREX_FAULT="&lt;point&gt;:&lt;exit|throw|slow&gt;[:&lt;nth&gt;]" (comma-separated; without nth
/// the fault fires on every hit) or a Handler is set for the current execution context. Called ONLY inside open
/// transactions, so a fired fault is exactly "write/cache committed, COMMIT never ran" — the partition
/// named in the precheck determination. The ordering RULE is separately enforced by FaultWitness,
/// never by this class (the instrument must not decide its own verdict).</summary>
public static class Faults
{
    /// <summary>
    /// Read once at type load, so changing the variable later has no effect on a running process.
    /// </summary>
    private static readonly Dictionary<string, (string Mode, int Nth)> Env = Parse(Environment.GetEnvironmentVariable("PRILAREX_FAULT"));
    /// <summary>
    /// Hit counts live for the whole process and are shared by all threads; the lock guards them.
    /// </summary>
    private static readonly Dictionary<string, int> Hits = [];
    private static readonly AsyncLocal<Action<string>?> LocalHandler = new();

    /// <summary>Injects the failure decision for the current logical execution context.</summary>
    public static Action<string>? Handler { get => LocalHandler.Value; set => LocalHandler.Value = value; }

    public static void Hit(string point)
    {
        // The per-context handler runs before the environment rules and may throw on its own.
        Handler?.Invoke(point);
        if (Env.Count == 0 || !Env.TryGetValue(point, out var rule)) return;
        int count;
        lock (Hits) Hits[point] = count = Hits.GetValueOrDefault(point) + 1;
        // With an nth, only that one hit fires, e.g. "save:throw:3" fails on the third hit only.
        if (rule.Nth > 0 && count != rule.Nth) return;
        if (rule.Mode == "throw") throw new IOException("Injected fault at " + point);
        // "slow" stalls the thread for 15 seconds; any mode other than throw or slow kills the
        // process.
        if (rule.Mode == "slow") Thread.Sleep(15000);
        else { Console.Out.Flush(); Process.GetCurrentProcess().Kill(); Environment.FailFast("PRILAREX_FAULT " + point); }
    }

    private static Dictionary<string, (string, int)> Parse(string? s)
    {
        var d = new Dictionary<string, (string, int)>();
        foreach (var t in (s ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A bare point name means exit on every hit; an nth that does not parse becomes 0,
            // meaning every hit.
            var p = t.Split(':'); d[p[0]] = (p.Length > 1 ? p[1] : "exit", p.Length > 2 && int.TryParse(p[2], out var n) ? n : 0);
        }
        return d;
    }
}
