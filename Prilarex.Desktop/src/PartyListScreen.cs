/*
 * Builds a keyboard-driven list of ledgers with a title, a find line with a status message, a grid
 * of the view model's rows, and bottom panes showing the selected row's address and status. The
 * selected row is held in the view model's Index. Sync copies that index onto the grid after Index
 * changes, after row changes and after the first load, while mouse clicks write the grid's
 * selection back into Index. Keys go to the view model first, and then Esc closes the screen.
 * Navigation requests from the view model open a ledger or the party editor, and the rows reload
 * after a confirmed edit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>Master 001 / 301 Ledger List.</summary>
public sealed class PartyListScreen : Screen
{
    public PartyListViewModel Vm { get; }

    public PartyListScreen(ShellWindow win, AppServices app, Session s)
    {
        Vm = new PartyListViewModel(app, s);
        DataContext = Vm;

        var grid = Ui.Grid(Vm.Rows,
            ("Name", "Name", 0d, null),
                ("Group", "GroupName", 90, null), ("Mobile", "Phone", 120, null),
            ("Area", "Area", 120, null), ("Debit", "Debit", 120, null),
            ("Credit", "Credit", 120, null));
        // The grid cannot take keyboard focus, so selection moves through the view model's Index
        // rather than through the grid's own key handling.
        grid.Focusable = false;
        // Virtualization starts off; the Loaded handler turns it on only for large lists.
        grid.EnableRowVirtualization = false;

        Vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PartyListViewModel.Index)) Sync(); };
        // Sync is deferred at Background priority so that it runs after the grid has taken in the
        // changed collection.
        Vm.Rows.CollectionChanged += (_, _) => Dispatcher.BeginInvoke(Sync, DispatcherPriority.Background);
        // Only mouse clicks feed Index. Sync's own changes to SelectedIndex therefore never write
        // back into the view model.
        grid.PreviewMouseLeftButtonUp += (_, _) => { if (grid.SelectedIndex >= 0) Vm.Index = grid.SelectedIndex; };
        grid.MouseDoubleClick += (_, _) => { if (Vm.Selected is { } r) Vm.OpenLedger(r); };
        Vm.Navigate += async (to, arg) =>
        {
            // Only row arguments are acted on. Targets other than the two named here are ignored,
            // and rows without a PartyId cannot be edited.
            if (arg is not PartyListRow row) return;
            if (to == "ledger-open") Ledgers.Open(win, app, s, row);
            else if (to == "party-edit" && row.PartyId is { } id)
            {
                // Rows in the Supplier group open the editor as a supplier and every other group
                // as a customer.
                var kind = row.Group == LedgerGroup.Supplier ? PartyKind.Supplier : PartyKind.Customer;
                var ok = new PartyEditWindow(app, s, kind, id, null, "", "") { Owner = Window.GetWindow(this) }.ShowDialog();
                // Rows reload only when the dialog returns true; a false or null result leaves the
                // list as it is.
                if (ok == true) await Vm.LoadAsync();
                // Focus comes back to the screen so its key handler keeps receiving keys after the
                // dialog closes.
                Focus();
            }
        };

        IsList = true;
        Keys = async k =>
        {
            // The view model gets the first chance at every key; a handled key stops here.
            if (await Vm.KeyAsync(k)) return true;
            if (k.Key is K.Esc) { Close(); return true; }
            // Ctrl+L without Alt is reported as handled but does nothing.
            if (k.Key is K.Char && k.Ctrl && !k.Alt && k.Ch == 'L') return true;
            return false;
        };

        var title = Ui.Bound(nameof(Vm.Title), 18, bold: true); title.Foreground = Ui.Header; title.Margin = new Thickness(8, 6, 8, 2);
        var findRow = new WrapPanel { Margin = new Thickness(8, 0, 8, 2) };
        findRow.Children.Add(FindLine.Line(Vm.Find));
        var status = Ui.Bound(nameof(Vm.Status), 13);
        status.Foreground = Ui.WarnBrush; status.Margin = new Thickness(16, 0, 0, 0);
        findRow.Children.Add(status);
        // Bottom rows: the selected ledger's address and its current status,
        // as two halves side by side without borders.
        var bottom = new Grid { Margin = new Thickness(4), Background = new SolidColorBrush(Color.FromRgb(246, 248, 249)),
            MinHeight = 120 };
        bottom.ColumnDefinitions.Add(new ColumnDefinition());
        bottom.ColumnDefinitions.Add(new ColumnDefinition());
        var addr = Box("Address", "AddressPane");
        // The status pane binds two paths, StatusPane and CustomerStatus, each shown on its own
        // line under the heading.
        var cur = Box("Current Status", "StatusPane", "CustomerStatus");
        Grid.SetColumn(cur, 1);
        bottom.Children.Add(addr);
        bottom.Children.Add(cur);
        // One centred help line below the panes.
        var help = Ui.Text(PartyListViewModel.HelpLine, 13);
        help.Margin = new Thickness(8, 2, 8, 6); help.TextWrapping = TextWrapping.Wrap; help.TextAlignment = TextAlignment.Center;

        var dock = new DockPanel();
        DockPanel.SetDock(title, Dock.Top); dock.Children.Add(title);
        DockPanel.SetDock(findRow, Dock.Top); dock.Children.Add(findRow);
        DockPanel.SetDock(help, Dock.Bottom); dock.Children.Add(help);
        DockPanel.SetDock(bottom, Dock.Bottom); dock.Children.Add(bottom);
        dock.Children.Add(grid);
        Content = dock;

        Loaded += async (_, _) =>
        {
            await Vm.LoadAsync();
            // For example, 801 rows turn virtualization on, while 800 or fewer keep every row
            // realized.
            if (Vm.Rows.Count > 800) grid.EnableRowVirtualization = true;
            Sync();
            // Focus is taken only if nothing inside the screen already holds it.
            if (!IsKeyboardFocusWithin) Focus();
        };
        void Sync()
        {
            // The index is assigned only when it differs, and the selected item is then scrolled
            // into view.
            if (grid.SelectedIndex != Vm.Index) grid.SelectedIndex = Vm.Index;
            if (grid.SelectedItem is { } item) grid.ScrollIntoView(item);
        }
    }

    /// <summary>A header word plus bound panes (Master 001's address and
    /// "Current Status" columns) — plain text, no border.</summary>
    internal static TextBlock Box(string heading, params string[] paths)
    {
        // Box puts the bold heading first, then a line break and a one-way bound Run for each
        // path; with no paths only the heading appears.
        var tb = new TextBlock
        {
            FontFamily = Ui.Mono, FontSize = 13, Padding = new Thickness(8), TextWrapping = TextWrapping.Wrap
        };
        tb.Inlines.Add(new Run(heading) { FontWeight = FontWeights.Bold });
        foreach (var p in paths)
        {
            tb.Inlines.Add(new LineBreak());
            var r = new Run();
            r.SetBinding(Run.TextProperty, new System.Windows.Data.Binding(p) { Mode = System.Windows.Data.BindingMode.OneWay });
            tb.Inlines.Add(r);
        }
        return tb;
    }
}
