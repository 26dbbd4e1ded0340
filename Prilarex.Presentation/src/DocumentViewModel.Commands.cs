/*
 * Implements the bill screen's commands on the shared state Doc, ReplacedBy, ChangeNoteOf and
 * Status. LoadAsync fetches the latest revision and works out both sides of a GST change: whether
 * this sale was replaced by a new bill, and whether this credit note was the one such a change
 * produced. CancelRefusal, OpenCancelAsync and the Actions list rely on those two fields, so
 * LoadAsync must run before any of them means anything. Printing, cancelling and modifying each
 * end by writing a message to Status, and after a successful print or cancel they reload the bill.
 */
using Prilarex.Data;
using Prilarex.Data.Services;
using IOException = System.IO.IOException;

namespace Prilarex.Presentation;

/// <summary>Actions on the bill.</summary>
public sealed partial class DocumentViewModel
{
    /// <summary>The print-as question.</summary>
    public const string PrintAsWords =
        "Print this bill once as: 1 Thermal 58 mm, 2 Thermal 80 mm, 3 A5 GST invoice, 4 A4 GST invoice. Esc: back.";

    /// <summary>Why a cancellation is not offered, in words.</summary>
    private string? CancelRefusal()
    {
        var d = Doc;
        if (d is null) return null;
        // Checked first, so a cancelled bill reports that even when it is also a changed bill or a
        // change note.
        if (d.Status == DocStatus.Cancelled) return $"{d.DocNo} is already cancelled.";
        if (d.Type is DocType.Payment or DocType.Receipt or DocType.Contra)
            return "This entry cannot be cancelled.";
        // Returning null is the only way Cancel is offered, so a bill with neither a change note
        // nor a replacement falls through to null.
        return ChangeNoteOf is { } change
            ? $"{d.DocNo} is the credit note made when {change.BillNo} was changed into {change.LatestNo}. It cannot be cancelled: to undo the change, change {change.LatestNo} back (Modify Bill)."
            : ReplacedBy is not null
                ? $"{d.DocNo} was changed into a new bill."
                : null;
    }

    /// <summary>Loads the latest revision of a bill.</summary>
    public async Task LoadAsync(Guid id)
    {
        Doc = await app.Queries.LatestRevisionAsync(id);
        if (Doc is null) return;
        // The latest revision can have a different id from the one asked for, so every lookup
        // below uses that revision's id.
        id = Doc.Id;
        ReplacedBy = Doc.Type == DocType.Sale ? await app.Queries.ReplacedByAsync(id) : null;
        // Only fills an empty Status, so a message already set before the load (for example by
        // NextAsync, which clears it first) is kept.
        if (ReplacedBy is { } c && Status == "")
            Status = $"{Doc.DocNo} was changed (GST rule): " +
                     $"credit note {c.CreditNoteNo} and new bill {c.NewBillNo}. F3 opens {c.NewBillNo}.";
        // The GST credit note's own side: the change it was made by.
        ChangeNoteOf = await ChangeNoteAsync(Doc);
        if (ChangeNoteOf is { } cc && Status == "")
            Status = $"{Doc.DocNo} is the credit note made when {cc.BillNo} " +
                     $"was changed into {cc.LatestNo} (GST rule).";
        // The preview is always built in the 80mm shape; an already printed bill is previewed as a
        // duplicate.
        Preview = await app.Receipts.BuildAsync(id, "80mm", Doc.PrintCount > 0);
        // SharePhone is only overwritten when the party has a record, so otherwise the earlier
        // value stays.
        if (Doc.PartyId is { } pid && await app.Queries.PartyAsync(pid) is { } party)
            SharePhone = party.Phone;
        await LoadDetailAsync();
    }

    /// <summary>The GST change note, read the way the saving read it, or null.</summary>
    private async Task<ChangeCreditNote?> ChangeNoteAsync(Document d)
    {
        // Only a credit note that points back to an original bill can be a change note.
        if (d.Type != DocType.CreditNote || d.OriginalDocId is not { } id) return null;
        var change = await app.Queries.ReplacedByAsync(id);
        // The change on the original must name this very credit note; any other credit note
        // against the same bill gives null.
        if (change is null || change.CreditNoteId != d.Id) return null;
        var bill = await app.Queries.LatestRevisionAsync(id);
        var latest = await ChangedIntoAsync(id);
        // If no later bill can be followed, the new bill number stored on the change is used
        // instead.
        return new ChangeCreditNote(bill?.DocNo ?? "", latest?.DocNo ?? change.NewBillNo);
    }

    /// <summary>What the bill was changed into in the end: two revisions of one bill are two changes.</summary>
    private async Task<Document?> ChangedIntoAsync(Guid billId)
    {
        Document? latest = null;
        var id = billId;
        // Follows the change chain: A changed into B, B into C returns C. The cap of 100 steps and
        // the check that the next id differs keep a looping chain from running forever.
        for (var i = 0; i < 100; i++)
        {
            var change = await app.Queries.ReplacedByAsync(id);
            if (change is null) break;
            var next = await app.Queries.LatestRevisionAsync(change.NewBillId);
            // A next id equal to the current one would return the same change again, so the walk
            // stops there.
            if (next is null || next.Id == id) break;
            latest = next;
            id = next.Id;
        }
        return latest;
    }

    /// <summary>Opens the bill a changed one was changed into.</summary>
    public async Task<bool> OpenNewBillAsync()
    {
        if (Doc is not { } old || ReplacedBy is not { } change) return false;
        await LoadAsync(change.NewBillId);
        // Set after LoadAsync, so it replaces any message the load wrote.
        Status = $"{old.DocNo} was already changed into {change.NewBillNo}. Showing {change.NewBillNo}: F3 changes it.";
        return true;
    }

    /// <summary>Prints the bill exactly as saved - same snapshot values the GSTR-1 uses.</summary>
    public Task PrintAsync() => PrintCoreAsync(null);

    /// <summary>The layouts a bill can be printed as once.</summary>
    public IReadOnlyList<BillLayoutChoice> PrintAsChoices => BillLayout.Once;

    /// <summary>Opens the print-as question.</summary>
    public bool OpenPrintAs()
    {
        if (Doc is null) return false;
        ChoosingLayout = true;
        Status = PrintAsWords;
        return true;
    }

    /// <summary>Shuts the print-as question.</summary>
    public void ClosePrintAs()
    {
        if (!ChoosingLayout) return;
        ChoosingLayout = false;
        Status = "";
    }

    /// <summary>The print-as key's layout; null = no layout on that key.</summary>
    public static string? PrintAsChoice(char key)
    {
        if (key < '1' || key > '4') return null;
        // Keys '1' to '4' map to indexes 0 to 3, so '3' picks BillLayout.Once[2].
        return BillLayout.Once[key - '1'].Value;
    }

    /// <summary>Prints the open bill on the chosen layout.</summary>
    public Task PrintAsAsync(string layout)
    {
        // The question closes before printing, so a refusal or error message is shown without the
        // question.
        ChoosingLayout = false;
        return PrintCoreAsync(layout);
    }

    private async Task PrintCoreAsync(string? once)
    {
        if (Doc is null) return;
        var policy = app.Counter.Apply(await app.Queries.PolicyAsync());
        // A one-off layout is first brought into the style of the shop's PrintFormat.
        if (once is not null) once = BillLayout.InStyleOf(once, policy.PrintFormat);
        var layout = BillPrinting.LayoutFor(policy, Doc.PartyGstin, Doc.Type, once, app.Printer);
        var why = BillPrinting.NotPrintedWhy(policy, layout, app.Printer.WindowsDefault, session,
            app.Printer);
        // When printing is refused, nothing is printed or marked and only the reason is shown.
        if (why is not null)
        {
            Status = why;
            return;
        }
        // Only a normal print can be redirected to the roll; a chosen one-off layout never is.
        var onRoll = once is null && BillPrinting.OnTheRollInstead(policy, Doc.PartyGstin, Doc.Type, app.Printer);
        try
        {
            // Read before printing, since the print and the reload can change PrintCount.
            var duplicate = Doc.PrintCount > 0;
            var actual = await BillPrinting.PrintBillAsync(app.Printer, app.Receipts, policy, Doc.Id,
                duplicate, once);
            // Marked with the layout that actually printed, which can differ from the one asked
            // for.
            await app.Sales.MarkPrintedAsync(session, Doc.Id, BillPrinting.PrintedAs(policy, actual, app.Printer));
            Status = once is null
                ? onRoll ? BillPrinting.OnTheRollWords(session, BillPrinting.RollInvoicePrinter(policy, app.Printer))
                        : duplicate ? "Duplicate copy printed." : "Printed."
                : (duplicate ? "Duplicate copy printed" : "Printed")
                  + $" as {BillLayout.Name(actual.Layout)}, this once. The shop's bill layout is unchanged.";
            // Reloads so PrintCount, the preview and the actions reflect this print.
            await LoadAsync(Doc.Id);
        }
        catch (PrintCancelledException)
        {
            // MarkPrintedAsync is skipped when the print throws, so the bill's print count is
            // unchanged and the next print is not a duplicate.
            Status = "Print cancelled — nothing was printed. The next print is the original, not a " +
                     "duplicate. F10 prints it.";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Only these three exception types are turned into a message; any other propagates to
            // the caller.
            Status = "Printer not responding. Check paper/power, then F10 again. "
                     + BillPrinting.ChoosePrinter(session, "the shop's printer") + " if it is the wrong one.";
        }
    }

    /// <summary>True when a cancellation needs a manager's approval.</summary>
    public bool NeedsManager => !session.IsAtLeast(UserRole.Manager);

    /// <summary>Checks that the bill may be modified; says why not.</summary>
    public async Task<bool> OpenModifyAsync()
    {
        // Only sale bills are checked; with no bill or any other type this returns true.
        if (Doc is not { Type: DocType.Sale } b) return true;
        var refusal = await app.Queries.ModifyRefusalAsync(b.Id);
        if (refusal is null) return true;
        Status = refusal;
        return false;
    }

    /// <summary>Opens the cancel prompt: the reason and approval a cancellation carries.</summary>
    public async Task<bool> OpenCancelAsync()
    {
        if (Doc is null) return false;
        // A changed bill lives on in the bill it was changed into.
        if (ReplacedBy is not null && await ChangedIntoAsync(Doc.Id) is { } next)
        {
            Status = next.Status == DocStatus.Cancelled
                ? $"{Doc.DocNo} was changed into {next.DocNo}, which is cancelled. There is nothing left to cancel."
                : $"{Doc.DocNo} was changed into {next.DocNo}. Cancel {next.DocNo} instead.";
            return false;
        }
        if (CancelRefusal() is { } refusal)
        {
            Status = refusal;
            return false;
        }
        // The prompt differs by role: below Manager a manager's name and secret are needed,
        // otherwise the user's own.
        Status = NeedsManager
            ? "Type the reason, then the manager's user name and PIN or passphrase. Enter in that box cancels the bill."
            : "Type the reason, then your PIN or passphrase. Enter in that box cancels the bill.";
        return true;
    }

    /// <summary>Cancels the bill with the reason and approval typed in.</summary>
    public async Task<bool> CancelAsync()
    {
        if (Doc is null) return false;
        // A manager or higher is checked here against their own user name; for lower roles the
        // typed user name and PIN go unchecked to app.Sales.CancelAsync as an Approval.
        if (!NeedsManager)
        {
            if (string.IsNullOrWhiteSpace(CancelReason)) { Status = "Enter the reason for cancelling."; return false; }
            if (ApproverPin == "") { Status = "Type your PIN or passphrase, then Enter."; return false; }
            if (await app.Setup.VerifyApproverAsync(session.UserName, ApproverPin, UserRole.Manager) is null)
            {
                Status = "PIN or passphrase is wrong. The bill is not cancelled.";
                return false;
            }
        }
        var approval = NeedsManager ? new Approval(ApproverUser, ApproverPin) : null;
        try
        {
            // Guid.NewGuid gives a new id on every call, so a second attempt sends a different
            // one.
            var r = await app.Sales.CancelAsync(session, Doc.Id, CancelReason, approval, Guid.NewGuid().ToString("N"));
            Status = "Cancelled. Reversal entry " + r.DocNo + " posted; the original stays in records.";
            await LoadAsync(Doc.Id);
            // The index is reloaded so lists showing this bill pick up its cancelled state.
            await app.Index.LoadAsync();
            return true;
        }
        catch (PrilarexException ex)
        {
            // Only PrilarexException is caught; its message is shown as is and the bill stays
            // loaded unchanged.
            Status = ex.Message;
            return false;
        }
    }

    /// <summary>The WhatsApp link for this bill.</summary>
    public async Task<string?> WhatsAppLinkAsync()
    {
        // Counts digits only, so spaces, dashes or a plus sign are allowed as long as there are at
        // least ten digits.
        if (Doc is null || SharePhone.Count(char.IsDigit) < 10)
        {
            Status = "Enter the customer's mobile number.";
            return null;
        }

        var phone = SharePhone;
        var text = await app.Receipts.ShareTextAsync(Doc.Id);
        return ReceiptService.WhatsAppLink(phone, text);
    }
}
