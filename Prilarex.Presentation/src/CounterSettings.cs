/*
 * Holds this PC's overrides of the store-wide policy and keeps them in a JSON file at the path
 * given to Load. Load returns settings that remember that path, or defaults when the file is
 * missing or unreadable. Apply lays the non-null overrides onto a copy of the company policy.
 * Capture moves the printer, scale and drawer fields out of a policy the Settings screen edited
 * into this object, saves it, and returns that policy with those fields reset to the company's
 * values. ShowHindi is stored and saved, but neither Apply nor Capture reads or sets it.
 */
using Prilarex.Core;
using Prilarex.Data;
using System.Text.Json;

namespace Prilarex.Presentation;

public sealed class CounterSettings
{
    public string? PrinterName { get; set; }
    public string? PrintFormat { get; set; }

    /// <summary>Official invoices can use another printer.</summary>
    public string? InvoicePrinterName { get; set; }

    /// <summary>Print Rs. instead of the rupee sign.</summary>
    public bool? PrintRsForRupee { get; set; }

    /// <summary>Separate barcode-label printer.</summary>
    public string? LabelPrinterName { get; set; }

    /// <summary>Open the cash drawer on cash sales.</summary>
    public bool? OpenDrawerOnCash { get; set; }

    /// <summary>This PC's weighing-scale serial port.</summary>
    public string? ScalePort { get; set; }
    public int? ScaleBaud { get; set; }

    /// <summary>Whether this counter shows Hindi labels.</summary>
    public bool? ShowHindi { get; set; }

    /// <summary>
    /// Because this is a private field, the serializer neither writes nor reads it. It stays empty
    /// on an instance made with new() instead of Load, and Save then does nothing.
    /// </summary>
    private string _path = "";

    public static CounterSettings Load(string path)
    {
        try
        {
            // If the file holds the JSON literal null, Deserialize returns null, and `?? new()`
            // falls back to all-null settings.
            var loaded = File.Exists(path)
                ? JsonSerializer.Deserialize<CounterSettings>(File.ReadAllText(path)) ?? new()
                : new CounterSettings();
            loaded._path = path;
            return loaded;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing, locked or malformed file gives empty settings that keep the path, so a
            // later Save replaces the bad file. Other exception types are not caught.
            return new CounterSettings { _path = path };
        }
    }

    public void Save()
    {
        if (_path == "") return;
        // The JSON is written to a sibling .tmp file and then moved over the target, so an
        // interrupted write leaves the previous file in place.
        File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(_path + ".tmp", _path, overwrite: true);
    }

    /// <summary>Layers this counter's overrides on the store's policy, non-destructively.</summary>
    public StorePolicy Apply(StorePolicy company)
    {
        // Round-tripping through JSON gives a separate object, so setting overrides below leaves
        // the caller's company policy unchanged.
        var policy = JsonSerializer.Deserialize<StorePolicy>(
            JsonSerializer.Serialize(company, Json.Options), Json.Options)!;
        // Null means "use the company value". For example, ScaleBaud null keeps the company baud,
        // while 9600 replaces it.
        if (PrinterName is not null) policy.PrinterName = PrinterName;
        if (PrintFormat is not null) policy.PrintFormat = PrintFormat;
        if (InvoicePrinterName is not null) policy.InvoicePrinterName = InvoicePrinterName;
        if (PrintRsForRupee is { } rs) policy.PrintRsForRupee = rs;
        if (LabelPrinterName is not null) policy.LabelPrinterName = LabelPrinterName;
        if (OpenDrawerOnCash is { } drw) policy.OpenDrawerOnCash = drw;
        if (ScalePort is not null) policy.ScalePort = ScalePort;
        if (ScaleBaud is { } bd) policy.ScaleBaud = bd;
        return policy;
    }

    /// <summary>Keeps this counter's fields from what the Settings screen edited and saves
    /// them, then returns the edited policy with those fields set back to the company's
    /// values.</summary>
    public StorePolicy Capture(StorePolicy edited, StorePolicy company)
    {
        // Each counter field is copied from the edited policy as it stands, even when it equals
        // the company's value, so what the screen showed becomes this PC's saved choice.
        PrinterName = edited.PrinterName;
        PrintFormat = edited.PrintFormat;
        LabelPrinterName = edited.LabelPrinterName;
        OpenDrawerOnCash = edited.OpenDrawerOnCash;
        ScalePort = edited.ScalePort;
        ScaleBaud = edited.ScaleBaud;
        InvoicePrinterName = edited.InvoicePrinterName;
        PrintRsForRupee = edited.PrintRsForRupee;
        Save();

        static StorePolicy Copy(StorePolicy p) => JsonSerializer.Deserialize<StorePolicy>(
            JsonSerializer.Serialize(p, Json.Options), Json.Options)!;
        // The reset works on a copy of edited, so the caller's edited object keeps the counter
        // values, while the returned policy carries the company's printer, scale and drawer
        // values.
        var c = Copy(edited);
        c.PrinterName = company.PrinterName;
        c.PrintFormat = company.PrintFormat;
        c.LabelPrinterName = company.LabelPrinterName;
        c.OpenDrawerOnCash = company.OpenDrawerOnCash;
        c.ScalePort = company.ScalePort;
        c.ScaleBaud = company.ScaleBaud;
        c.InvoicePrinterName = company.InvoicePrinterName;
        c.PrintRsForRupee = company.PrintRsForRupee;
        return c;
    }
}
