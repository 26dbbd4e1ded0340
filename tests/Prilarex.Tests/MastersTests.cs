using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>Masters: items and their stock, stock adjustment and count, labels, parties, ledgers and groups, openings.</summary>
public class MastersTests
{
    /// <summary>A new item saved through the item form, as the item window does, with stock in hand.</summary>
    internal static async Task<Guid> NewItemAsync(AppServices app, Session s, string name, string rate, string stock = "", string gst = "5", string cost = "")
    {
        var vm = new ItemEditViewModel(app, s);
        await vm.LoadAsync(null);
        vm.Name = name; vm.Rate = rate; vm.Mrp = rate; vm.Gst = gst; vm.Hsn = "1006"; vm.StockNow = stock; vm.Cost = cost;
        var id = await vm.SaveAsync();
        Assert.True(id.HasValue, vm.Error);
        return id.Value;
    }

    [Fact]
    public async Task A_new_item_saved_with_stock_is_found_in_the_item_list_with_that_stock()
    {
        var (app, owner) = await Shops.NewAsync();
        var id = await NewItemAsync(app, owner, "Basmati Rice 1kg", "120", "25");

        var list = new ItemsViewModel(app) { Session = owner };
        list.Search = "basmati";
        var row = Assert.Single(list.Items);
        Assert.Equal((id, 25m, 120m), (row.Id, row.OnHand, row.SalePrice));
    }
}
