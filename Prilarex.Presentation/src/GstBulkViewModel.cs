using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The GST rate or HSN of many items at once.
///
/// F5 lists the items the filter picks, each with its own <c>ProductId</c>. Ctrl+W changes exactly the
/// ticked ones. The ticks are reset on every fresh listing.
///
/// F8 shows the changes already made, those still to come first. F7 cancels one that is still to come.
/// </summary>
public sealed partial class GstBulkViewModel : ObservableObject
{
    /// <summary>The keys.</summary>
    public static readonly KeyHint[] Hints =
    {
        new("F5", "List the items"),
        new("Space", "Tick / untick"),
        new("Ctrl+W", "Change GST"),
        new("F8", "Changes made / to come"),
        new("F7", "Cancel a change"),
        new("Esc", "Back"),
    };
    public const string PreviewFirst =
        "Choose the items (group, company, present GST % or HSN) and the new GST % or HSN, then F5 lists " +
        "them. Nothing changes until Ctrl+W.";

    private readonly AppServices app;
    private readonly Session session;

    [ObservableProperty] private string _category = "";
    [ObservableProperty] private string _brand = "";
    [ObservableProperty] private string _currentRate = "";
    [ObservableProperty] private string _hsnStartsWith = "";
    [ObservableProperty] private string _newRate = "";
    [ObservableProperty] private string _newHsn = "";
    [ObservableProperty] private string _effectiveFrom = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private int _index = -1;
    [ObservableProperty] private int _changeIndex = -1;

    /// <summary>F8 flips between the list and the changes made.</summary>
    [ObservableProperty] private bool _showingChanges;

    private GstBulkRequest? _listed;

    public GstBulkViewModel(AppServices app, Session session)
    {
        this.app = app;
        this.session = session;
    }

    /// <summary>The items the filter picked; each is ticked, or kept, with a reason.</summary>
    public ObservableCollection<GstBulkPick> Lines { get; } = new();

    /// <summary>
    /// The GST changes already made, those still to come first. F7 cancels the one under the cursor, while it
    /// is still to come.
    /// </summary>
    public ObservableCollection<GstSchedule> Changes { get; } = new();

    /// <summary>Nothing applies until the operator has listed the items; the old list goes.</summary>
    private void Stale()
    {
        // Nothing was listed, so there is nothing to drop. Returning here keeps the present
        // Status, such as an error, instead of replacing it with PreviewFirst on every keystroke.
        if (_listed is null && Lines.Count == 0)
        {
            return;
        }

        // Any edit to a filter or a new value makes the listing out of date. Ctrl+W then refuses
        // to apply until F5 lists the items again.
        _listed = null;
        Lines.Clear();
        Index = -1;
        Status = PreviewFirst;
    }

    partial void OnCategoryChanged(string value) => Stale();

    partial void OnBrandChanged(string value) => Stale();

    partial void OnCurrentRateChanged(string value) => Stale();

    partial void OnHsnStartsWithChanged(string value) => Stale();

    partial void OnNewRateChanged(string value) => Stale();

    partial void OnNewHsnChanged(string value) => Stale();

    partial void OnEffectiveFromChanged(string value) => Stale();

    public async Task LoadAsync()
    {
        // Today is filled in only when no day is set yet, so a day typed earlier survives a return
        // to this screen.
        if (EffectiveFrom == "")
        {
            EffectiveFrom = GstRegisters.Day(
                FinancialYear.Today(app.Clock, await app.TimeZoneAsync()));
        }

        await LoadChangesAsync();
        Status = PreviewFirst;
    }

    private async Task LoadChangesAsync()
    {
        try
        {
            var changes = await app.Catalog.GstSchedulesAsync(session);
            Changes.Clear();
            foreach (var c in changes)
            {
                Changes.Add(c);
            }

            // After a reload the cursor is clamped onto a real row; for example, it moves from 4
            // to 2 when only three changes remain. It is -1 when there are none.
            ChangeIndex = Changes.Count == 0 ? -1 : Math.Clamp(ChangeIndex, 0, Changes.Count - 1);
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>"18" or "18.5".</summary>
    private static bool TryRate(string text, out decimal? rate)
    {
        rate = null;
        // "18 %" and " 18% " both become "18". An empty field counts as valid and gives null,
        // which means any rate for the filter or each item's own rate for the new value.
        var t = text.Trim().TrimEnd('%').Trim();
        if (t == "")
        {
            return true;
        }

        // Only a dot is read as the decimal point. A comma is never taken as one.
        if (!decimal.TryParse(t, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        rate = value;
        return true;
    }

    private GstBulkRequest? Request()
    {
        if (!TryRate(CurrentRate, out var current))
        {
            Status = "Type the present GST % as a number (for example 18), or leave it empty for any rate.";
            return null;
        }

        if (!TryRate(NewRate, out var rate))
        {
            Status = "Type the new GST % as a number (for example 5), or leave it empty to keep each item's.";
            return null;
        }

        DateOnly day = default;
        if (!ImportService.TryDate(EffectiveFrom, out day))
        {
            Status = "Type the day it starts from as dd-mm-yyyy.";
            return null;
        }

        return new GstBulkRequest
        {
            Filter = new GstBulkFilter
            {
                Category = Category.Trim(),
                Brand = Brand.Trim(),
                CurrentRate = current,
                HsnStartsWith = HsnStartsWith.Trim(),
            },
            NewRate = rate,
            NewHsn = NewHsn.Trim() == "" ? null : NewHsn.Trim(),
            EffectiveFrom = day,
        };
    }

    /// <summary>The ProductIds ticked and free to change; a kept line is never sent.</summary>
    private List<Guid> Picked() =>
        Lines.Where(l => l.Pick && l.Line.Skip is null).Select(l => l.Line.ProductId).ToList();

    /// <summary>F5: list the items.</summary>
    public async Task PreviewAsync()
    {
        var request = Request();
        if (request is null)
        {
            return;
        }

        try
        {
            var preview = await app.Catalog.PreviewGstChangeAsync(session, request);
            Lines.Clear();
            foreach (var line in preview.Lines)
            {
                Lines.Add(new GstBulkPick(line));
            }

            _listed = request;
            Index = Lines.Count == 0 ? -1 : 0;
            // A fresh listing always shows the items, even when F8 had the changes on screen.
            ShowingChanges = false;
            Status = Lines.Count == 0
                ? "No item has that group, company, GST % or HSN."
                : preview.Words + " Space leaves an item out; Ctrl+W changes the items ticked.";
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>Space: tick or untick the item; an item kept with a reason stays as it is.</summary>
    public void Toggle()
    {
        // Space does nothing while the changes are shown or when the cursor is on no item.
        if (ShowingChanges || Index < 0 || Index >= Lines.Count)
        {
            return;
        }

        var line = Lines[Index];
        // A kept line cannot be ticked, and Space shows its reason instead.
        if (line.Line.Skip is not null)
        {
            Status = line.Line.Name + " stays as it is: " + line.Line.Skip;
            return;
        }

        line.Pick = !line.Pick;
        Status = $"{line.Line.Name} {(line.Pick ? "will change" : "stays as it is")}. " +
                 $"{Picked().Count} of {Lines.Count} items will change.";
    }

    /// <summary>Ctrl+W: change the ticked items, all from one day.</summary>
    public async Task<bool> ApplyAsync()
    {
        if (_listed is null || Lines.Count == 0)
        {
            Status = PreviewFirst;
            return false;
        }

        var items = Picked();
        if (items.Count == 0)
        {
            Status = "No item is ticked: Space ticks the item under the cursor.";
            return false;
        }

        try
        {
            // The request saved at listing time is sent, not the fields as they stand now, with
            // only the item list swapped for the ticked ones. Editing any field since then clears
            // it through Stale, so the change always matches what was previewed.
            var result = await app.Catalog.ChangeGstAsync(session, _listed with { Items = items });
            // The item index is reloaded only when the change took effect at once. A change set
            // for a later day leaves today's GST as it is.
            if (result.AppliedNow)
            {
                await app.Index.LoadAsync();
            }

            // The list is cleared after a change so that a second Ctrl+W cannot send the same
            // items again.
            _listed = null;
            Lines.Clear();
            Index = -1;
            await LoadChangesAsync();
            Status = result.Words;
            return true;
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
            return false;
        }
    }

    /// <summary>How many of the listed items are ticked.</summary>
    public int Ticked => Picked().Count;

    /// <summary>F8: flip between the items and the changes made.</summary>
    public void ShowChanges()
    {
        ShowingChanges = !ShowingChanges;
        Status = ShowingChanges
            ? (Changes.Count == 0
                ? "No GST change has been made here yet. F8 goes back to the items."
                : "The GST changes, those still to come first. F7 cancels the one under the cursor before " +
                  "its day; F8 goes back to the items.")
            : (Lines.Count == 0
                ? PreviewFirst
                : $"{Picked().Count} of {Lines.Count} items will change. Ctrl+W changes them.");
    }

    /// <summary>
    /// F7: cancel the change the cursor is over, while it is still to come; the items keep their GST.
    /// </summary>
    public async Task<bool> CancelChangeAsync()
    {
        if (!ShowingChanges || ChangeIndex < 0 || ChangeIndex >= Changes.Count)
        {
            Status = "F8 shows the changes; put the cursor on the one to cancel, then F7.";
            return false;
        }

        // The change is captured before the list reloads, so the message below can still name it.
        var change = Changes[ChangeIndex];
        // Only a change still to come can be cancelled. A change already made or cancelled is
        // refused here, without a call to the catalog.
        if (change.Status != GstScheduleStatus.Pending)
        {
            Status = "That change is already " + change.Status.ToString().ToLowerInvariant() +
                     ": only a change still to come can be cancelled.";
            return false;
        }

        try
        {
            await app.Catalog.CancelGstScheduleAsync(session, change.Id);
            await LoadChangesAsync();
            Status = $"Cancelled: {change.What}, from {GstRegisters.Day(change.EffectiveFrom)}. " +
                     "The items keep their GST. It is in the audit log.";
            return true;
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
            return false;
        }
    }
}
