using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The item list / search screen: one search box that finds items, a list of
/// the hits, and a few single keys — F6 the last price / MRP, F8 balance
/// only, F11 every item, F9 removed items, Del take off / put back.
/// </summary>
public sealed partial class ItemsViewModel : ObservableObject
{
    /// <summary>Lines per screenful — also the step of Left/Right paging.</summary>
    public const int PageRows = 20;

    private AppServices app;

    /// <summary>The search text; every change refilters the list.</summary>
    [ObservableProperty] private string search;

    /// <summary>Only items with balance stock in hand.</summary>
    [ObservableProperty] private bool onlyStock;

    /// <summary>The cursor over <see cref="Items"/>; -1 when the list is empty.</summary>
    [ObservableProperty] private int index;

    /// <summary>The screen's removed-item view (F9): <see cref="Items"/> holds
    /// the removed items, a filtered read refreshed while this is on; Del then
    /// brings one back instead of taking one off.</summary>
    [ObservableProperty] private bool showRemoved;

    /// <summary>F11: <b>Fetch all</b> — every item, shown the moment F11 is
    /// pressed; empty search. Off restores the items actually in use.</summary>
    [ObservableProperty] private bool showAll;

    /// <summary>One-line feedback under the list: a removal, an old rate.</summary>
    [ObservableProperty] private string status;

    public ItemsViewModel(AppServices app)
    {
        this.app = app;
        Items = new ObservableCollection<IndexedProduct>();
        search = "";
        Keys = ScreenKeys.Items;
        status = "";

        // PgUp/PgDn (or Left/Right) move one screenful.
        PageSize = PageRows;
    }

    /// <summary>The result rows, best match first.</summary>
    public ObservableCollection<IndexedProduct> Items { get; }

    /// <summary>The screen's key actions — handler + F-key badge in one table
    /// (see <see cref="ScreenKeys"/>), handled by <see cref="HandleKeyAsync"/>.</summary>
    public KeyTable Keys { get; init; }

    /// <summary>The action buttons (the view draws them, see <see cref="Keys"/>).</summary>
    public IReadOnlyList<KeyHint> Hints => Keys.Hints;

    /// <summary>The signed-in session, threaded from the shell (the cost rule
    /// reads it).</summary>
    public Session Session { get; init; }

    /// <summary>Lines moved per PgUp/PgDn (Left/Right) — the hosting screen
    /// sizes the list (<see cref="PageRows"/> by default).</summary>
    public int PageSize { get; set; }

    /// <summary>One of this screen's keys (<see cref="Hints"/>): paging, all
    /// items, removed items, balance only, old rate and search are handled
    /// here; anything else belongs to the host. Returns the key id.</summary>
    public async Task<string> HandleKeyAsync(KeyInput k)
    {
        string id = Keys.Find(k);
        switch (id)
        {
            case "page":
                // Only PageDown is read as forward; any other key bound to "page" moves back.
                Page(k.Key is K.PageDown ? 1 : -1);
                break;
            case "all":
                ToggleAll();
                break;
            case "removed":
                ShowRemoved = !ShowRemoved;
                break;
            case "balance-only":
                OnlyStock = !OnlyStock;
                break;
            case "old-rate":
                await OldRateAsync();
                break;
            case "search":
                // Clearing the text refreshes the list through OnSearchChanged before the hint is
                // shown.
                Search = "";
                Status = SearchHelp;
                break;
        }
        return id;
    }

    /// <summary>Moves the cursor a screenful (negative = Left/PgUp, positive
    /// = Right/PgDn), firing the change so the hosting view can scroll.</summary>
    public void Page(int direction)
    {
        if (Items.Count == 0) return;
        // A cursor of -1 is treated as row 0 before moving. With 45 rows and a page of 20, PgDn
        // goes 0 → 20 → 40 → 44, and PgUp from 5 stops at 0; PageSize below 1 still moves one row.
        Index = Math.Clamp(
            Math.Max(0, Index) + direction * Math.Max(1, PageSize), 0, Items.Count - 1);
    }

    /// <summary>Search's hint line: it names the <c>r:</c> prefix that lists
    /// a rack.</summary>
    public const string SearchHelp =
        "Search: type the item's name, code or barcode; r:A1 lists rack A1.";

    /// <summary>F11: toggle <see cref="ShowAll"/> and say how many items came
    /// back; at the cap of 300 typing narrows the page.</summary>
    public void ToggleAll()
    {
        if (ShowAll)
        {
            ShowAll = false;       // back to the items actually in use
            Status = "Items in use: " + Shown(Items.Count) + ".";
            return;
        }
        // Reset the narrowing keys first, then fetch everything.
        ShowRemoved = false;
        OnlyStock = false;
        // Each of these assignments fires its change handler and refreshes; ShowRemoved must go
        // off before ShowAll turns on, or Refresh would read the removed list instead of every
        // item.
        Search = "";
        ShowAll = true;
        // Refresh runs again here even though setting ShowAll already refreshed, so Items is
        // current when the count is read below.
        Refresh();
        Status = "All items, discontinued and hidden too: " + Shown(Items.Count) + ".";

        // 300 is the row cap passed to both searches, so a count of 300 means more items may
        // exist; for example 300 gives "300 shown (type to find others)".
        static string Shown(int n) =>
            $"{n}{(n >= 300 ? " shown (type to find others)" : "")}";
    }

    /// <summary>F6: the selected item's last purchase rate and the MRP / sale
    /// rate on the status line.</summary>
    public async Task OldRateAsync()
    {
        IndexedProduct r = Selected;
        if (r is null)
        {
            Status = "Choose an item first (Up or Down), then F6.";
            return;
        }

        Product p = await app.Catalog.GetProductAsync(r.Id);
        // The cached row can outlive its master record, so a missing product is reported instead
        // of read.
        if (p is null)
        {
            Status = r.Name + " is no longer in the item master.";
            return;
        }

        // Only those the cost rule allows see the purchase rate; a fresh
        // item has none yet.
        string rate = !CostRule.Sees(Session)
            ? "the purchase rate is shown to a manager or the owner"
            : p.LastPurchaseCost > 0
                ? FormattableString.Invariant($"last purchase rate ₹{p.LastPurchaseCost:0.00}")
                : "no purchase rate yet";

        // Invariant formatting keeps the decimal point independent of the machine's culture.
        Status = FormattableString.Invariant(
            $"{p.Name}: {rate} · MRP ₹{p.Mrp:0.00} · sale rate ₹{p.SalePrice:0.00}");
    }

    /// <summary>Requeries for the current search text and filters; the removed
    /// view reads the removed items instead.</summary>
    public void Refresh()
    {
        // The removed view reads asynchronously and is not awaited, so Items fills after this
        // returns; callers that read Items or Selected right after may still see the old rows.
        if (ShowRemoved) { _ = RefreshRemovedAsync(); return; }
        Items.Clear();
        foreach (IndexedProduct m in app.Index.Search(Search, 300, OnlyStock, ShowAll))
            Items.Add(m);
        // The cursor keeps its row when the new list is long enough, is pulled back to the last
        // row when shorter, and is -1 on an empty list.
        Index = Items.Count > 0 ? Math.Clamp(Index, 0, Items.Count - 1) : -1;
        ShowCursor();
    }

    /// <summary>Raises the cursor change so the view shows the row.</summary>
    private void ShowCursor()
    {
        // Raised even when Index is unchanged, so the view scrolls to the row after a requery.
        OnPropertyChanged(nameof(Index));
    }

    /// <summary>The removed view (F9): the removed items filtered by the
    /// search text; typing narrows it, F9 again returns to the items in use.</summary>
    private async Task RefreshRemovedAsync()
    {
        List<IndexedProduct> removed = await app.Catalog.RemovedProductsAsync(Search, 300);
        Items.Clear();
        foreach (IndexedProduct m in removed) Items.Add(m);
        Index = Items.Count > 0 ? Math.Clamp(Index, 0, Items.Count - 1) : -1;
        ShowCursor();
    }

    /// <summary>The highlighted row, or null when there is none.</summary>
    public IndexedProduct Selected => Index >= 0 && Index < Items.Count ? Items[Index] : null;

    /// <summary>The confirmation the view shows before removing (or, on the
    /// removed view, restoring) the highlighted item, or null when the list
    /// is empty.</summary>
    public string RemoveQuestion()
    {
        IndexedProduct p = Selected;
        return p == null ? null :
            ShowRemoved
                ? "Bring back " + p.Name + "?\n\nIt will show in the item list, searches and the bill again."
                : "Remove " + p.Name + " from the item list?\n\nIt will no longer show in the list, " +
                  "searches or the bill. Old bills, stock history and GST returns keep it, " +
                  "and F9 here brings it back.";
    }

    /// <summary>Confirmed action: removes the highlighted item from the
    /// catalogue, or on the removed view brings it back. Reports what
    /// happened.</summary>
    public async Task<(bool Ok, string Message)> RemoveOrRestoreAsync(Session s)
    {
        IndexedProduct p = Selected;
        // An empty list gives a failed result with an empty message, so there is nothing to
        // report.
        if (p == null) return (false, "");
        try
        {
            // On the removed view the item is set active again, otherwise it is taken off; the
            // flag follows the view so one confirmed key does both jobs.
            await app.Catalog.SetProductActiveAsync(s, p.Id, active: ShowRemoved);
            // The catalogue change alone does not move the row: the index cache must be reloaded
            // before Refresh, or the removed item would still be listed (or the restored one
            // missing).
            await app.Index.LoadAsync();   // the page reads the row out of the cache
            string msg = ShowRemoved
                ? p.Name + " is back in the item list."
                : p.Name + " removed from the item list (F9 shows removed items).";
            Refresh();
            return (true, msg);
        }
        catch (PrilarexException ex)
        {
            return (false, ex.Message);
        }
    }

    partial void OnSearchChanged(string value) => Refresh();

    partial void OnOnlyStockChanged(bool value) => Refresh();

    partial void OnShowRemovedChanged(bool value) => Refresh();

    partial void OnShowAllChanged(bool value) => Refresh();
}
