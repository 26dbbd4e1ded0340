using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The selected item's stock by MRP lot, shown under the stock list: only an item that keeps
/// its stock apart by MRP (<see cref="MrpLots.Kept(bool, bool)"/>) has lots to show.
/// </summary>
public sealed partial class StockLotsViewModel(CatalogService catalog) : ObservableObject
{
    /// <summary>The lots of the item shown, the oldest first.</summary>
    public ObservableCollection<LotLine> Lines { get; } = [];

    /// <summary>The line above the lots: the item and how many lots it holds.</summary>
    [ObservableProperty] private string _heading = "";

    /// <summary>Whether the panel shows at all: only while the item has lots.</summary>
    [ObservableProperty] private bool _shown;

    /// <summary>The item the lots were last read for.</summary>
    private Guid? _item;

    /// <summary>Counts the reads, so a slow read for an item the cursor has left never
    /// overwrites the lots of the item it is on now.</summary>
    private int _reads;

    /// <summary>
    /// Shows the item's lots. Moving onto the item already shown reads nothing; <paramref name="again"/>
    /// (the list was rebuilt, as after a save) reads it afresh.
    /// </summary>
    public async Task ShowAsync(IndexedProduct? item, bool again)
    {
        if (item is not null && item.Id == _item && !again) return;
        var read = ++_reads;
        _item = item?.Id;
        IReadOnlyList<LotRow> lots = item is null || !MrpLots.Kept(item.TrackBatches, item.IsLoose)
            ? [] : await LotsOrNoneAsync(catalog, item.Id);
        if (read != _reads) return;
        Lines.Clear();
        foreach (var lot in lots) Lines.Add(new LotLine(lot));
        Heading = item is null || lots.Count == 0 ? ""
            : $"{item.Name}: stock by MRP, {(lots.Count == 1 ? "1 lot" : $"{lots.Count} lots")}";
        Shown = Lines.Count > 0;
    }

    /// <summary>The item's MRP lots; a read that fails (the books not reachable) gives none
    /// rather than stopping the screen that asked.</summary>
    public static async Task<IReadOnlyList<LotRow>> LotsOrNoneAsync(CatalogService catalog, Guid productId)
    {
        try { return await catalog.LotsAsync(productId); }
        catch (Exception ex) when (ex is PrilarexException or IOException or InvalidOperationException) { return []; }
    }
}
