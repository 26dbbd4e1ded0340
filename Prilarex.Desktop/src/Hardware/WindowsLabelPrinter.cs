/*
 * Prints labels on the UI dispatcher. It builds the fixed document, uses the named queue or the
 * dialog's default, and optionally lets the user choose a printer. It then sets the media size to
 * the strip page and writes the document through the receipt printer's XPS writer.
 */
using System.Printing;
using System.Windows.Controls;
using System.Windows.Documents;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop.Hardware;

/// <summary>Prints the label sheet on the driver's label size rather than whatever the printer happened to remember.</summary>
public sealed class WindowsLabelPrinter : ILabelPrinter
{
    public Task<bool> PrintAsync(IReadOnlyList<LabelModel> labels, LabelLayout layout,
        string printerName, bool choosePrinter, CancellationToken ct = default) =>
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                var document = LabelVisual.Document(labels, layout);
                var dialog = new PrintDialog();
                if (printerName != "") dialog.PrintQueue = WindowsReceiptPrinter.Queue(printerName);
                // A cancelled or closed dialog returns false and prints nothing.
                if (choosePrinter && dialog.ShowDialog() != true) return false;
                var size = document.DocumentPaginator.PageSize;
                // The page size is already in device-independent units, so the ticket's media
                // matches the strip page exactly.
                dialog.PrintTicket.PageMediaSize = new PageMediaSize(size.Width, size.Height);
                WindowsReceiptPrinter.Write(dialog.PrintQueue, dialog.PrintTicket, document.DocumentPaginator,
                    "Melrotro Prilarex labels");
                return true;
            }
            catch (Exception e) when (e is PrintQueueException or PrintSystemException
                or InvalidOperationException or ArgumentException)
            {
                // Print-system failures surface as IOException, with the original kept as the
                // inner exception.
                throw new IOException(e.Message, e);
            }
        }).Task;
}
