using System.Globalization;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// Prints a receipt. The store plugs a printer in or it does not — putting
/// printing behind this seam is what keeps the sale unchanged when one is absent.
/// </summary>
public interface IReceiptPrinter
{
    /// <exception cref="IOException">The printer could not be reached or refused the job.</exception>
    Task PrintAsync(IReadOnlyList<ReceiptLine> lines, string format, CancellationToken ct = default);

    /// <summary>
    /// Prints a GST invoice. A printer that cannot print one refuses it with an
    /// <see cref="IOException"/>.
    /// </summary>
    Task PrintInvoiceAsync(InvoiceModel invoice, CancellationToken ct = default)
        => Task.FromException(new IOException("This printer cannot print a GST invoice."));

    /// <summary>
    /// This printer cannot print the retailer's receipt format — it prints text
    /// only.
    /// </summary>
    bool PrintsTextOnly => false;

    /// <summary>
    /// The system's own default printer, by the name the OS gives it, or null
    /// when the system has none set.
    /// </summary>
    string? WindowsDefault => null;

    /// <summary>
    /// Tells the printer that the installed printers changed.
    /// </summary>
    void PrintersChanged() { }

    /// <summary>
    /// The roll the printer <i>reports</i>, in millimetres — or null for a printer
    /// that reports none.
    /// </summary>
    double? PaperWidthMm(string printer) => null;
}

/// <summary>
/// A press of Cancel on the printer's own dialog — not a fault.
/// </summary>
public sealed class PrintCancelledException(Exception? inner = null)
    : IOException("The print was cancelled. Nothing was printed.", inner);

/// <summary>
/// A label printer that never touches hardware. <see cref="Fail"/> and
/// <see cref="Cancel"/> let a test prove how a failed or cancelled label job reads.
/// </summary>
public sealed class SimulatedLabelPrinter : ILabelPrinter
{
    public bool Fail { get; set; }

    public bool Cancel { get; set; }

    /// <summary>Cancel presses met.</summary>
    public int Cancelled { get; private set; }

    public Task<bool> PrintAsync(IReadOnlyList<LabelModel> labels, LabelLayout layout, string printerName, bool choosePrinter, CancellationToken ct = default)
    {
        // The fault check runs before the cancel check, so with both set the job reads as a
        // failure and Cancelled stays unchanged.
        if (Fail) throw new IOException("Label printer offline (simulated)");
        if (Cancel)
        {
            Cancelled++;
            throw new PrintCancelledException();
        }
        // Only a job that neither failed nor was cancelled is recorded, so Jobs holds only what
        // would have reached the printer.
        Jobs.Add((labels, layout));
        return Task.FromResult(true);
    }

    public List<(IReadOnlyList<LabelModel> Labels, LabelLayout Layout)> Jobs { get; } = new();
}

/// <summary>
/// A printer that never touches hardware, so tests need no spooler.
/// <see cref="Fail"/> lets a test prove the sale outlives the print.
/// </summary>
public sealed class SimulatedPrinter : IReceiptPrinter
{
    public bool Fail { get; set; }

    /// <summary>Set to make this printer declare that it prints text only.</summary>
    public bool PrintsTextOnly { get; set; }

    /// <summary>The default printer this simulated system reports.</summary>
    public string? WindowsDefault { get; set; }

    /// <summary>
    /// The widths this printer reports, keyed by printer name — empty means it
    /// reports none.
    /// </summary>
    public Dictionary<string, double> PaperWidths { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The name is trimmed before lookup and the dictionary ignores case, so " Thermal " and
    /// "thermal" find the same width.
    /// </summary>
    public double? PaperWidthMm(string printer)
        => PaperWidths.TryGetValue(printer.Trim(), out var mm) ? mm : null;

    /// <summary>How many times the printers were reported changed.</summary>
    public int PrintersChangedCount { get; private set; }

    public void PrintersChanged() => PrintersChangedCount++;

    /// <summary>
    /// When set, simulates the retailer pressing Cancel on the dialog:
    /// <see cref="PrintCancelledException"/>, never <see cref="Fail"/>, because
    /// the two read completely differently and a test has to be able to prove it.
    /// </summary>
    public bool Cancel { get; set; }

    /// <summary>Cancel presses met — proves they were met, not just that the field was set.</summary>
    public int Cancelled { get; private set; }

    public Task PrintAsync(IReadOnlyList<ReceiptLine> lines, string format, CancellationToken ct = default)
    {
        // The checks run in the same order as the label printer's: fault first, then cancel, then
        // record.
        if (Fail) throw new IOException("Printer offline (simulated)");
        if (Cancel)
        {
            Cancelled++;
            throw new PrintCancelledException();
        }
        Printed.Add((lines, format));
        return Task.CompletedTask;
    }

    /// <summary>
    /// What printing an invoice <i>received</i>. Recorded here, because the
    /// interface's default refuses the invoice.
    /// </summary>
    public Task PrintInvoiceAsync(InvoiceModel invoice, CancellationToken ct = default)
    {
        // Same order as PrintAsync, and a cancel here raises the same Cancelled count, so that
        // count covers receipts and invoices together.
        if (Fail) throw new IOException("Printer offline (simulated)");
        if (Cancel)
        {
            Cancelled++;
            throw new PrintCancelledException();
        }
        Invoices.Add(invoice);
        return Task.CompletedTask;
    }

    public List<(IReadOnlyList<ReceiptLine> Lines, string Format)> Printed { get; } = new();
    public List<InvoiceModel> Invoices { get; } = new();
}

/// <summary>
/// A drawer with nothing attached, and one that jams.
/// </summary>
public sealed class SimulatedDrawer : ICashDrawer
{
    /// <summary>How many kicks were acknowledged — proves the drawer answered, not
    /// just that the attempt was made.</summary>
    public int Opened { get; private set; }

    /// <summary>When set, the kick cannot reach the drawer.</summary>
    public bool Fail { get; set; }

    public Task<bool> OpenAsync(CancellationToken ct = default)
    {
        // Only a kick that reached the drawer is counted, and the returned flag always agrees with
        // that count.
        if (!Fail) Opened++;
        return Task.FromResult(!Fail);
    }
}

/// <summary>
/// No scale on the bench, or one that is asleep — either way the retailer keys
/// the weight.
/// </summary>
public sealed class SimulatedScale : IScale
{
    /// <summary>
    /// What the next read will report, or null for nothing readable.
    /// </summary>
    public decimal? NextKg { get; set; }

    /// <summary>
    /// Returns whatever was set, unchanged, on every read, until a test changes it.
    /// </summary>
    public Task<decimal?> ReadKgAsync(CancellationToken ct = default)
        => Task.FromResult(NextKg);
}

/// <summary>
/// Reads a scale's display into kilograms — split from the port read, so the
/// shapes a display sends are tested without one plugged in. A frame marked
/// unstable (<c>US</c>) or unreadable (<c>?</c>) gives null, as does a negative
/// weight; a <c>W:</c> frame or a trailing <c>g</c> is read as grams.
/// </summary>
public static class ScaleProtocol
{
    public static decimal? Parse(string frame)
    {
        var text = frame.Trim();
        // An unstable or unreadable frame is rejected before any digits are read, so a weight that
        // is still settling is never reported.
        if (text.StartsWith("US", StringComparison.OrdinalIgnoreCase) || text.Contains('?')) return null;
        var reversed = text.StartsWith("W:", StringComparison.OrdinalIgnoreCase);
        // Skips any prefix up to the first digit or minus sign, then keeps digits, dots and minus
        // signs, so "ST,GS,+001.250kg" yields "001.250" and a trailing unit is left out of the
        // number.
        var digits = new string(text.SkipWhile(c => !char.IsDigit(c) && c != '-').TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
        // A negative reading, such as a tare below zero, gives null just like an unreadable one,
        // so callers only ever see null or a value of zero or more.
        if (!decimal.TryParse(digits, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || value < 0) return null;
        // Grams become kilograms: "W:1250" or "1250 g" gives 1.25, while "1.25 kg" is left as it
        // is because it ends in "kg".
        if (reversed || (text.EndsWith("g", StringComparison.OrdinalIgnoreCase) && !text.EndsWith("kg", StringComparison.OrdinalIgnoreCase))) value /= 1000m;
        // Rounding to three places keeps the result to whole grams.
        return decimal.Round(value, 3);
    }
}
