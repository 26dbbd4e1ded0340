namespace Prilarex.Presentation;

/// <summary>
/// What paper width each printer takes, remembered for the session and handed out to whoever
/// asks — the widths are registry reads behind spooler calls. Asked once per printer per session
/// and kept, and forgotten when a printer is added, removed or renamed.
/// </summary>
public sealed class PrinterPapers
{
    /// <summary>
    /// Returns null when the printer gives no answer. Null is never cached, so the next call asks
    /// again.
    /// </summary>
    private readonly Func<string, double?> _ask;
    private readonly Dictionary<string, double> _known;
    private readonly object _gate;

    public PrinterPapers(Func<string, double?> ask)
    {
        _ask = ask;

        _known = new(StringComparer.OrdinalIgnoreCase);
        _gate = new();
    }

    /// <summary>The printer's paper width — kept per session, asked once.</summary>
    public double? WidthMm(string printer)
    {
        var name = printer.Trim();

        lock (_gate)
            if (_known.TryGetValue(name, out var kept))
                return kept;

        // The read runs outside the lock: two concurrent reads may both ask, and the answer is
        // kept once. Only what was ANSWERED is remembered.
        var found = _ask(name);

        if (found is { } mm)
            lock (_gate)
                _known[name] = mm;

        return found;
    }

    public void Forget()
    {
        lock (_gate) _known.Clear();
    }

    /// <summary>
    /// Drops one printer only. The name is trimmed here too, to match the key stored by WidthMm.
    /// </summary>
    public void Forget(string printer)
    {
        lock (_gate) _known.Remove(printer.Trim());
    }
}
