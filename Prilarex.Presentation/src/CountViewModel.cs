/*
 * Runs a stock count by rack. Load fills Rows from the product index, one CountRow per product
 * with blank counted text. PostAsync turns each non-blank row into a count line and posts them all
 * as one adjustment. On success it reloads the index and rebuilds Rows, which clears the typed
 * quantities.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>A sheet row: one product and the quantity counted for it.</summary>
public sealed partial class CountRow : ObservableObject
{
    public CountRow(IndexedProduct product)
    {
        Product = product;
        _counted = "";
    }

    public IndexedProduct Product { get; }
    [ObservableProperty] private string _counted;
}

/// <summary>Stock count by rack: type the counted quantity
/// row by row, post once; blank rows are left alone.</summary>
public sealed partial class CountViewModel : ObservableObject
{
    private readonly AppServices app;
    private readonly Session session;

    [ObservableProperty] private string _rack;

    public ObservableCollection<CountRow> Rows { get; } = [];
    [ObservableProperty] private string _status;

    public CountViewModel(AppServices app, Session session)
    {
        this.app = app;
        this.session = session;
        _rack = "";
        _status = "";
    }

    public void Load()
    {
        Rows.Clear();
        // A blank rack searches with an empty query. Otherwise the query is "r:" plus the trimmed
        // rack. At most 2000 products are listed.
        foreach (var product in app.Index.Search(Rack.Trim() == "" ? "" : "r:" + Rack.Trim(),
            take: 2000))
        {
            Rows.Add(new CountRow(product));
        }
    }

    public async Task<bool> PostAsync()
    {
        var lines = Rows
            .Where(r => r.Counted.Trim() != "")
            .Select(r => new AdjustmentLine(r.Product.Id, null, CountedQty: Num.D(r.Counted)))
            .ToList();
        if (lines.Count == 0)
        {
            Status = "Type counted quantities first.";
            return false;
        }
        try
        {
            // A new id is generated on every call.
            var result = await app.Inventory.PostAdjustmentAsync(session, new AdjustmentRequest(
                Guid.NewGuid().ToString("N"), AdjustmentReason.Count, lines, "Count " + Rack));
            // Only users passing CostRule.Sees get the value, which is the negated total: a Total
            // of 150 shows as ₹-150.00.
            Status = CostRule.Sees(session)
                ? $"Posted {result.DocNo}: net stock value change ₹{-result.Total:0.00}."
                : "Posted " + result.DocNo + ", for the owner to review.";
            // The index is reloaded before Load so the rebuilt rows come from the refreshed index.
            await app.Index.LoadAsync();
            Load();
            return true;
        }
        catch (PrilarexException exception)
        {
            Status = exception.Message;
            return false;
        }
    }
}
