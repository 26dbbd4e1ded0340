/*
 * Copies the desk's lines with a positive quantity to the session's clipboard, or, when the desk
 * has no lines at all, the lines of the last saved bill read back from its document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prilarex.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Prilarex.Presentation;

public sealed partial class BillingViewModel : ObservableObject
{
    private sealed partial record LotAsk;

    /// <summary>
    /// Puts the bill's items on the bill clipboard (Ctrl+T). With nothing keyed on the desk,
    /// the last saved bill is read back and copied instead.
    /// </summary>
    private async Task CopyBillAsync()
    {
        // A false result from TakeTypedLineAsync ends the copy before Lines is read.
        if (!await TakeTypedLineAsync()) return;

        var keyed = Lines
            .Where(l => l.Qty > 0m)
            .Select(l => new CopiedLine(l.ProductId, l.Name, l.Unit, l.Qty))
            .ToList();
        var copy = keyed.Count > 0 ? new BillCopy(Modifying?.DocNo, keyed) : null;

        // Lines that all have zero quantity leave copy null but still block this fallback, because
        // Lines.Count is above zero.
        if (copy == null && Lines.Count == 0 && LastResult is { } last)
        {
            List<CopiedLine>? saved;
            try
            {
                var doc = await _s.Queries.DocumentAsync(_session, last.DocumentId);
                // A null document leaves saved null, so copy stays null and the "Nothing to copy"
                // warning follows.
                saved = doc?.Lines
                    .Where(l => l.Qty > 0m)
                    .OrderBy(l => l.LineNo)
                    .Select(l => new CopiedLine(l.ProductId, l.ProductName, l.Unit, l.Qty))
                    .ToList();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation passes through the filter, while other read failures warn and leave
                // the clipboard untouched.
                Say(CopyBillText.NotRead(last.DocNo), Severity.Warn);
                return;
            }
            if (saved is { Count: > 0 })
                copy = new BillCopy(last.DocNo, saved);
        }

        if (copy == null)
        {
            Say("Nothing to copy: put items on the bill, or save a bill first, then Ctrl+T.", Severity.Warn);
            return;
        }

        Clipboard.Put(_session, copy);
        Say(CopyBillText.Copied(copy), Severity.Ok);
    }
}
