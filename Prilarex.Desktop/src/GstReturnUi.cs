using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Prilarex.Data.Services;
using Prilarex.Presentation;
using static Prilarex.Desktop.Ui;

namespace Prilarex.Desktop
{
    /// <summary>The report chrome that every return screen shares. It provides a named grid, the
    /// bottom totals line, the notes line and the Print/Excel choice. No screen here files a return.</summary>
    public static class GstReturnUi
    {
        /// <summary>The standard report grid: read-only, zebra rows.</summary>
        public static DataGrid Grid() => NameRows(new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, FontSize = 13, Margin = new Thickness(4),
            CanUserAddRows = false, AlternatingRowBackground = Brushes.WhiteSmoke
        });

        /// <summary>A full-width muted note line.</summary>
        public static TextBlock Notes(object source)
        {
            // Binds to the Notes property of the given source rather than the inherited
            // DataContext.
            var n = Bound("Notes", 12, source: source);
            n.TextWrapping = TextWrapping.Wrap;
            n.Foreground = Muted;
            n.Margin = new Thickness(6, 2, 6, 2);
            return n;
        }

        /// <summary>Fill a grid + totals line from a ReportTable (null clears both).</summary>
        public static void Render(DataGrid grid, TextBlock totals, ReportTable? t)
        {
            // Columns are cleared first so a null table also leaves no stale headers.
            grid.Columns.Clear();
            if (t == null)
            {
                grid.ItemsSource = null;
                totals.Text = "";
                return;
            }
            for (var c = 0; c < t.Columns.Count; c++)
            {
                var col = new DataGridTextColumn { Header = t.Columns[c].Name, Binding = new Binding($"[{c}]") };
                // Numeric kinds are right-aligned so digits line up by place value.
                if (t.Columns[c].Kind is ColKind.Money or ColKind.Int or ColKind.Money or ColKind.Qty)
                    col.ElementStyle = new Style(typeof(TextBlock))
                    { Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) } };
                grid.Columns.Add(col);
            }
            // Each row becomes a string array formatted per column; the grid binds by index into
            // it.
            grid.ItemsSource = t.Rows.Select(r => r.Cells.Select((v, i) => t.Format(i, v)).ToArray()).ToList();
            if (t.Rows.Count > 0)
            {
                grid.SelectedIndex = 0;
                grid.ScrollIntoView(grid.SelectedItem);
            }
            // Empty formatted totals are skipped, so columns without a total leave no gap.
            totals.Text = t.Totals == null ? "" : string.Join("   ", t.Totals.Select((v, i) => t.Format(i, v)).Where(x => x != ""));
        }

        /// <summary>Move the grid selection as arrow/PageDown/PageUp/Home/End keys say; true when a
        /// navigation key was consumed. Screens fall through to their own keys on false.</summary>
        public static bool Move(DataGrid grid, ReportTable? t, KeyInput k)
        {
            // Returns false on a null or empty table so the caller's own keys still run.
            if (t is not { Rows.Count: > 0 }) return false;
            var n = t.Rows.Count;
            // A selection of -1 is treated as row 0, so Down moves to row 1.
            var cur = System.Math.Max(0, grid.SelectedIndex);
            // Targets are clamped to [0, n-1]; PageUp from row 5 gives max(0, -15) = 0.
            var nav = k.Key switch
            {
                K.Down => System.Math.Min(n - 1, cur + 1),
                K.Up => System.Math.Max(0, cur - 1),
                K.PageDown => System.Math.Min(n - 1, cur + 20),
                K.PageUp => System.Math.Max(0, cur - 20),
                K.Home => 0,
                K.End => n - 1,
                _ => (int?)null
            };
            // Non-navigation keys return false without touching the selection.
            if (nav == null) return false;
            grid.SelectedIndex = nav.Value;
            grid.ScrollIntoView(grid.SelectedItem);
            return true;
        }

        /// <summary>Alt+P on any return screen: Print, Excel (CSV in Documents\Melrotro Prilarex Reports),
        /// or back.</summary>
        public static async Task PrintOrExcelAsync(ReportTable? t, string notes, System.Func<string, Task<string>> saveCsv)
        {
            // A null table shows no dialog at all.
            if (t == null) return;
            var choice = MessageBox.Show(
                "Yes = Print\nNo = Save as Excel (CSV) in Documents\\Melrotro Prilarex Reports\nCancel = back",
                "Print / Excel (Alt+P)", MessageBoxButton.YesNoCancel);
            // Printing carries the CA warning and the screen's notes; Cancel or closing does
            // nothing.
            if (choice == MessageBoxResult.Yes)
                ReportScreen.PrintTable(t, "Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it.", notes);
            else if (choice == MessageBoxResult.No)
                await saveCsv(GstReturns.ReportsFolder);
        }

        /// <summary>The standing warning note that every return screen shows, because filing is the user's act.</summary>
        public static TextBlock CheckWithCa()
            => Text("Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it.",
                13, true, WarnBrush);
    }
}
