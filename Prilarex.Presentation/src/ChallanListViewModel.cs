using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The challan list: the open delivery challans (F5 shows all, billed and cancelled too), narrowed by the find text on
/// party or number. Space marks the open challans of one party and Enter hands them on to be billed as one sale bill
/// (<see cref="StartBillAsync"/>); with nothing marked, the challan under the cursor is billed on its own. Del cancels a
/// challan after a reason is typed (<see cref="AskReason"/> then <see cref="CancelAsync"/>), Ctrl+P prints it, and the
/// open challans' totals are shown by age.
/// </summary>
public sealed partial class ChallanListViewModel(AppServices app, Session session) : ObservableObject
{
    /// <summary>The prompt shown while the reason for a cancel is asked.</summary>
    public const string TypeTheReason = "Type the reason for cancelling the challan, then Enter. Esc = keep it.";

    private List<ChallanRow> _all = [];
    private readonly HashSet<Guid> _marked = [];
    private string _key = Guid.NewGuid().ToString("N");

    [ObservableProperty]
    private int _index = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Caption))]
    private bool _showAll;

    [ObservableProperty]
    private string _findText = "";

    [ObservableProperty]
    private string _status = "Space marks a party's open challans, Enter opens one sale bill for them. Del cancels a challan.";

    [ObservableProperty]
    private bool _reasonOpen;

    [ObservableProperty]
    private string _reasonText = "";

    [ObservableProperty]
    private string _ageingText = "";

    public ObservableCollection<ChallanListRow> Rows { get; } = [];

    public string Caption => ShowAll ? "All challans (F5 = open only)" : "Open challans (F5 = all)";

    public ChallanListRow? Selected => Index >= 0 && Index < Rows.Count ? Rows[Index] : null;

    /// <summary>Wired by the host: print the challan with the given id.</summary>
    public event Action<Guid>? PrintRequested;

    /// <summary>
    /// Wired by the host: move on to the sale bill for the given challans (<see cref="StartBillAsync"/>).
    /// </summary>
    public event Action<IReadOnlyList<Guid>>? BillRequested;

    /// <summary>
    /// The message when a challan of another party than the marked ones is marked.
    /// </summary>
    public static string OnePartyOnly(string marked)
    {
        return "One bill takes the challans of one party only: " + marked + "'s are marked. Space on a marked one unmarks it.";
    }

    public event Action? Completed;

    /// <summary>
    /// Reads the challans (the open ones only unless <see cref="ShowAll"/>), keeps the marks of those still open and
    /// fills the list again; an error is shown in the status and the list stays as it was.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            _all = await app.Sales.ChallansAsync(session, null, onlyOpen: !ShowAll);
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
            return;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Data.Common.DbException)
        {
            Status = "The challans could not be read now. Esc, then open the list again.";
            return;
        }

        // Marks survive a reload only for challans still open and still read; a challan billed or
        // cancelled elsewhere, or hidden by the new read, drops out of the marks so Enter never
        // bills it.
        _marked.IntersectWith(_all.Where(r => r.State == ChallanState.Open).Select(r => r.Id));
        Fill();
    }

    partial void OnFindTextChanged(string value)
    {
        Fill();
    }

    private void Fill()
    {
        var find = FindText.Trim();
        IEnumerable<ChallanRow> shown = find == "" ? _all : _all.Where(r =>
            r.PartyName.Contains(find, StringComparison.OrdinalIgnoreCase) ||
            r.DocNo.Contains(find, StringComparison.OrdinalIgnoreCase));

        Rows.Clear();
        foreach (var row in shown)
        {
            Rows.Add(new ChallanListRow(row) { Marked = _marked.Contains(row.Id) });
        }

        // Keeps the cursor inside the new list after a reload or a search: with 3 rows and the
        // cursor on 7 it moves to 2, and an empty list gives -1.
        Index = Rows.Count == 0 ? -1 : Math.Clamp(Index, 0, Rows.Count - 1);

        // The totals of the open challans shown, by age band.
        var bands = new decimal[ChallanRules.AgeBuckets.Length];
        // The ageing line counts only the open challans that pass the find text, so typing in the
        // find box changes the totals too.
        foreach (var open in shown.Where(r => r.State == ChallanState.Open))
        {
            bands[ChallanRules.Bucket(open.AgeDays)] += open.Total;
        }

        AgeingText = "Open challans by age: " +
            string.Join(" · ", ChallanRules.AgeBuckets.Select((b, i) => b + " ₹" + Inv.Inr(bands[i])));
    }

    public Task TypeAsync(string text)
    {
        // While the reason is asked, the keys go into it.
        if (ReasonOpen)
        {
            ReasonText += text;
        }
        else
        {
            FindText += text; // the find text narrows the list as it is typed
        }

        return Task.CompletedTask;
    }

    public async Task<bool> KeyAsync(KeyInput k)
    {
        if (ReasonOpen)
        {
            if (k.Key == K.Esc)
            {
                ReasonOpen = false;
                ReasonText = "";
                Status = "Not cancelled.";
                return true;
            }

            if (k.Key == K.Enter)
            {
                await CancelAsync();
                return true;
            }

            // While the reason box is open, every other key is left to the host and none of the
            // list keys act.
            return false;
        }

        switch (k.Key)
        {
            case K.Down:
                // On an empty list Count - 1 is -1, so Down leaves the cursor at -1 rather than at
                // 0.
                Index = Math.Min(Rows.Count - 1, Index + 1);
                return true;
            case K.Up:
                // Up needs its own empty check, since Max(0, ...) would otherwise put the cursor
                // on row 0 of an empty list.
                Index = Rows.Count == 0 ? -1 : Math.Max(0, Index - 1);
                return true;
            case K.PageDown:
                Index = Math.Min(Rows.Count - 1, Index + 15);
                return true;
            case K.PageUp:
                Index = Rows.Count == 0 ? -1 : Math.Max(0, Index - 15);
                return true;
            case K.Space:
            case K.Plus:
                Mark();
                return true;
            case K.Enter:
                await StartBillAsync();
                return true;
            case K.Delete:
                AskReason();
                return true;
            case K.F5:
                ShowAll = !ShowAll;
                // ShowAll is flipped before the reload, since LoadAsync reads open or all from it.
                await LoadAsync();
                Status = ShowAll ? "All challans: open, billed and cancelled. F5 = open only."
                                 : "Open challans. F5 = all.";
                return true;
            case K.Char when k.Ctrl && k.Ch == 'P':
                if (Selected is not null)
                {
                    PrintRequested?.Invoke(Selected.Id);
                }

                return true;
            case K.Esc:
                if (FindText != "")
                {
                    // Esc empties a find text first; a second Esc leaves the list.
                    FindText = ""; // the find text clears first
                    return true;
                }

                Completed?.Invoke();
                return true;
        }

        return false;
    }

    private List<ChallanRow> MarkedRows()
    {
        // Marked rows are taken from the last read rather than from the rows shown, so a mark
        // stays when the find text hides its challan, and Enter still bills it.
        return _all.Where(x => _marked.Contains(x.Id)).ToList();
    }

    private string MarkedText()
    {
        var marked = MarkedRows();
        // Every marked challan is of one party, so the first one's name stands for all of them.
        return marked.Count == 0
            ? "Nothing marked. Space marks a challan."
            : $"{marked.Count} challan{(marked.Count == 1 ? "" : "s")} of {marked[0].PartyName} marked · " +
              $"₹{Inv.Inr(marked.Sum(x => x.Total))}. Enter = bill them.";
    }

    private static string NotOpen(ChallanRow r)
    {
        // A challan that is not open and not billed is a cancelled one; this is called only after
        // the open case is ruled out.
        return r.State != ChallanState.Billed ? r.DocNo + " is cancelled." : r.DocNo + " is already billed in " + r.BilledIn + ".";
    }

    /// <summary>
    /// Space marks or unmarks the open challan under the cursor; only challans of one party are marked together, and a
    /// challan with no party is billed on its own.
    /// </summary>
    private void Mark()
    {
        if (Selected is not { } r)
        {
            return;
        }

        if (r.Row.State != ChallanState.Open)
        {
            Status = NotOpen(r.Row);
            return;
        }

        if (r.Marked)
        {
            r.Marked = false;
            _marked.Remove(r.Id);
            Status = MarkedText();
            return;
        }

        var marked = MarkedRows();
        // A challan with no party is refused beside any marks, even beside another challan with no
        // party, so two such challans are never billed together.
        if (marked.Count > 0 && (r.Row.PartyId is null || r.Row.PartyId != marked[0].PartyId))
        {
            Status = r.Row.PartyId is null && marked[0].PartyId is null
                ? "A challan with no party on the books is billed on its own. Space on a marked one unmarks it."
                : OnePartyOnly(marked[0].PartyName);
            return;
        }

        r.Marked = true;
        _marked.Add(r.Id);
        Status = MarkedText();
    }

    /// <summary>
    /// Previews the sale bill for the marked challans (or, with none marked, the open challan under the cursor), shows its
    /// total and taxes, and hands the challans on to the host.
    /// </summary>
    private async Task StartBillAsync()
    {
        // With marks present, Enter bills the marks and ignores the challan under the cursor.
        var ids = MarkedRows().Select(x => x.Id).ToList();
        if (ids.Count == 0)
        {
            if (Selected is not { } r)
            {
                Status = "No challan to bill.";
                return;
            }

            if (r.Row.State != ChallanState.Open)
            {
                Status = NotOpen(r.Row);
                return;
            }

            ids = [r.Id];
        }

        ChallanBillPreview preview;
        try
        {
            preview = await app.Sales.PreviewChallanBillAsync(session, ids);
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
            return;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Data.Common.DbException)
        {
            Status = "The bill could not be worked out now. Try Enter again.";
            return;
        }

        // A bill carries either IGST or CGST with SGST, so a nonzero IGST picks the first form;
        // cess is added to either.
        var taxes = preview.Igst != 0m ? "IGST ₹" + Inv.Inr(preview.Igst) : "CGST ₹" + Inv.Inr(preview.Cgst) + " + SGST ₹" + Inv.Inr(preview.Sgst);
        if (preview.Cess != 0m)
        {
            taxes += " + cess ₹" + Inv.Inr(preview.Cess);
        }

        // When every tax is zero, the taxable amount and tax parts are left out and only the total
        // is shown.
        var detail = preview.Cgst + preview.Sgst + preview.Igst + preview.Cess == 0m
            ? ""
            : $" (taxable ₹{Inv.Inr(preview.Taxable)}, {taxes})";
        Status = $"Sale bill for {preview.Challans} challan{(preview.Challans == 1 ? "" : "s")} of {preview.PartyName}, " +
                 $"dated today: ₹{Inv.Inr(preview.Total)}{detail}.";

        // The host is told only after the preview worked; a failed preview leaves the status
        // message and no bill is started.
        BillRequested?.Invoke(ids);
    }

    private void AskReason()
    {
        if (Selected is not { } r)
        {
            return;
        }

        // A billed challan is not cancelled here; its bill must be cancelled first, which opens
        // the challan again.
        if (r.Row.State == ChallanState.Billed)
        {
            Status = r.DocNo + " is billed in " + r.Row.BilledIn +
                     ". Cancel that bill first (Modify / Reprint Bill); the challan then opens again.";
            return;
        }

        if (r.Row.State == ChallanState.Cancelled)
        {
            Status = r.DocNo + " is already cancelled.";
            return;
        }

        ReasonText = "";
        ReasonOpen = true;
        Status = TypeTheReason;
    }

    private async Task CancelAsync()
    {
        var reason = ReasonText.Trim();
        if (reason == "")
        {
            Status = TypeTheReason; // the box does not close until a reason is typed
            return;
        }

        if (Selected is not { } r)
        {
            ReasonOpen = false; // the empty list: the asking alone goes, there is nothing to void
            return;
        }

        try
        {
            var res = await app.Sales.CancelChallanAsync(session, r.Id, reason, null, idempotencyKey: _key);
            // A fresh key is made only after the call returns; when the call throws, the same key
            // stays, so trying Enter again repeats this post rather than making a new one.
            _key = Guid.NewGuid().ToString("N"); // the next cancel is a new post, not this one asked again
            ReasonOpen = false;
            ReasonText = "";
            // The cancelled challan is unmarked before the reload; the reload would drop it
            // anyway, as it is no longer open.
            _marked.Remove(r.Id);
            await LoadAsync();
            // The status is set after the reload, since a failed reload writes its own message
            // into the status first.
            Status = "Cancelled " + r.DocNo + ": the goods are back in stock." +
                     (res.WasDuplicate ? " (already cancelled earlier)" : "");
        }
        catch (PrilarexException ex)
        {
            // On a refusal the box closes but the typed reason stays, to be cleared the next time
            // Del asks.
            ReasonOpen = false;
            Status = ex.Message;
        }
        catch (Exception ex) when (ex is IOException or Microsoft.Data.Sqlite.SqliteException or
                                         Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            ReasonOpen = false;
            // Save errors here may leave it unknown whether the cancel was written, so the message
            // comes from SaveMessages.Unconfirmed rather than a plain failure.
            Status = SaveMessages.Unconfirmed(ex);
        }
    }

    public static IReadOnlyList<KeyHint> Hints { get; } =
    [
        new("Space / +", "Mark"),
        new("Enter", "Bill marked"),
        new("Del", "Cancel challan"),
        new("F5", "Open / all"),
        new("Ctrl+P", "Print"),
        new("Esc", "Back"),
    ];
}
