using System.Windows;
using System.Windows.Controls;
using static Prilarex.Desktop.Ui;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Current stock by item, with the selected item's lots below the list.
/// Insert adds or lessens stock.
/// </summary>
public sealed class StockScreen : Screen
{
    public StockScreen(ShellWindow win, AppServices app, Prilarex.Data.Session s, string? how = null)
    {
        var vm = new ItemsViewModel(app) { Keys = Prilarex.Presentation.ScreenKeys.Stock, Session = s };
        DataContext = vm;
        var search = Box("Search", 260);
        var grid = Ui.Grid(vm.Items,
            ("Item", "Name", 0, null),
            ("Rack", "Rack", 60, null), ("Unit", "Unit", 50, null),
            ("In stock", "OnHand", 90, "0.###"), ("MRP", "Mrp", 80, "0.00"));
        // The grid never takes focus, so keys stay with the search box and the screen's key
        // handler while the arrows move the row through the view model.
        grid.Focusable = false;
        // The grid keeps its own row pointer; keep it on the item the user
        // moved to, and move the item when the grid is clicked, so the lots
        // always belong to the row in front of the user.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ItemsViewModel.Index)) { grid.SelectedIndex = vm.Index; if (grid.SelectedItem != null) grid.ScrollIntoView(grid.SelectedItem); } };
        // A cleared selection gives -1; it is ignored so the index is never set off the list.
        grid.SelectionChanged += (_, _) => { if (grid.SelectedIndex >= 0) vm.Index = grid.SelectedIndex; };
        Table = Prilarex.Presentation.ScreenKeys.Stock;
        IsList = true;
        Keys = ItemsScreen.ListKeys(this, win, app, s, vm, search,
            (id) => {
                // A new item takes what was typed as its code, unless it is an r: rack search.
                var q = vm.Search.Trim();
                // A blank search, or one starting with r: (any case), gives no code; editing an
                // existing item (id set) never gets one either.
                var code = !id.HasValue && q != "" && !q.StartsWith("r:", StringComparison.OrdinalIgnoreCase)
                    ? q : null;
                // Only a dialog that returns true refreshes the list; a cancelled edit leaves the
                // rows as they were.
                if (new ItemEditWindow(app, s, id, code, false) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
                    vm.Refresh();
                // Focus goes back to the search box after the dialog, whatever its result.
                search.Focus();
            });

        var top = new WrapPanel { Margin = new Thickness(6) };
        top.Children.Add(Text("CURRENT STOCK", 18, true, Header));
        top.Children.Add(Text("   Search", 13, false, Muted));
        top.Children.Add(search);
        top.Children.Add(Check("Only in stock (F10)", nameof(ItemsViewModel.OnlyStock)));
        top.Children.Add(Text("   Insert = add / less stock", 12, false, Muted));

        var panel = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);
        if (how != null)
            panel.Children.Add(PartiesScreen.HowLine(how));
        var status = StatusLine(vm);
        DockPanel.SetDock(status, Dock.Bottom);
        panel.Children.Add(status);
        var lots = ShowsLots(vm, app);
        DockPanel.SetDock(lots, Dock.Bottom);
        // Docked before the grid, so the grid takes the remaining space and the lots keep their
        // height.
        panel.Children.Add(lots);  // bottom: shrinks with a long list
        panel.Children.Add(grid);
        Content = panel;

        Loaded += async (_, _) =>
        {
            vm.Refresh();
            search.Focus();
            // The list is shown at once from what is loaded, then shown again once the index has
            // loaded; an IO or invalid-operation failure leaves the first list in place.
            try { await app.Index.LoadAsync(); vm.Refresh(); } catch (Exception e) when (e is IOException or InvalidOperationException) { }
        };
    }

    /// <summary>
    /// The selected item's stock by lot, shown below the list.
    /// </summary>
    FrameworkElement ShowsLots(ItemsViewModel vm, AppServices app)
    {
        // Coalesced: the refresh that follows a save rebuilds the rows and
        // must not run a second query.
        var lots = new StockLotsViewModel(app.Catalog);
        // True while a redraw is already queued; many collection changes in one burst then cause
        // only one lots query.
        bool due = false;
        // A moving row passes false and a rebuilt list passes true, so the lots view can tell a
        // new item from the same item reloaded.
        async void show(bool again) => await lots.ShowAsync(vm.Selected, again);
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ItemsViewModel.Index)) show(false); };
        vm.Items.CollectionChanged += (_, _) =>
        {
            if (due) return;
            due = true;
            // Background priority runs after the burst of collection changes has been handled, so
            // the query sees the finished list.
            Dispatcher.InvokeAsync(() => { due = false; show(true); },
                System.Windows.Threading.DispatcherPriority.Background);
        };
        return StockLotViews.Panel(lots);
    }
}
