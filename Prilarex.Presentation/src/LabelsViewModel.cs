/*
 * Builds a label job from keys and clicks. The search box fills Matches from the product index,
 * and a chosen product becomes a job row whose count is then typed in the grid. When a product's
 * stocked lots differ in price, those lots are first offered as matches, and _pendingBatchFor
 * holds the product until one is picked. The job's rows become label requests for a preview and
 * for printing, and a print is recorded only once the printer reports success.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>Price and barcode labels for products: type the item, then the number of labels,
/// again for the next item, and print. Codes resolve to products through the index, the preview
/// shows the first labels of the job, and printing goes to the label printer.</summary>
public sealed partial class LabelsViewModel(AppServices app, Session session) : ObservableObject
{
    /// <summary>
    /// Holds IndexedProduct search hits or, while a lot choice is open, Batch lots, so items are
    /// typed as object and checked by type on Enter.
    /// </summary>
    public ObservableCollection<object> Matches { get; } = [];

    /// <summary>The query set: the item and the number of labels wanted, item by item.</summary>
    public ObservableCollection<LabelJobRow> Job { get; } = [];

    /// <summary>The first labels the current query set will print.</summary>
    public ObservableCollection<LabelModel> Preview { get; } = [];
    public IReadOnlyList<KeyHint> Hints => ScreenKeys.BarcodeLabels.Hints;

    [ObservableProperty] private string _search = "";
    /// <summary>
    /// -1 means nothing is selected; search and lot choice reset it to 0 when there are matches.
    /// </summary>
    [ObservableProperty] private int _matchIndex = -1;
    [ObservableProperty] private int _row = -1;
    [ObservableProperty] private LabelField _focus = LabelField.Search;
    [ObservableProperty] private string _status = "Type the item name or code and press Enter, then the number of labels.";

    /// <summary>What was last sent to the printer.</summary>
    public IReadOnlyList<LabelModel>? LastPrinted { get; private set; }

    private AppServices app = app;
    private Session session = session;
    [ObservableProperty]
    private LabelLayout _layout = LabelLayout.From(new StorePolicy());

    public async Task LoadAsync(IndexedProduct? start = null)
    {
        var counter = app.Counter;
        var policy = await app.Queries.PolicyAsync();
        // The stored policy is passed through the counter's Apply before the layout is built, the
        // same way PrintAsync does.
        Layout = LabelLayout.From(counter.Apply(policy));
        if (start is not null) await AddAsync(start);
    }

    /// <summary>
    /// Returns true when the key was handled. F10 and Alt+P print from either focus; other keys
    /// depend on whether the search box or the count column has focus.
    /// </summary>
    public async Task<bool> KeyAsync(KeyInput k)
    {
        if (k.Key == K.F10) { await PrintAsync(false); return true; }
        if (k.Key == K.Char && k.Alt && k.Ch == 'P') { await PrintAsync(true); return true; }

        if (Focus == LabelField.Search)
        {
            switch (k.Key)
            {
                // Cases are tried in order, so Down walks the match list while it has entries and
                // only moves into the grid, at row 0, when there are no matches.
                case K.Down when Matches.Count > 0: MatchIndex = Math.Min(Matches.Count - 1, MatchIndex + 1); return true;
                case K.Down when Job.Count > 0: Row = 0; Focus = LabelField.Count; return true;
                case K.Up when Matches.Count > 0: MatchIndex = Math.Max(0, MatchIndex - 1); return true;
                case K.Enter when MatchIndex >= 0 && MatchIndex < Matches.Count:
                    // A product may open a lot choice instead of adding a row; a lot is only taken
                    // when a product is waiting for one.
                    if (Matches[MatchIndex] is IndexedProduct hit) await AddAsync(hit);
                    else if (Matches[MatchIndex] is Batch lot && _pendingBatchFor is { } owner) { _pendingBatchFor = null; AddRow(owner, lot); }
                    return true;
                // Enter on an empty query with items to print goes straight to print.
                case K.Enter when Search.Trim() == "" && Job.Count > 0:
                    await PrintAsync(false);
                    return true;
            }
            return false;
        }

        switch (k.Key)
        {
            case K.Enter or K.Tab:
                if (!ValidCount()) return true;
                await RefreshPreviewAsync();
                Focus = LabelField.Search;
                Search = "";
                Status = $"{Counts.Of(Job.Count, "item")}, {Counts.Of(TotalLabels, "label")}. Next item, or F10 to print.";
                return true;
            case K.Up when Row > 0:
                if (ValidCount()) Row--;
                return true;
            case K.Down when Row < Job.Count - 1:
                if (ValidCount()) Row++;
                return true;
            case K.Delete when Row >= 0 && Row < Job.Count:
                Job.RemoveAt(Row);
                // Keeps Row in range after removal: deleting the last of three rows leaves Row 1,
                // and emptying the job leaves -1.
                Row = Math.Min(Row, Job.Count - 1);
                if (Job.Count == 0) Focus = LabelField.Search;
                await RefreshPreviewAsync();
                return true;
            default: return false;
        }
    }

    public void ClickedRow(int i)
    {
        if (i < 0 || i >= Job.Count || !ValidCount()) return;
        Row = i;
        Focus = LabelField.Count;
    }

    /// <summary>
    /// Counts that do not parse add 0, so rows of "3", "x" and "5" give 8.
    /// </summary>
    public int TotalLabels => Job.Sum(r => int.TryParse(r.Count, out var n) ? n : 0);

    /// <summary>
    /// No selected row passes; otherwise the count must parse and lie in 1 to 500, so "0" or "501"
    /// sets the status and fails.
    /// </summary>
    private bool ValidCount()
    {
        if (Row < 0 || Row >= Job.Count) return true;
        if (int.TryParse(Job[Row].Count, out var n) && n is >= 1 && n <= 500) return true;
        Status = "Number of labels: 1 to 500.";
        return false;
    }

    public async Task AddAsync(IndexedProduct p)
    {
        // With lot tracking, lots in stock that differ in MRP or sale price are offered to choose
        // from; otherwise the first lot in stock is used, or none when there is no such lot.
        if (p.TrackBatches)
        {
            var lots = (await app.Catalog.BatchesAsync(p.Id)).Where(b => b.OnHand > 0).ToList();
            // Of the lots with stock on hand, those with the same MRP and sale price count as one:
            // two lots both at 50 and 45 leave one pair, so the first lot is used without asking.
            if (lots.Select(b => (b.Mrp, b.SalePrice)).Distinct().Count() > 1)
            {
                _pendingBatchFor = p;
                Matches.Clear();
                foreach (var lot in lots) Matches.Add(lot);
                MatchIndex = 0;
                // Raised by hand because the generated setter raises nothing when MatchIndex was
                // already 0.
                OnPropertyChanged(nameof(MatchIndex));
                Status = $"{p.Name}: choose the MRP lot (Up, Down, Enter).";
                return;
            }
            if (lots.Count >= 1) { AddRow(p, lots[0]); return; }
        }
        AddRow(p, null);
    }

    private void AddRow(IndexedProduct p, Batch? b)
    {
        // The same item and lot is one query; adding it again raises the number.
        var existing = Job.FirstOrDefault(r => r.Product.Id == p.Id && r.BatchId == b?.Id);
        if (existing is null)
        {
            existing = new LabelJobRow { Product = p, BatchId = b?.Id, Batch = b is null ? "" : $"{b.BatchNo} MRP {b.Mrp:0.00}" };
            Job.Add(existing);
        }
        // Focus moves to the count of this row, new or existing, and the match list is cleared for
        // the next search.
        Row = Job.IndexOf(existing);
        Matches.Clear();
        MatchIndex = -1;
        Focus = LabelField.Count;
        Status = $"{p.Name}: how many labels? Type the number and press Enter.";
    }

    public async Task RefreshPreviewAsync()
    {
        Preview.Clear();
        var req = Requests();
        if (req.Count == 0) return;
        try
        {
            var labels = await app.Labels.BuildAsync(session, req);
            foreach (var l in labels.Take(12)) Preview.Add(l);
            // The grid shows each query's own code once it composes.
            foreach (var row in Job)
                row.Code = labels.First(l => l.ProductId == row.Product.Id && l.BatchId == row.BatchId).Code;
        }
        catch (PrilarexException e) { Status = e.Message; }
    }

    /// <summary>
    /// Rows whose count does not parse or is not positive are left out; int.Parse then cannot fail
    /// on the rows that remain.
    /// </summary>
    private List<LabelRequest> Requests() =>
        Job.Where(r => int.TryParse(r.Count, out var n) && n > 0)
           .Select(r => new LabelRequest(r.Product.Id, int.Parse(r.Count), r.BatchId)).ToList();

    public async Task PrintAsync(bool choosePrinter)
    {
        if (!ValidCount()) return;
        var req = Requests();
        if (req.Count == 0) { Status = "Add an item and the number of labels first."; return; }
        try
        {
            var labels = await app.Labels.BuildAsync(session, req);
            var counter = app.Counter;
            var policy = await app.Queries.PolicyAsync();
            policy = counter.Apply(policy);
            Status = "Printing…";
            var printed = await app.LabelPrinter.PrintAsync(
                labels, LabelLayout.From(policy), policy.LabelPrinterName,
                choosePrinter || policy.LabelPrinterName == "", CancellationToken.None);
            if (!printed) { Status = Cancelled; return; }
            await app.Labels.RecordPrintedAsync(session, req);
            LastPrinted = labels;
            Status = $"Sent {Counts.Of(labels.Count, "label")} to the printer. Check the labels; F10 prints again.";
        }
        catch (PrilarexException e)
        {
            Status = e.Message;
        }
        catch (PrintCancelledException)
        {
            Status = Cancelled;
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // A printer switched off, out of labels or already printing surfaces as one of these.
            Status = "Label printer not responding: " + e.Message + ". Check it is on and loaded, then F10 again.";
        }
    }

    public const string Cancelled = "Printing cancelled. Nothing was printed.";

    /// <summary>
    /// The product whose lot choice is open; while set, search edits leave Matches alone and Enter
    /// on a lot adds a row for this product.
    /// </summary>
    private IndexedProduct? _pendingBatchFor;

    partial void OnSearchChanged(string value)
    {
        if (Focus != LabelField.Search || _pendingBatchFor is not null) return;
        Matches.Clear();
        var q = value.Trim();
        if (q == "") { MatchIndex = -1; return; }
        // An exact code hit goes first, then up to 30 index results not already listed.
        if (app.Index.Code(q) is { } coded) Matches.Add(coded.Item1);
        foreach (var i in app.Index.Search(q, 30))
            if (!Matches.Contains(i)) Matches.Add(i);
        MatchIndex = Matches.Count > 0 ? 0 : -1;
        OnPropertyChanged(nameof(MatchIndex));
    }
}
