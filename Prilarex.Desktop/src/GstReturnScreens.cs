/*
 * Builds two GST return screens, GSTR-3B and GSTR-2, each showing a table produced by its view
 * model in a grid, with totals, notes and a status line below and a header bar with From and To
 * boxes above. Whenever the view model raises PropertyChanged for Table, the screen updates the
 * title and redraws the grid and totals through GstReturnUi.Render. Data loads when the screen is
 * first shown and again on Enter in a date box. Keys go through a Keys delegate that returns true
 * when a key is handled. The GSTR-2 screen also imports a downloaded GSTR-2B file and opens the
 * source document for a row.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using Microsoft.Win32;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>GSTR-3B — a computed read-out of the books: totals, notes, a save
/// to JSON and a print.  Nothing is entered; the data is the books.</summary>
public sealed class Gstr3bScreen : Screen
{
    public Gstr3bScreen(ShellWindow win, AppServices app, Session s)
    {
        var vm = new Gstr3bViewModel(app, s);
        DataContext = vm;
        var from = Ui.Box("From", 110);
        var to = Ui.Box("To", 110);
        var grid = GstReturnUi.Grid();
        var totals = new TextBlock();
        var title = Ui.Text("GSTR-3B", 18, true, Ui.Header);
        // Only a Table change triggers a redraw, and a null Table falls back to the fixed title.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Table)) { title.Text = vm.Table?.Title ?? "GSTR-3B"; GstReturnUi.Render(grid, totals, vm.Table); } };

        var bar = new WrapPanel { Margin = new System.Windows.Thickness(6) };
        bar.Children.Add(title); bar.Children.Add(Ui.Text("   From", 13, false, Ui.Muted)); bar.Children.Add(from);
        bar.Children.Add(Ui.Text("To", 13, false, Ui.Muted)); bar.Children.Add(to);
        bar.Children.Add(Ui.Text("   a whole month or GST quarter", 12, false, Ui.Muted));
        var head = new StackPanel();
        head.Children.Add(bar); head.Children.Add(GstReturnUi.CheckWithCa());
        var dock = new DockPanel();

        // The grid is added last, so it fills whatever space is left. Bottom-docked children stack
        // upward in the order they are added: status at the very bottom, notes above it, then
        // totals just under the grid.
        DockPanel.SetDock(head, Dock.Top); dock.Children.Add(head);
        var status = Ui.StatusLine(vm);
        DockPanel.SetDock(status, Dock.Bottom); dock.Children.Add(status);
        // MaxHeight keeps long notes from squeezing the grid. Focusable false keeps keyboard focus
        // from landing on the scroll viewer.
        var notes = new ScrollViewer { Content = GstReturnUi.Notes(vm), MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        DockPanel.SetDock(notes, Dock.Bottom); dock.Children.Add(notes);
        DockPanel.SetDock(totals, Dock.Bottom); dock.Children.Add(totals);
        dock.Children.Add(grid);
        Content = dock;

        // The grid gets focus after loading so navigation keys act on it straight away.
        Loaded += async (_, _) => { await vm.LoadAsync(); grid.Focus(); };
        Keys = async k =>
        {
            // Focus is read once, before any await, so every check below sees the same state.
            var inPeriod = InPeriodBox();
            // Enter in a date box reloads the period. Enter anywhere else falls through.
            if (k.Key == K.Enter && inPeriod) { await vm.LoadAsync(); grid.Focus(); return true; }
            if (k.Key == K.F9) { from.Focus(); return true; }
            // Grid movement is skipped while a date box has focus, so arrow keys stay with the
            // text box.
            if (!inPeriod && GstReturnUi.Move(grid, vm.Table, k)) return true;
            if (k.Key == K.Char && k.Ch is 's' or 'S') { await vm.SaveJsonAsync(GstReturns.ReportsFolder); return true; }
            if (k.Key == K.Char && k.Alt && k.Ch == 'P') { await GstReturnUi.PrintOrExcelAsync(vm.Table, vm.Notes, vm.SaveCsvAsync); return true; }
            if (k.Key == K.Esc) { Close(); return true; }
            return false;
        };

        // True only when one of this screen's two date boxes holds keyboard focus.
        bool InPeriodBox() => from.IsKeyboardFocused || to.IsKeyboardFocused;
    }
}

/// <summary>GSTR-2 — own purchases, matched against the GSTR-2B JSON
/// downloaded from the GST portal.</summary>
public sealed class Gstr2Screen : Screen
{
    public Gstr2Screen(ShellWindow win, AppServices app, Session s)
    {
        var vm = new Gstr2ViewModel(app, s);
        DataContext = vm;
        var from = Ui.Box("From", 110);
        var to = Ui.Box("To", 110);
        var grid = GstReturnUi.Grid();
        var totals = new TextBlock { FontWeight = System.Windows.FontWeights.Bold, Margin = new System.Windows.Thickness(6), FontFamily = Ui.Mono };
        var title = Ui.Text("GSTR-2 (purchases & 2B match)", 18, true, Ui.Header);
        var note = Ui.Bound(nameof(vm.Tabs), 13, true);
        note.Margin = new System.Windows.Thickness(6, 2, 6, 2); note.TextWrapping = System.Windows.TextWrapping.Wrap;
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Table)) { title.Text = vm.Table?.Title ?? "GSTR-2 (purchases & 2B match)"; GstReturnUi.Render(grid, totals, vm.Table); } };

        var bar = new WrapPanel { Margin = new System.Windows.Thickness(6) };
        bar.Children.Add(title); bar.Children.Add(Ui.Text("   From", 13, false, Ui.Muted)); bar.Children.Add(from);
        bar.Children.Add(Ui.Text("To", 13, false, Ui.Muted)); bar.Children.Add(to);
        var head = new StackPanel();
        head.Children.Add(bar); head.Children.Add(GstReturnUi.CheckWithCa()); head.Children.Add(note);
        var dock = new DockPanel();
        DockPanel.SetDock(head, Dock.Top); dock.Children.Add(head);
        var status = Ui.StatusLine(vm);
        DockPanel.SetDock(status, Dock.Bottom); dock.Children.Add(status);
        var notes = new ScrollViewer { Content = GstReturnUi.Notes(vm), MaxHeight = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        DockPanel.SetDock(notes, Dock.Bottom); dock.Children.Add(notes);
        DockPanel.SetDock(totals, Dock.Bottom); dock.Children.Add(totals);
        dock.Children.Add(grid);
        Content = dock;
        // A double-click drills into a row in the same way as Enter outside the date boxes.
        grid.MouseDoubleClick += (_, _) => Drill(win, app, s, vm, grid);

        Loaded += async (_, _) => { await vm.LoadAsync(); grid.Focus(); };
        Keys = async k =>
        {
            var inPeriod = InPeriodBox();
            if (k.Key == K.Enter && inPeriod) { await vm.LoadAsync(); grid.Focus(); return true; }
            if (k.Key == K.F9) { from.Focus(); return true; }
            // F10 asks for a GSTR-2B file. Both .json and .zip are offered, and the import runs
            // only when the dialog returns true. Focus goes back to the grid either way.
            if (k.Key == K.F10)
            {
                var dlg = new OpenFileDialog { Title = "GSTR-2B JSON downloaded from the GST portal", Filter = "GSTR-2B JSON (*.json;*.zip)|*.json;*.zip|All files (*.*)|*.*" };
                if (dlg.ShowDialog() == true) await vm.ImportAsync(dlg.FileName);
                grid.Focus(); return true;
            }
            // The view model gets first refusal on a key, before grid movement, but only outside
            // the date boxes.
            if (!inPeriod && vm.Key(k)) return true;
            if (!inPeriod && GstReturnUi.Move(grid, vm.Table, k)) return true;
            // Reached only when neither the view model nor grid movement took the key.
            if (k.Key == K.Enter && !inPeriod) { Drill(win, app, s, vm, grid); return true; }
            if (k.Key == K.Char && k.Ch is 's' or 'S') { await vm.SaveMismatchesAsync(GstReturns.ReportsFolder); return true; }
            if (k.Key == K.Char && k.Alt && k.Ch == 'P') { await GstReturnUi.PrintOrExcelAsync(vm.Table, vm.Notes, vm.SaveCsvAsync); return true; }
            if (k.Key == K.Esc) { Close(); return true; }
            return false;
        };

        bool InPeriodBox() => from.IsKeyboardFocused || to.IsKeyboardFocused;
    }

    /// <summary>
    /// Opens the selected row's document only when a table exists, SelectedIndex lies within Rows,
    /// and the row has a non-null DrillDocId. Otherwise nothing happens. For example, SelectedIndex
    /// -1 with no selection is ignored.
    /// </summary>
    private static void Drill(ShellWindow win, AppServices app, Session s, Gstr2ViewModel vm, DataGrid grid)
    {
        var t = vm.Table;
        if (t is not null && grid.SelectedIndex >= 0 && grid.SelectedIndex < t.Rows.Count
            && t.Rows[grid.SelectedIndex].DrillDocId is { } id)
            win.Push(new DocumentScreen(win, app, s, id), DocumentScreen.Hints);
    }
}
