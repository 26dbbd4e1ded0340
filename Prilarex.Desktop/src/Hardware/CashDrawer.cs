using Prilarex.Presentation;

namespace Prilarex.Desktop.Hardware;

/// <summary>Opens a drawer on the receipt printer's drawer port with the ESC/POS kick pulse, sent as a raw print job. False when no printer is set or the job could not be written.</summary>
public sealed class PrinterCashDrawer : ICashDrawer
{
    // ESC p m t1 t2 - pin 2, 50ms on, 500ms off.
    private static readonly byte[] Kick = { 0x1B, 0x70, 0x00, 0x19, 0xFA };
    private readonly Func<string> printerName;
    public PrinterCashDrawer(Func<string> printerName) => this.printerName = printerName;

    public Task<bool> OpenAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            string printer = printerName();
            // A blank printer setting returns false without sending anything.
            return !string.IsNullOrWhiteSpace(printer) && RawPrinter.Send(printer, Kick);
        }, ct);
}

/// <summary>Writes raw bytes straight into a print queue.</summary>
internal static class RawPrinter
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private sealed class DocInfo
    {
        /// <summary>
        /// Level-1 document info in the native field order: document name, output file, data type.
        /// </summary>
        public string pDocName = "Melrotro Prilarex drawer";
        public string? pOutputFile;
        public string pDataType = "RAW";
    }

    [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out nint h, nint d);
    [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint h);
    [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool StartDocPrinter(nint h, int level, [System.Runtime.InteropServices.In] DocInfo di);
    [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(nint h);
    [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(nint h);
    [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(nint h);
    [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(nint h, byte[] bytes, int count, out int written);

    /// <summary>Sends the bytes to the printer queue as a RAW job.</summary>
    public static bool Send(string printer, byte[] data)
    {
        // Every handle opened here is closed in the finally block below, and the document is ended
        // once it has started.
        if (!OpenPrinter(printer, out nint handle, nint.Zero)) return false;
        try
        {
            if (!StartDocPrinter(handle, 1, new DocInfo())) return false;
            try
            {
                StartPagePrinter(handle);
                // The write counts only if all the bytes went through; a short write returns
                // false.
                bool ok = WritePrinter(handle, data, data.Length, out int written) && written == data.Length;
                EndPagePrinter(handle);
                return ok;
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }
}
