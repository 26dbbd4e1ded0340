using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps.Serialization;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop.Hardware;

/// <summary>Sends the receipt through a print queue: RAW when the queue is a text printer, otherwise the text is laid out and handed over as a document for the driver to render.</summary>
public sealed class WindowsReceiptPrinter : IReceiptPrinter
{
    private readonly Func<string> printerName;
    private readonly Func<string?>? invoicePrinter;
    private readonly PrinterDrivers drivers; // one driver read per printer
    private readonly PrinterPapers papers; // the roll's width per printer

    public WindowsReceiptPrinter(Func<string> printerName, Func<string?>? invoicePrinter = null)
    {
        this.printerName = printerName;
        this.invoicePrinter = invoicePrinter;
        // The driver's name per printer; null when the queue cannot be read.
        drivers = new PrinterDrivers(name =>
        {
            try
            {
                using var queue = Queue(name);
                return queue.QueueDriver?.Name ?? "";
            }
            catch (Exception e) when (e is PrintSystemException or IOException or InvalidOperationException or System.UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                return null;
            }
        });
        // A test width set in the environment wins over the driver's reading.
        papers = new PrinterPapers(name => TestPaperMm(name) ?? DriverPaperMm(name));
    }

    /// <summary>The default printer right now. Asked fresh: the user can change it while we run.</summary>
    public string? WindowsDefault
    {
        get
        {
            try
            {
                using var server = new LocalPrintServer();
                using var queue = server.DefaultPrintQueue;
                return queue?.FullName;
            }
            catch (Exception e) when (e is PrintSystemException or InvalidOperationException or System.UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Looked up for whichever printer is configured at the moment of the call.
    /// </summary>
    public bool PrintsTextOnly => drivers.TextOnly(printerName());

    /// <summary>The roll's full width, from the printer itself. Null when the printer cannot be asked (missing, or not reporting).</summary>
    public double? PaperWidthMm(string printer) => papers.WidthMm(printer);

    /// <summary>A print setting changed: the printer may have changed with it, so the next print reads the driver and the paper again.</summary>
    public void PrintersChanged()
    {
        // Both caches are cleared together, so a new printer is never paired with the old one's
        // driver or paper.
        drivers.Forget();
        papers.Forget();
    }

    /// <summary>The roll's width as the driver knows it: the narrower of the widest page the hardware can feed and the ticket's media size.</summary>
    private static double? DriverPaperMm(string name)
    {
        try
        {
            using var queue = Queue(name);
            var ticket = queue.UserPrintTicket ?? queue.DefaultPrintTicket;
            // The widest page the hardware reports; 0 when it reports none.
            double capable = queue.GetPrintCapabilities(ticket).PageMediaSizeCapability
                .Select(size => Width(size)).DefaultIfEmpty(0).Max();
            double ticketed = Width(ticket?.PageMediaSize);
            // The narrower of the two known readings is the roll.
            double paper = new[] { capable, ticketed }.Where(w => w > 0).DefaultIfEmpty(0).Min();
            // Pixels back to millimetres; null when neither reading is positive.
            return paper <= 0 ? null : paper * 25.4 / 96;
        }
        catch (Exception e) when (e is PrintSystemException or IOException or InvalidOperationException
            or System.UnauthorizedAccessException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>A paper width set for tests in PRILAREX_TEST_PAPER_MM, as printer=mm pairs separated by '|'.</summary>
    private static double? TestPaperMm(string name)
    {
        foreach (var entry in (Environment.GetEnvironmentVariable("PRILAREX_TEST_PAPER_MM") ?? "")
            .Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            // The last '=' splits the pair, so a printer name may itself contain '='.
            int cut = entry.LastIndexOf('=');
            if (cut > 0 && string.Equals(entry[..cut].Trim(), name.Trim(),
                    StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(entry[(cut + 1)..], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double mm))
                return mm;
        }
        return null;
    }

    /// <summary>Lets the driver reads watch the print; a failed print also forgets the printer's paper width.</summary>
    private async Task Watch(string name, Task print)
    {
        // A failed print also drops the cached paper width, so the next print reads it again.
        try { await drivers.Watch(name, print); }
        catch { papers.Forget(name); throw; }
    }

    public Task PrintAsync(IReadOnlyList<ReceiptLine> lines, string format, CancellationToken ct = default)
    {
        string name = printerName();
        // The work runs on the UI dispatcher, the thread PrintDialog and the queue objects use.
        return Watch(name, System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Plain text on a printer that takes RAW goes straight to the device, cut included,
            // and skips layout.
            if (format == Receipts.FormatPlain && NativeRawPrinting.ResolveWindows(name))
            {
                NativeRawPrinting.PrintAndCut(name, lines);
                return;
            }
            var document = Document(lines, Receipts.PaperMm(format), Receipts.PaperPt(format), Receipts.NavPerLine(format));
            var queue = Queue(name);
            var dialog = new PrintDialog { PrintQueue = queue };
            var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
            Write(queue, dialog.PrintTicket, paginator,
                $"Melrotro Prilarex {lines.FirstOrDefault()?.Caption ?? "bill"}".Trim());
        }).Task);
    }

    public Task PrintInvoiceAsync(InvoiceModel invoice, CancellationToken ct = default)
    {
        // Invoices go to their own printer when one is set and it is not a roll;
        // otherwise to the receipt printer.
        var invoiceName = invoicePrinter?.Invoke();
        // The invoice printer is used only when it is set and has no roll width; a roll printer
        // would squeeze a full page onto a strip.
        string name = string.IsNullOrWhiteSpace(invoiceName) || invoiceName.Trim() == ""
            || Prilarex.Presentation.BillPrinting.RollWidthMm(this, invoiceName) != null
                ? printerName()
                : invoiceName;
        return Watch(name, System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                var queue = Queue(name);
                var dialog = new PrintDialog { PrintQueue = queue };
                bool a5 = invoice.Layout == "A5 GST";
                dialog.PrintTicket.PageMediaSize = a5
                    ? new PageMediaSize(PageMediaSizeName.ISOA5, Mm(148), Mm(210))
                    : new PageMediaSize(PageMediaSizeName.ISOA4, Mm(210), Mm(297));
                // A5 goes landscape; A4 stays portrait.
                dialog.PrintTicket.PageOrientation = a5 ? PageOrientation.Landscape : PageOrientation.Portrait;
                // Real pages: a long invoice runs to several.
                DocumentPaginator fixedPaginator = InvoiceDocument.Paginate(invoice, InvoiceDocument.PageSize(invoice.Layout));
                Write(queue, dialog.PrintTicket, fixedPaginator,
                    $"Melrotro Prilarex {invoice.Title.ToLowerInvariant()} {invoice.NumberFact().Value}".Trim());
            }
            catch (Exception e) when (e is PrintQueueException or PrintSystemException
                or InvalidOperationException or ArgumentException)
            {
                throw new IOException(e.Message, e);
            }
        }).Task);
    }

    /// <summary>
    /// The ticket is attached at the document-sequence level as well as passed to Write, so the
    /// driver applies these page settings.
    /// </summary>
    internal static void Write(PrintQueue queue, PrintTicket ticket, DocumentPaginator pages, string description)
    {
        queue.CurrentJobSettings.Description = description;
        var writer = PrintQueue.CreateXpsDocumentWriter(queue);
        writer.WritingPrintTicketRequired += (_, args) =>
        {
            if (args.CurrentPrintTicketLevel == PrintTicketLevel.FixedDocumentSequencePrintTicket)
                args.CurrentPrintTicket = ticket;
        };
        // A cancel arrives either as the WritingCancelled event or as a PrintingCanceledException;
        // both surface as one PrintCancelledException.
        PrintCancelledException? cancelled = null;
        writer.WritingCancelled += (_, args) => cancelled = new PrintCancelledException(args.Error);
        try { writer.Write(pages, ticket); }
        catch (System.Printing.PrintingCanceledException e) { throw new PrintCancelledException(e); }
        // A cancel reported only through the event is thrown here, after Write returns.
        if (cancelled is not null) throw cancelled;
    }

    /// <summary>
    /// A name matches either the full name or the short name; unknown names and a missing default
    /// both throw IOException.
    /// </summary>
    internal static PrintQueue Queue(string name)
    {
        var server = new LocalPrintServer();
        // A blank name means the printer Windows already prints to.
        return string.IsNullOrWhiteSpace(name)
            ? server.DefaultPrintQueue ?? throw new IOException("No default printer.")
            : server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .FirstOrDefault(q => q.FullName == name || q.Name == name)
                ?? throw new IOException($"Printer '{name}' not found.");
    }

    public static double Mm(double mm) => mm * 96 / 25.4;

    public static FlowDocument Document(IReadOnlyList<ReceiptLine> lines, double widthMm, double fontPt, int columns = 0)
    {
        var font = new FontFamily("Consolas");
        // One point is 1/72 inch and one device-independent pixel 1/96, so 9pt is 12px.
        double fontSize = fontPt * 96 / 72; // pt -> device-independent pixels
        if (columns > 0)
        {
            // Fit the column count across the width: one bold character's width per unit
            // of font size, measured from ten zeros at size 100, never running past the paper.
            double per100 = new FormattedText("0000000000", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface(font, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                100, Brushes.Black, 1).WidthIncludingTrailingWhitespace / 1000;
            // Ten characters at size 100 give one character's width per unit of font size; 48
            // columns on 72mm shrink the font to just under 2% short of filling the width.
            fontSize = Math.Min(fontSize, Mm(widthMm) / (columns * per100) * 0.98);
        }
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(Mm(2)),
            PageWidth = Mm(widthMm + 4),
            ColumnWidth = Mm(widthMm + 4),
            FontFamily = font,
            FontSize = fontSize,
        };
        foreach (var line in lines)
        {
            // A link on the bill prints as a QR code beside its caption, in place of the link text.
            if (line.Qr is { } link)
            {
                doc.Blocks.Add(QrBlock(link, line.Caption ?? "", font, doc.FontSize, widthMm));
                continue;
            }
            doc.Blocks.Add(new Paragraph(new Run(line.Text))
            {
                Margin = new Thickness(0),
                TextAlignment = line.Center ? TextAlignment.Center : TextAlignment.Left,
                FontWeight = line.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontSize = line.Large ? doc.FontSize * 1.4 : doc.FontSize,
            });
        }
        return doc;
    }

    /// <summary>The code's matrix drawn as real squares of <paramref name="module"/> each, with <paramref name="margin"/> of the
    /// matrix's quiet-zone modules dropped on each side.</summary>
    public static System.Windows.Controls.Image QrImage(string link, double module, int margin)
    {
        var matrix = new QRCoder.QRCodeGenerator().CreateQrCode(link, QRCoder.QRCodeGenerator.ECCLevel.M)
            .ModuleMatrix;
        int size = matrix.Count - 2 * margin;
        var geometry = new GeometryGroup();
        for (int r = 0; r < size; r++)
            for (int c = 0; c < size; c++)
                if (matrix[r + margin][c + margin])
                    geometry.Children.Add(new RectangleGeometry(new Rect(c * module, r * module, module, module)));
        var image = new System.Windows.Controls.Image
        {
            Source = new DrawingImage(new GeometryDrawing(Brushes.Black, null, geometry)),
            // Explicit size: the code's own extent.
            Width = size * module,
            Height = size * module,
            Stretch = Stretch.Fill,
            SnapsToDevicePixels = true,
        };
        // Aliased edges keep the squares' boundaries crisp, with no grey seams between modules.
        RenderOptions.SetEdgeMode(image, EdgeMode.Aliased);
        return image;
    }

    /// <summary>The code's matrix drawn as real squares, with part of the quiet zone trimmed, and the caption beside it.</summary>
    public static BlockUIContainer QrBlock(string link, string caption, FontFamily font, double fontSize, double widthMm = 66)
    {
        // Modules are 0.8mm, 0.6mm on paper narrower than 55mm.
        double module = Mm(widthMm < 55 ? 0.6 : 0.8);
        // The matrix has its quiet zone on every side; dropping two modules each side leaves the
        // code nearer the caption.
        var image = QrImage(link, module, margin: 2);
        image.VerticalAlignment = VerticalAlignment.Top;
        var text = new TextBlock
        {
            FontFamily = font,
            FontSize = fontSize,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Left,
            Margin = new Thickness(Mm(widthMm < 55 ? 1.5 : 2.5), module * 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // A caption's '\n' is a line break and '**' marks bold spans; every other character is literal.
        bool first = true;
        foreach (string printLine in caption.Split('\n'))
        {
            // A line break goes between caption lines, never before the first.
            if (!first) text.Inlines.Add(new LineBreak());
            first = false;
            // Odd-numbered pieces between '**' pairs are bold; an unclosed '**' makes everything
            // after it bold.
            string[] parts = printLine.Split("**");
            for (int i = 0; i < parts.Length; i++)
                if (parts[i] != "") text.Inlines.Add(new Run(parts[i])
                    { FontWeight = i % 2 == 1 ? FontWeights.Bold : FontWeights.Normal });
        }

        // A grid: the code in an auto-sized column, the caption filling the rest.
        var grid = new Grid
        {
            Margin = new Thickness(0, Mm(2), 0, Mm(1)),
            Width = Mm(widthMm),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(text, 1);
        grid.Children.Add(image);
        grid.Children.Add(text);
        return new BlockUIContainer(grid) { Margin = new Thickness(0) };
    }

    /// <summary>Printer queues installed on this Windows machine.</summary>
    public static IReadOnlyList<string> Printers()
    {
        try
        {
            // The full names listed here are matched by Queue.
            return new LocalPrintServer()
                .GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .Select(q => q.FullName).ToList();
        }
        catch (PrintSystemException) { return Array.Empty<string>(); }
    }

    /// <summary>The narrower face of the media size, in device-independent units - the media is given either way round depending on the driver. 0 when unknown.</summary>
    internal static double Width(PageMediaSize? size)
    {
        // Returns 0 when the width is missing or not positive; with no height, the width alone is
        // used.
        if (size?.Width is not double width || width <= 0) return 0;
        return size!.Height is double height && height > 0 ? Math.Min(width, height) : width;
    }
}
