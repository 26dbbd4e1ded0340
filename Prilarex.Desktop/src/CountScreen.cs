/*
 * Builds the physical-count screen: a rack box, a grid over the view model's rows and a post
 * button, with the view model as data context. On load it tries to load app.Index, ignoring IO and
 * invalid-operation failures, then loads the rows and focuses the rack box. Enter in the rack box
 * reloads the rows, and Ctrl+W and the button post through the same view model call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using static Prilarex.Desktop.Ui;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>Physical count: rack (blank = all), the rack's items with their Melrotro Prilarex
/// stock and an empty Counted column; fill in what you counted, Ctrl+W posts the
/// difference.</summary>
public sealed class CountScreen : Screen
{
    public CountScreen(AppServices app, Prilarex.Data.Session s)
    {
        var vm = new CountViewModel(app, s);
        DataContext = vm;
        var rack = Box("Rack", 80);
        var raw = new DataGrid
        {
            ItemsSource = vm.Rows,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            FontSize = 14,
            Margin = new Thickness(4)
        };
        var grid = NameRows(raw);
        grid.Columns.Add(new DataGridTextColumn { Header = "Item", Binding = new Binding("Product.Name"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Rack", Binding = new Binding("Product.Rack"), IsReadOnly = true, Width = 60 });
        // Shows up to three decimals with no trailing zeros, so 12.5 shows as 12.5, 3 as 3 and
        // 2.34567 as 2.346.
        grid.Columns.Add(new DataGridTextColumn { Header = "Melrotro Prilarex stock", Binding = new Binding("Product.OnHand") { StringFormat = "0.###" }, IsReadOnly = true, Width = 90 });
        // This is the only editable column, and the PropertyChanged trigger writes each keystroke
        // to the row's Counted.
        grid.Columns.Add(new DataGridTextColumn { Header = "Counted", Binding = new Binding("Counted") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 100 });
        Keys = async (k) =>
        {
            // Returning true marks the key handled, and false lets other handlers see it. Enter
            // reloads only while the rack box has focus, so Enter in the grid is left alone.
            if (k.Key == Prilarex.Presentation.K.Char && k.Ctrl && k.Ch == 'W') { await vm.PostAsync(); return true; }
            if (k.Key == Prilarex.Presentation.K.Enter && rack.IsKeyboardFocused) { vm.Load(); return true; }
            if (k.Key == Prilarex.Presentation.K.Esc) { Close(); return true; }
            return false;
        };

        var top = new WrapPanel { Margin = new Thickness(6) };
        Table = Prilarex.Presentation.ScreenKeys.Count;
        top.Children.Add(Text("PHYSICAL STOCK COUNT", 18, true, Header));
        top.Children.Add(Text("   Rack (blank = all), then Enter", 13, false, Muted));
        top.Children.Add(rack);
        top.Children.Add(Text("   Type counted quantity; blank rows are not changed. Ctrl+W posts the differences.", 12, false, Muted));
        var post = Btn("Post differences (Ctrl+W)", async () => await vm.PostAsync(), true);
        // Not focusable, so clicking it posts without taking keyboard focus from the rack box or
        // the grid.
        post.Focusable = false;
        top.Children.Add(post);

        var panel = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);
        var status = StatusLine(vm);
        DockPanel.SetDock(status, Dock.Bottom);
        panel.Children.Add(status);
        panel.Children.Add(grid);
        Content = panel;
        Loaded += async (_, _) => { try { await app.Index.LoadAsync(); } catch (Exception e) when (e is IOException or InvalidOperationException) { } vm.Load(); rack.Focus(); };
    }
}
