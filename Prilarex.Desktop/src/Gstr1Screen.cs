/*
 * Shows a GSTR-1 sales report for a From/To date range from a Gstr1ViewModel, with a
 * reconciliation line, a totals line and drill-down into source documents. Data moves one way:
 * vm.LoadAsync or vm.Key changes the view model's state, then Render rebuilds the grid, totals and
 * reconciliation from vm.Table and related properties. The grid is never bound to the table
 * itself, so every path that reloads must call Render afterwards. A single Keys handler tries each
 * key against its cases in a fixed order and returns false for keys it leaves to the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;
using static Prilarex.Desktop.Ui;

namespace Prilarex.Desktop
{
    /// <summary>GSTR-1. The screen takes a From/To date scope and shows a reconciliation line.
    /// A row opens its document, and the report can be printed or saved as Excel (CSV).</summary>
    public sealed class Gstr1Screen : Screen
    {
        private readonly Gstr1ViewModel vm;
        private readonly TextBox from;
        private readonly TextBox to;
        private readonly DataGrid grid;
        private readonly TextBlock totals;
        private readonly TextBlock reconciliation;
        private readonly TextBlock title;

        public Gstr1Screen(ShellWindow win, AppServices app, Session s)
        {
            // The view model becomes the DataContext before the bound text blocks and status line
            // are created, so their bindings resolve against it.
            DataContext = vm = new Gstr1ViewModel(app, s);
            from = Box("From", 110); to = Box("To", 110);
            grid = NameRows(new DataGrid
            {
                AutoGenerateColumns = false, IsReadOnly = true, FontSize = 13, Margin = new Thickness(4),
                CanUserAddRows = false, AlternatingRowBackground = Brushes.WhiteSmoke
            });
            totals = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(6), FontFamily = Mono };
            reconciliation = new TextBlock
            {
                FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(6, 2, 6, 2),
                TextWrapping = TextWrapping.Wrap
            };
            title = Text("GSTR-1 (sales)", 18, true, Header);
            var notes = Bound("SectionLine", 14, true);
            notes.Margin = new Thickness(6, 0, 6, 2);
            var caLine = Text(vm.CaLine, 14, true, WarnBrush);
            caLine.Margin = new Thickness(6, 0, 6, 2);
            caLine.TextWrapping = TextWrapping.Wrap;

            Keys = async k =>
            {
                // While either date box has keyboard focus, view-model keys, grid navigation and
                // drill-down are all skipped, so arrow keys and Enter act on the date text.
                var editing = from.IsKeyboardFocused || to.IsKeyboardFocused;
                // Enter in a date box reloads and then moves focus to the grid, so the next Enter
                // drills into a row instead of reloading again.
                if (k.Key == K.Enter && editing) { await vm.LoadAsync(); Render(); grid.Focus(); return true; }
                if (k.Key == K.F2) { from.Focus(); return true; }
                // A true result from vm.Key means the view model changed what it shows, so the
                // grid is rebuilt.
                if (!editing && vm.Key(k)) { Render(); grid.Focus(); return true; }
                if (!editing && vm.Table is { Rows.Count: > 0 } t)
                {
                    var n = t.Rows.Count;
                    // A SelectedIndex of -1 (no selection) counts as row 0.
                    var cur = Math.Max(0, grid.SelectedIndex);
                    // Targets are clamped to the rows. With 50 rows and row 40 selected, PageDown
                    // gives Min(49, 60) = 49. With row 10 selected, PageUp gives Max(0, -10) = 0.
                    var nav = k.Key switch
                    {
                        K.Down => Math.Min(n - 1, cur + 1),
                        K.Up => Math.Max(0, cur - 1),
                        K.PageDown => Math.Min(n - 1, cur + 20),
                        K.PageUp => Math.Max(0, cur - 20),
                        K.Home => 0,
                        K.End => n - 1,
                        _ => (int?)null
                    };
                    if (nav != null) { grid.SelectedIndex = nav.Value; grid.ScrollIntoView(grid.SelectedItem); return true; }
                }
                // The index check guards against a missing or out-of-range selection, and only
                // rows that carry a DrillDocId open a document.
                if (k.Key == K.Enter && !editing && vm.Table is { } tt
                    && grid.SelectedIndex >= 0 && grid.SelectedIndex < tt.Rows.Count &&
                    tt.Rows[grid.SelectedIndex].DrillDocId is Guid dd)
                {
                    win.Push(new DocumentScreen(win, app, s, dd), DocumentScreen.Hints);
                    return true;
                }
                if (k.Key == K.Char && k.Alt && k.Ch == 'J')
                {
                    // Alt+J writes the view model's JSON output into the Documents reports folder.
                    await vm.SaveJsonAsync(ReportsDir());
                    return true;
                }
                if (k.Key == K.Char && k.Alt && k.Ch == 'P')
                {
                    // With no table loaded, Alt+P is still consumed and does nothing.
                    if (vm.Table != null)
                    {
                        var choice = MessageBox.Show(
                            "Yes = Print this table\nNo = Save this table as Excel (CSV) in Documents\\Melrotro Prilarex Reports\nCancel = back",
                            "Print / Excel (Alt+P)", MessageBoxButton.YesNoCancel);
                        if (choice == MessageBoxResult.Yes) ReportScreen.PrintTable(vm.Table);
                        else if (choice == MessageBoxResult.No) vm.ExportCsvAsync(ReportsDir());
                    }
                    return true;
                }
                if (k.Key == K.Esc) { Close(); return true; }
                return false;
            };

            var ctrls = new WrapPanel { Margin = new Thickness(6) };
            ctrls.Children.Add(title);
            ctrls.Children.Add(Text("   From", 13, fg: Muted));
            ctrls.Children.Add(from);
            ctrls.Children.Add(Text("To", 13, fg: Muted));
            ctrls.Children.Add(to);
            ctrls.Children.Add(Text("  a whole month or quarter, then Enter", 12, fg: Muted));
            var top = new StackPanel();
            top.Children.Add(ctrls);
            top.Children.Add(caLine);
            top.Children.Add(notes);
            // Bottom-docked children stack upward in the order they are added: the status line is
            // lowest, then reconciliation, then totals. The grid is added last, so it fills the
            // remaining space.
            var dock = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            dock.Children.Add(top);
            var status = StatusLine(vm);
            DockPanel.SetDock(status, Dock.Bottom);
            dock.Children.Add(status);
            DockPanel.SetDock(reconciliation, Dock.Bottom);
            dock.Children.Add(reconciliation);
            DockPanel.SetDock(totals, Dock.Bottom);
            dock.Children.Add(totals);
            dock.Children.Add(grid);
            Content = dock;

            // A double-click follows the same drill-down rule as Enter on the grid.
            grid.MouseDoubleClick += (_, _) =>
            {
                if (vm.Table is { } t && grid.SelectedIndex >= 0 && grid.SelectedIndex < t.Rows.Count
                    && t.Rows[grid.SelectedIndex].DrillDocId is Guid d)
                    win.Push(new DocumentScreen(win, app, s, d), DocumentScreen.Hints);
            };
            // The first load runs once the screen is in the visual tree, and focus then goes to
            // the grid for keyboard use.
            Loaded += async (_, _) =>
            {
                await vm.LoadAsync();
                Render();
                grid.Focus();
            };
        }

        private void Render()
        {
            grid.Columns.Clear();
            // The reconciliation line is updated even when there is no table. Its colour follows
            // vm.Reconciles.
            reconciliation.Text = vm.ReconciliationLine;
            reconciliation.Foreground = vm.Reconciles ? OkBrush : ErrorBrush;
            var t = vm.Table;
            if (t == null)
            {
                grid.ItemsSource = null;
                totals.Text = "";
                return;
            }
            // The heading takes the table's title, and it keeps its previous text when the table
            // is null.
            title.Text = t.Title;
            for (var c = 0; c < t.Columns.Count; c++)
            {
                // Each row becomes a string array that t.Format has already formatted, so the
                // binding path "[c]" indexes column c of that array.
                var col = new DataGridTextColumn { Header = t.Columns[c].Name, Binding = new Binding($"[{c}]") };
                if (t.Columns[c].Kind is ColKind.Money or ColKind.Int or ColKind.Money or ColKind.Qty)
                    col.ElementStyle = new Style(typeof(TextBlock))
                    { Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) } };
                grid.Columns.Add(col);
            }
            grid.ItemsSource = t.Rows.Select(r => r.Cells.Select((v, i) => t.Format(i, v)).ToArray()).ToList();
            // Selecting the first row gives the key navigation a starting point at the top.
            if (t.Rows.Count > 0)
            {
                grid.SelectedIndex = 0;
                grid.ScrollIntoView(grid.SelectedItem);
            }
            // Formatted totals that come out empty are dropped before joining. If the three totals
            // format as "", "12" and "", the line reads just "12".
            totals.Text = t.Totals == null ? "" : string.Join("   ", t.Totals.Select((v, i) => t.Format(i, v)).Where(x => x != ""));
        }

        /// <summary>
        /// Reports and exports go to a folder under the user's Documents.
        /// </summary>
        internal static string ReportsDir() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Melrotro Prilarex Reports");
    }
}
