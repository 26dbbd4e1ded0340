namespace Prilarex.Presentation;

/// <summary>
/// Each printer's driver name, remembered for the session and handed out to whoever asks — the
/// drivers are registry reads behind spooler calls, asked ONCE per printer per session and kept.
/// </summary>
public sealed class PrinterDrivers
{
    /// <summary>
    /// Looks up a printer's driver; it may return null when it gets no answer.
    /// </summary>
    private readonly Func<string, string?> _ask;
    private readonly Dictionary<string, string> _known;
    private readonly object _gate;

    public PrinterDrivers(Func<string, string?> ask)
    {
        _ask = ask;

        // Names are compared ignoring case, so "POS-80" and "pos-80" share one entry.
        _known = new(StringComparer.OrdinalIgnoreCase);
        _gate = new();
    }

    /// <summary>The printer's driver name, asked once and kept.</summary>
    public string? Driver(string printer)
    {
        var name = printer.Trim();

        // The lookup runs outside the lock, so a slow spooler never blocks other callers. Two
        // callers that miss at once may both ask.
        lock (_gate)
            if (_known.TryGetValue(name, out var kept))
                return kept;

        var found = _ask(name);

        if (found is not null)  // a read that said nothing is retried, not remembered
            lock (_gate)
                _known[name] = found;

        return found;
    }

    /// <summary>Whether the printer's driver is the text-only terminal driver.</summary>
    public bool TextOnly(string printer) => BillPrinting.TextOnlyDriver(Driver(printer));

    /// <summary>A printer added, renamed, or its driver changed means its old answer is no answer to be kept.</summary>
    public void Forget()
    {
        lock (_gate) _known.Clear();
    }

    /// <summary>
    /// Awaits a print; if it fails, the printer's kept driver is forgotten so it is asked again.
    /// </summary>
    public async Task Watch(string printer, Task print)
    {
        // Any failure drops the kept driver for this printer, including a cancel, before the error
        // is thrown on.
        try { await print; }
        catch
        {
            lock (_gate) _known.Remove(printer.Trim());
            throw;
        }
    }
}
