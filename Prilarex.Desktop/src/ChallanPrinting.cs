using System;
using System.IO;
using System.Threading.Tasks;

using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Prints a saved challan and tells the operator when the outcome differs
/// from what was said, or when printing failed.
/// </summary>
internal static class ChallanPrinting
{
    public static async Task PrintAsync(AppServices app, Session viewer, Guid docId, string said)
    {
        try
        {
            string printed = await BillPrinting.PrintSavedAsync(app.Printer, app.Receipts, App.Policy, docId, said, viewer);
            // The shell is updated only when the printer's message differs from what was already
            // said.
            if (!string.Equals(printed, said, StringComparison.Ordinal))
            {
                ShellWindow.Saved(printed);
            }
        }
        catch (Exception error) when (error is IOException or InvalidOperationException)
        {
            // Trailing periods are trimmed so the saved message and the failure reason read as one
            // sentence, e.g. "Challan saved." becomes "Challan saved. Not printed: ...".
            ShellWindow.Saved($"{said.TrimEnd('.')}. Not printed: {error.Message}");
        }
    }
}
