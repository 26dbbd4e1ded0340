using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

public sealed class ItemsScreen : Screen
{
    public ItemsScreen(ShellWindow win, AppServices app, Session s)
    {
        ItemsViewModel vm = new ItemsViewModel(app) { Session = s };
        DataContext = vm;

        TextBox search = Ui.Box("Search", 300);
        DataGrid grid = Ui.Grid(vm.Items,
            ("Code", "Sku", 80, null),
            ("Item", "Name", 0, null),
            ("Company", "Brand", 120, null),
            ("Rack", "Rack", 60, null),
            ("Unit", "Unit", 50, null),
            ("Stock", "OnHand", 80, "0.###"),
            ("MRP", "Mrp", 80, "0.00"),
            ("Rate", "SalePrice", 80, "0.00"),
            ("GST%", "TaxRate", 55, "0.##"),
            ("Status", "StatusText", 95, null));

        // The window never takes focus from the search box - arrows and PgUp/PgDn go to the View's keys - so the rows only made mouse selections.
        grid.Focusable = false;
        // The page size drives PgUp and PgDn. Two rows are held back for the header and a part
        // row, and the floor of 1 keeps a tiny grid paging. At 300 px and 25 px rows it is 10.
        grid.SizeChanged += (_, _) => vm.PageSize = Math.Max(1, (int)(grid.ActualHeight / grid.RowHeight) - 2);

        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "Index")
            {
                // The view model owns the highlight. This pushes its index into the grid, and the
                // SelectionChanged handler below sends mouse picks back, so the two stay in step.
                grid.SelectedIndex = vm.Index;

                if (grid.SelectedItem != null)
                {
                    grid.ScrollIntoView(grid.SelectedItem);
                }
            }
        };

        // A grid clearing its selection reports -1, and that is kept out of the view model's
        // index.
        grid.SelectionChanged += (_, _) => { if (grid.SelectedIndex >= 0) vm.Index = grid.SelectedIndex; };

        Table = vm.Keys;
        IsList = true;
        Keys = ListKeys(this, win, app, s, vm, search, id =>
        {
            // Typing a code the catalogue could not find offers to add it - F5 used to ignore the search box and edit the highlighted row.
            string query = vm.Search.Trim();
            // A new item is only seeded with a code when nothing is highlighted and the search is
            // plain text. An "r:" rack search is a filter, not a code, so it is never offered as
            // one.
            string? code = !id.HasValue && query != "" && !query.StartsWith("r:", StringComparison.OrdinalIgnoreCase) ? query : null;

            if (new ItemEditWindow(app, s, id, code, false) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            {
                vm.Refresh();
            }

            // Focus goes back to the search box after the dialog whatever its answer, since every
            // list key is read from there.
            search.Focus();
        });

        WrapPanel row = new WrapPanel { Margin = new Thickness(6) };
        row.Children.Add(Ui.Text("ITEM MASTER", 18, true, Ui.Header));
        row.Children.Add(Ui.Text("   Search (name, code; r:A1 = rack)", 13, false, Ui.Muted));
        row.Children.Add(search);
        row.Children.Add(Ui.Check("Only in stock (F10)", nameof(ItemsViewModel.OnlyStock)));
        row.Children.Add(Ui.Check("Removed items (F9)", nameof(ItemsViewModel.ShowRemoved)));
        row.Children.Add(Ui.Check("All: discontinued, hidden (F7)", nameof(ItemsViewModel.ShowAll)));

        DockPanel panel = new DockPanel();
        DockPanel.SetDock(row, Dock.Top);
        panel.Children.Add(row);
        TextBlock status = Ui.StatusLine(vm, nameof(ItemsViewModel.Status));
        DockPanel.SetDock(status, Dock.Bottom);
        panel.Children.Add(status);
        panel.Children.Add(grid);
        Content = panel;

        // The list fills at once from this machine's base, and is filled again once the shared
        // index has loaded.
        Loaded += async (_, _) =>
        {
            vm.Refresh();
            search.Focus();

            // Stock shows what the held shops have synced, as the ledger does - the list opened on this machine's base before, which could run behind the other terminals' sales in the same bill.
            try { await app.Index.LoadAsync(); vm.Refresh(); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        };
    }

    /// <summary>The keys both hosts of the item list answer: the screen beside every other one, the dialog over a closed shop. They share what acts on a view model so a key edited into one used to need noticing in the other.</summary>
    internal static Func<KeyInput, Task<bool>> ListKeys(Screen screen, ShellWindow win, AppServices app, Session s, ItemsViewModel vm, TextBox search, Action<Guid?> edit)
    {
        return async k =>
        {
            switch (k.Key)
            {
                // At the top Up stays on row 0. On an empty list Down sets the index to -1, which
                // also leaves the grid with nothing selected.
                case K.Up: vm.Index = Math.Max(0, vm.Index - 1); return true;
                case K.Down: vm.Index = Math.Min(vm.Items.Count - 1, vm.Index + 1); return true;
            }

            switch (vm.Keys.Find(k))
            {
                case "new":
                    edit(null);
                    return true;

                case "edit":
                    if (vm.Selected != null) { edit(vm.Selected.Id); return true; }
                    break;

                case "ledger":
                    if (vm.Selected != null) { win.Push(new ReportScreen(win, app, s, "stockledger", vm.Selected), ReportScreen.Hints); return true; }
                    break;

                case "search":
                    await vm.HandleKeyAsync(k);
                    search.Focus();
                    return true;

                case "remove":
                    // Removal needs the caret at the end of the search text, so the same key still
                    // edits what is typed when the caret is inside it; returning false lets the
                    // box have the key.
                    if (vm.Selected == null || !Ui.CaretAtEnd(search)) { return false; }
                    return await Ui.ConfirmRemoveAsync(screen, vm.RemoveQuestion(), () => vm.RemoveOrRestoreAsync(s));

                case "adjust":
                    // The adjust dialog is modal, and the list is refreshed whatever its answer,
                    // so the stock shown is re-read.
                    if (vm.Selected != null) { new StockAdjustWindow(app, s, vm.Selected) { Owner = Window.GetWindow(screen) }.ShowDialog(); vm.Refresh(); return true; }
                    break;

                case "labels":
                    if (vm.Selected != null) { win.Go("labels", vm.Selected); return true; }
                    break;

                case "back":
                    screen.Close();
                    return true;

                default:
                    // Keys the map does not name go to the view model, which returns null when it
                    // did not handle them.
                    return await vm.HandleKeyAsync(k) != null;
            }

            // This is reached only when an action that needs a row had none selected. The key
            // still counts as handled.
            vm.Status = "Choose an item first (Up or Down).";
            return true;
        };
    }
}
