using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>The right pane of Manage items: what a fast scan lit up.</summary>
/// <remarks>
/// Asks the catalog the product and batch questions only after a quiet spell, so a burst of scans
/// costs one read for the last of them.
/// </remarks>
public sealed partial class ItemDetailPane(CatalogService catalog, Func<ItemDetailRules> rules) :
    ObservableObject
{

    /// <summary>How long a scan's box may be quiet before the rare fields follow.</summary>
    public static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(120);

    private readonly CatalogService catalog = catalog;

    private readonly Func<ItemDetailRules> rules = rules;

    /// <summary>What the pane is showing.</summary>
    [ObservableProperty] private ItemDetail.View _view = ItemDetail.None;

    /// <summary>The scan the pane follows; a reply is believed only if none came after it.</summary>
    private int _seq;

    /// <summary>What the last scan lit up.</summary>
    private IndexedProduct? _shown;

    /// <summary>The rare lines still being read. Tests await it.</summary>
    public Task Pending { get; private set; } = Task.CompletedTask;

    /// <summary>The view reads the shown product's rules at the moment it fills in, never before.</summary>
    public void Show(IndexedProduct? p)
    {
        // The same product shown again keeps its read going rather than restarting the quiet
        // spell; a null always passes, so clearing always happens.
        if (p is not null && ReferenceEquals(p, _shown)) return;
        // Each scan takes a new number, so a read begun for an earlier scan sees the count moved
        // on and drops its reply.
        int seq = ++_seq;
        _shown = p;
        if (p is null)
        {
            View = ItemDetail.None;
            Pending = Task.CompletedTask;
            return;
        }
        // The rules are read once here and handed to both the quick view and the read, so both
        // halves of the view agree even if the rules change mid-read.
        ItemDetailRules r = rules();
        View = ItemDetail.Quick(p, r);
        Pending = ReadAsync(p, r, seq);
    }

    /// <summary>Reads the rare lines once the box is quiet and every guard has agreed.</summary>
    private async Task ReadAsync(IndexedProduct p, ItemDetailRules r, int seq)
    {
        await Task.Delay(Settle);
        // A later scan during the quiet spell wins; this one never touches the catalog.
        if (seq != _seq) return;
        Product? full = null;
        IReadOnlyList<Batch> batches = [];
        try
        {
            full = await catalog.GetProductAsync(p.Id);
            // Batches are asked for only when the rules, the product and the catalog's own record
            // all allow it; otherwise the list stays empty.
            if (r.BatchesOn && p.TrackBatches && full is not null) batches = await catalog.BatchesAsync(p.Id);
        }
        catch (Exception e) when (e is not OperationCanceledException) { full = null; }
        // Checked again after the reads, since a scan may have come while they ran.
        if (seq != _seq) return;
        View = ItemDetail.Lines(p, full, batches, r);
    }
}
