/*
 * Builds a WPF screen that shows one panel for each step of a data import and export view model,
 * and redraws those panels from the view model's state. The constructor creates every panel once
 * and maps each DataStep to its panel. It then subscribes to the view model's property and
 * collection changes, so a panel is rebuilt only while its step is the one showing. Keys go to the
 * view model first, and ones it declines fall back to closing the screen on K.Esc. Navigation
 * requests are routed by prefix to the shell, a supplier bill or a folder, and the first Loaded
 * event starts the view model's load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>Data import and export: a menu of topics, the steps for exporting
/// from the old software, the files and their column mapping, the check of
/// their totals, the import and its result, and the export of data.</summary>
public sealed class DataImportExportScreen : Screen
{
    private readonly DataImportExportViewModel _vm;
    private readonly TextBox _cutOver;
    private readonly TextBox _booksFrom;
    private readonly TextBox _from;
    private readonly StackPanel menu;
    private readonly StackPanel steps;
    private readonly StackPanel check;
    private readonly StackPanel done;
    private readonly StackPanel exported;
    private readonly StackPanel period;
    private readonly DataGrid files;
    private readonly DataGrid map;
    private readonly CheckBox alone;
    /// <summary>
    /// Each step's panel, keyed by step. ShowPanel makes the current step's panel visible and
    /// collapses every other one, so exactly one of them shows at a time.
    /// </summary>
    private readonly Dictionary<DataStep, UIElement> _panels;
    /// <summary>
    /// Set on the first Loaded event so LoadAsync runs once. WPF raises Loaded again whenever the
    /// element is put back into the visual tree.
    /// </summary>
    private bool _loaded;

    public DataImportExportScreen(ShellWindow shell, AppServices app, Data.Session s, bool find = false)
    {
        _vm = new DataImportExportViewModel(app, s);
        DataContext = _vm;

        menu = new StackPanel();
        steps = new StackPanel();
        // Each tuple pairs a column header with the name of the row property shown under it,
        // followed by a width and a final optional string.
        files = Ui.Grid(_vm.Files, new (string, string, double, string?)[]
        {
            ("✓", "Tick", 30, null),
            ("File", "Name", 220, null),
            ("What it holds", "Description", 0, null),
            ("Saved", "Saved", 130, null),
            ("Folder", "Folder", 260, null),
        });
        // The height cap keeps a long file list scrolling inside the grid instead of stretching
        // the page.
        files.MaxHeight = 400;
        // Not focusable, so keyboard focus stays with the screen and keys reach its Keys handler.
        // The selected row is driven from FileIndex rather than from the grid itself.
        files.Focusable = false;
        // A click only sets FileIndex. The FileIndex case of the PropertyChanged handler then
        // writes the selection back to the grid and scrolls to it.
        Ui.OnRowClick(files, i => _vm.FileIndex = i);
        map = Ui.Grid(_vm.MapRows, new (string, string, double, string?)[]
        {
            ("In Melrotro Prilarex", "Label", 260, null),
            ("Column in the file", "ColumnText", 0, null),
        });
        map.MaxHeight = 440;
        map.Focusable = false;
        Ui.OnRowClick(map, i => _vm.MapIndex = i);
        check = new StackPanel();
        done = new StackPanel();
        exported = new StackPanel();
        // Kept as a field so FocusDefault can put the caret in this box on the CutOver step.
        _cutOver = Ui.Box("CutOverText", 120);
        // Its visibility is set in ShowPanel from OffersMastersOnly, not here.
        alone = Ui.Check("Bring in the items and parties alone, without their stock and dues", nameof(DataImportExportViewModel.MastersOnly));
        // The panel shown on the CutOver step. The button refocuses after the import because the
        // import may move the view model to another step.
        var importing = new StackPanel
        {
            Children =
            {
                Wrap(Ui.Bound(nameof(DataImportExportViewModel.ImportSummary), 14, bold: true)),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 4),
                    Children = { Ui.Bound(nameof(DataImportExportViewModel.CutOverLabel), 13), _cutOver },
                },
                alone,
                Wrap(Ui.Text("Opening stock and the parties' balances are as on this date. Enter or PgDn imports. Esc: back to the check.", 12, fg: Ui.Muted)),
                Ui.Left(Ui.Btn("Import (Enter)", async () => { await _vm.ImportAsync(); FocusDefault(); })),
            },
        };
        // The panel for the BooksFrom step. Its box is kept as a field so FocusDefault can focus
        // it there.
        _booksFrom = Ui.Box("BooksFromText", 120);
        var history = new StackPanel
        {
            Children =
            {
                Wrap(Ui.Bound(nameof(DataImportExportViewModel.BooksFromWords), 14, bold: true)),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 4),
                    Children = { Ui.Text("Books beginning from"), _booksFrom },
                },
                Wrap(Ui.Text("Enter or PgDn confirms it, and the check goes on with it. Esc: back to the files.", 12, fg: Ui.Muted)),
                Ui.Left(Ui.Btn("Confirm (Enter)", async () => { await _vm.ConfirmBooksFromAsync(); FocusDefault(); })),
            },
        };
        // Receives focus on a period export until that export has produced result lines.
        _from = Ui.Box("ExportFromText", 110);
        // A field because FillExported collapses it for exports that take no period.
        period = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 4),
            Children =
            {
                Ui.Text("From", fg: Ui.Muted), _from,
                Ui.Text("To", fg: Ui.Muted), Ui.Box("ExportToText", 110),
            },
        };
        // The folder text is built once here from ExportFolder and is not refreshed later.
        var exporting = new StackPanel
        {
            Children =
            {
                period,
                Wrap(Ui.Text("Saved in " + _vm.ExportFolder + ".", 12, fg: Ui.Muted)),
                exported,
            },
        };
        _panels = new Dictionary<DataStep, UIElement>
        {
            [DataStep.Menu] = menu, [DataStep.Steps] = steps,
            [DataStep.Files] = files,
            [DataStep.Map] = map, [DataStep.Check] = check,
            [DataStep.CutOver] = importing, [DataStep.Done] = done,
            [DataStep.Export] = exporting, [DataStep.BooksFrom] = history,
        };

        // A change to Step swaps and fills the panels through ShowPanel. An index change rebuilds
        // its panel only while that panel's step is current, so hidden panels are not rebuilt for
        // nothing.
        _vm.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(DataImportExportViewModel.Step):
                    ShowPanel();
                    break;
                case nameof(DataImportExportViewModel.MenuIndex):
                    if (_vm.Step == DataStep.Menu)
                    {
                        FillMenu();
                    }
                    break;
                case nameof(DataImportExportViewModel.TableIndex):
                    if (_vm.Step == DataStep.Check)
                    {
                        FillCheck();
                    }
                    break;
                case nameof(DataImportExportViewModel.Picked):
                    if (_vm.Step == DataStep.Steps)
                    {
                        FillSteps();
                    }
                    break;
                case nameof(DataImportExportViewModel.FileIndex):
                    // An index of -1 clears the selection. SelectedItem is then null, and no
                    // scrolling happens.
                    files.SelectedIndex = _vm.FileIndex;
                    if (files.SelectedItem is { } file)
                    {
                        files.ScrollIntoView(file);
                    }
                    break;
                case nameof(DataImportExportViewModel.MapIndex):
                    map.SelectedIndex = _vm.MapIndex;
                    if (map.SelectedItem is { } row)
                    {
                        map.ScrollIntoView(row);
                    }
                    break;
            }
        };
        // While another step is showing, collection changes are ignored. ShowPanel fills the panel
        // from the current data once its step becomes current.
        _vm.Tables.CollectionChanged += (_, _) => { if (_vm.Step == DataStep.Check) FillCheck(); };
        _vm.Totals.CollectionChanged += (_, _) => { if (_vm.Step == DataStep.Check) FillCheck(); };
        _vm.Result.CollectionChanged += (_, _) => { if (_vm.Step == DataStep.Done) FillDone(); };
        _vm.ExportResult.CollectionChanged += (_, _) => { if (_vm.Step == DataStep.Export) FillExported(); };
        // Requests are routed by prefix, compared ordinally. For example, "purchase-bill:"
        // followed by a bill reference passes only the text after the colon to OpenSupplierBill. A
        // folder request opens that path, and any other text goes to shell.Go unchanged.
        _vm.Navigate += to =>
        {
            if (to.StartsWith("purchase-bill:", StringComparison.Ordinal))
            {
                shell.OpenSupplierBill(to["purchase-bill:".Length..]);
            }
            else if (to.StartsWith("folder:", StringComparison.Ordinal))
            {
                OpenFolder(to["folder:".Length..]);
            }
            else
            {
                shell.Go(to);
            }
        };
        // Posted at Input priority, so the modal dialog opens after the code that raised
        // ChooseFiles has returned, not inside it.
        _vm.ChooseFiles += () => Dispatcher.BeginInvoke(new Action(OpenFilesBox), DispatcherPriority.Input);

        // The view model gets every key first. Only a key it declines and that equals K.Esc closes
        // the screen, and any other declined key returns false.
        Keys = async k =>
        {
            if (await _vm.KeyAsync(k))
            {
                return true;
            }
            if (k.Key == K.Esc)
            {
                Close();
                return true;
            }
            return false;
        };

        var stack = new StackPanel { Margin = new Thickness(10) };
        stack.Children.Add(Ui.Text("DATA IMPORT / EXPORT", 18, bold: true, fg: Ui.Header));
        stack.Children.Add(Wrap(Ui.Text(_vm.Guide.Notice, 11, fg: Ui.Muted)));
        // The status line is docked at the bottom. It is added to the DockPanel before the scroll
        // viewer, so the scroll viewer, as the last child, fills the remaining space.
        var result = Ui.StatusLine(_vm, nameof(_vm.Status));
        DockPanel.SetDock(result, Dock.Bottom);

        var stepLine = Ui.Bound(nameof(_vm.StepLine), 14, bold: true);
        stepLine.Margin = new Thickness(2, 6, 2, 4);
        stack.Children.Add(stepLine);

        // Every panel is added to the stack once. Visibility alone decides which one the user
        // sees.
        foreach (var (_, panel) in _panels)
        {
            stack.Children.Add(panel);
        }

        var page = new DockPanel();
        page.Children.Add(result);
        page.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
        Content = page;

        // Called before Loaded, so only the initial step's panel shows before any data arrives.
        ShowPanel();
        Loaded += async (_, _) =>
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            // The constructor's find flag is passed straight to the view model's load.
            await _vm.LoadAsync(find);
        };
    }

    /// <summary>The screen's view model.</summary>
    public DataImportExportViewModel Vm => _vm;

    /// <summary>Wrap, for the notice and the warnings' wording. The table's
    /// own cells end where the value does.</summary>
    private static TextBlock Wrap(TextBlock t)
    {
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    /// <summary>Opens a folder in Explorer. If Windows cannot open it, the
    /// status line says so.</summary>
    private void OpenFolder(string folder)
    {
        try
        {
            // UseShellExecute lets the shell open a folder path in Explorer. Without it the path
            // would be started as a program.
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            // Only these two failures go to the status line. Any other exception propagates to the
            // caller.
            _vm.Status = "Windows could not open " + folder + ".";
        }
    }

    /// <summary>
    /// Focus follows the step. For example, on a period export with no result lines yet, the From
    /// box gets focus. Once ExportResult has lines, focus falls back to the screen itself.
    /// </summary>
    public override void FocusDefault() => Keyboard.Focus(_vm.Step switch
    {
        DataStep.CutOver => _cutOver,
        DataStep.BooksFrom => _booksFrom,
        DataStep.Export when _vm.CurrentExport is { Period: true } && _vm.ExportResult.Count == 0 => _from,
        _ => this,
    });

    // ---- the menu ---------------------------------------------------------

    /// <summary>The menu: the groups as headers, the topics under them, the
    /// chosen one highlighted and bold. A topic is opened with a click as well
    /// as the keys.</summary>
    private void FillMenu()
    {
        // The whole menu is rebuilt on each call, so the highlight follows MenuIndex without any
        // per-line state.
        menu.Children.Clear();
        // Starting from null makes the first entry always emit a header. After that, a header is
        // emitted whenever an entry's group differs from the one before it, so a group split
        // across the list gets a header for each run.
        string? group = null;
        for (var i = 0; i < _vm.Entries.Count; i++)
        {
            var entry = _vm.Entries[i];
            if (entry.Group != group)
            {
                group = entry.Group;
                var head = Wrap(Ui.Text(group, 13, bold: true, fg: Ui.Header));
                head.Margin = new Thickness(2, 10, 2, 2);
                menu.Children.Add(head);
            }
            var chosen = i == _vm.MenuIndex;
            var line = new Border
            {
                Background = chosen ? Ui.Accent : Brushes.Transparent,
                Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(14, 1, 2, 1),
                HorizontalAlignment = HorizontalAlignment.Left, Child = Ui.Text(entry.Label, 14, bold: chosen),
                Cursor = Cursors.Hand,
            };
            // A copy of the loop counter for the click handler. A for-loop variable is shared
            // across iterations, so capturing i would give every line the final count.
            var index = i;
            line.MouseLeftButtonUp += async (_, _) => { await _vm.OpenAsync(index); FocusDefault(); };
            if (chosen)
            {
                // Deferred to Loaded because a newly created line has no layout yet to scroll to.
                line.Loaded += (_, _) => line.BringIntoView();
            }
            menu.Children.Add(line);
        }
    }

    /// <summary>The chosen software's ways of exporting, step by step, and
    /// where to save the files.</summary>
    private void FillSteps()
    {
        steps.Children.Clear();
        var chosen = _vm.Chosen;
        steps.Children.Add(Wrap(Ui.Text(chosen.Intro, 14, bold: true)));
        var way = 0;
        foreach (var w in chosen.Ways)
        {
            way++;
            // With two ways the headings read "Way 1: …" and "Way 2: …". A topic with a single way
            // shows its title without a number.
            var head = Ui.Text(chosen.Ways.Count > 1 ? $"Way {way}: {w.Title}" : w.Title, bold: true, fg: Ui.Header);
            head.Margin = new Thickness(2, 8, 2, 2);
            steps.Children.Add(head);
            var n = 0;
            foreach (var line in w.Lines)
            {
                // Numbering restarts at 1 for each way.
                var t = Wrap(Ui.Text($"{++n}. {line}"));
                t.Margin = new Thickness(16, 1, 2, 1);
                steps.Children.Add(t);
            }
        }
        var folder = Wrap(Ui.Text(_vm.Guide.SaveWhere, bold: true));
        folder.Margin = new Thickness(2, 10, 2, 2);
        steps.Children.Add(folder);
    }

    // ---- the check --------------------------------------------------------

    /// <summary>One block per file: its title, its counts, its errors, its
    /// merged lines and its notes; then the items with no GST rate, and the
    /// totals beside the old software's own.</summary>
    private void FillCheck()
    {
        check.Children.Clear();
        for (var i = 0; i < _vm.Tables.Count; i++)
        {
            var t = _vm.Tables[i];
            var block = new StackPanel();
            block.Children.Add(Ui.Text(t.Title, bold: true));
            // The colour order matters: a supplier bill gets the warning brush even when it also
            // has a refusal or needs mapping. Otherwise either of those gives the error brush, and
            // a table with neither stays black.
            block.Children.Add(Wrap(Ui.Text(t.Counts, fg: t.SupplierBill ? Ui.WarnBrush
                : t.Refusal != null || t.NeedsMapping ? Ui.ErrorBrush : Brushes.Black)));
            // At most six error lines are listed. For example, nine errors show six lines followed
            // by "… and 3 more". Merged lines below follow the same rule.
            foreach (var line in t.ErrorLines.Take(6))
            {
                block.Children.Add(Wrap(Ui.Text(line, 12, fg: Ui.ErrorBrush)));
            }
            if (t.ErrorLines.Count > 6)
            {
                block.Children.Add(Ui.Text($"… and {t.ErrorLines.Count - 6} more", 12, fg: Ui.ErrorBrush));
            }
            foreach (var line in t.MergedLines.Take(6))
            {
                block.Children.Add(Wrap(Ui.Text(line, 12, fg: Brushes.Black)));
            }
            if (t.MergedLines.Count > 6)
            {
                block.Children.Add(Ui.Text($"… and {t.MergedLines.Count - 6} more", 12, fg: Brushes.Black));
            }
            foreach (var note in t.Notes)
            {
                block.Children.Add(Wrap(Ui.Text("Note: " + note, 12, fg: Ui.Muted)));
            }
            // The table at TableIndex gets the highlight background and an accent border. The
            // others keep a transparent border of the same thickness, so the layout does not shift
            // when the selection moves.
            var current = i == _vm.TableIndex;
            check.Children.Add(new Border
            {
                Child = block,
                Background = current ? Highlight : Brushes.Transparent,
                BorderBrush = current ? Ui.Accent : Brushes.Transparent,
                BorderThickness = new Thickness(2), Padding = new Thickness(6, 3, 6, 3),
                Margin = new Thickness(0, 2, 0, 2),
            });
        }
        // At most 40 names are joined. For example, 45 items show 40 names followed by ", … and 5
        // more".
        if (_vm.NoGstItems.Count > 0)
        {
            var head = Wrap(Ui.Text($"Items with no GST % in the file ({_vm.NoGstItems.Count}): left out, never imported as 0%", bold: true, fg: Ui.WarnBrush));
            head.Margin = new Thickness(2, 10, 2, 2);
            check.Children.Add(head);
            check.Children.Add(Wrap(Ui.Text(string.Join(", ", _vm.NoGstItems.Take(40))
                + (_vm.NoGstItems.Count > 40 ? $", … and {_vm.NoGstItems.Count - 40} more" : ""), 12)));
            check.Children.Add(Wrap(Ui.Text(_vm.NoGstHelp, 12, fg: Ui.Muted)));
        }
        if (_vm.Totals.Count > 0)
        {
            var head = Ui.Text("Totals: Melrotro Prilarex beside " + _vm.Chosen.Name + "'s own", bold: true, fg: Ui.Header);
            head.Margin = new Thickness(2, 10, 2, 2);
            check.Children.Add(head);
            var grid = new Grid { Margin = new Thickness(8, 2, 2, 2), HorizontalAlignment = HorizontalAlignment.Left };
            // Fixed column widths for the label, the new figure, the old figure and the
            // difference, so the columns line up for every row.
            foreach (var width in new[] { 280.0, 150, 150, 130 })
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            }
            // Row 0 is the header, which is why the data rows start at 1.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Cell(grid, 0, 0, "", bold: true);
            Cell(grid, 0, 1, "Melrotro Prilarex", bold: true);
            Cell(grid, 0, 2, _vm.OldHeader, bold: true);
            Cell(grid, 0, 3, "Difference", bold: true);
            var row = 1;
            foreach (var t in _vm.Totals)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Cell(grid, row, 0, t.Label);
                Cell(grid, row, 1, t.PrilarexText);
                Cell(grid, row, 2, t.OldText);
                // ShownOnly rows are always muted, even when they differ. For other rows, the
                // difference is bold and in the error brush when it differs, and in the ok brush
                // when it does not.
                Cell(grid, row, 3, t.DifferenceText, bold: t.Differs, brush: t.ShownOnly ? Ui.Muted : t.Differs ? Ui.ErrorBrush : Ui.OkBrush);
                row++;
            }
            check.Children.Add(grid);
            // Rows with explanatory words add a muted line below the grid. Rows whose Words is
            // empty add nothing.
            foreach (var t in _vm.Totals.Where(x => x.Words != ""))
            {
                var line = Wrap(Ui.Text(t.Words, 12, fg: Ui.Muted));
                line.Margin = new Thickness(8, 4, 2, 2);
                check.Children.Add(line);
            }
        }
    }

    /// <summary>The totals table's cell, right-aligned from the second column;
    /// through the grid so the columns line up at every width the text takes.</summary>
    private static void Cell(Grid grid, int row, int col, string text, bool bold = false, Brush? brush = null)
    {
        var t = Ui.Text(text, bold: bold, fg: brush);
        // Column 0 holds the labels, which stay left-aligned.
        if (col > 0)
        {
            t.HorizontalAlignment = HorizontalAlignment.Right;
        }
        Grid.SetRow(t, row);
        Grid.SetColumn(t, col);
        grid.Children.Add(t);
    }

    /// <summary>
    /// The background of the check block at TableIndex.
    /// </summary>
    private static readonly Brush Highlight = new SolidColorBrush(Color.FromRgb(255, 243, 214));

    // ---- the result -------------------------------------------------------

    private void FillDone()
    {
        // A result line containing "not imported" is shown in the error brush. The match is
        // ordinal, so a different letter case does not match.
        done.Children.Clear();
        foreach (var line in _vm.Result)
        {
            done.Children.Add(Wrap(Ui.Text(line, fg: line.Contains("not imported", StringComparison.Ordinal) ? Ui.ErrorBrush : Brushes.Black)));
        }
        var next = Wrap(Ui.Text(_vm.NextLine, bold: true, fg: Ui.Header));
        next.Margin = new Thickness(2, 10, 2, 2);
        done.Children.Add(next);
    }

    /// <summary>The lines of the export's result, and the boxes for the
    /// period, shown only for an export that takes one.</summary>
    private void FillExported()
    {
        // Rebuilds the result lines from ExportResult on each call.
        exported.Children.Clear();
        foreach (var line in _vm.ExportResult)
        {
            exported.Children.Add(Wrap(Ui.Text(line, bold: true, fg: Ui.OkBrush)));
        }
        // The period boxes show only when the current export takes a period. With no current
        // export they are collapsed.
        period.Visibility = _vm.CurrentExport is { Period: true } ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- the page ---------------------------------------------------------

    private void ShowPanel()
    {
        // The dictionary has one entry per step, so this leaves only the current step's panel
        // visible.
        foreach (var (step, panel) in _panels)
        {
            panel.Visibility = step == _vm.Step ? Visibility.Visible : Visibility.Collapsed;
        }
        // The masters-only switch shows only where the chosen import offers it.
        alone.Visibility = _vm.OffersMastersOnly ? Visibility.Visible : Visibility.Collapsed;
        // Only the panels drawn by code are filled here. Files, Map, CutOver and BooksFrom have no
        // fill method, so their panels are shown as built.
        switch (_vm.Step)
        {
            case DataStep.Menu:
                FillMenu();
                break;
            case DataStep.Steps:
                FillSteps();
                break;
            case DataStep.Check:
                FillCheck();
                break;
            case DataStep.Done:
                FillDone();
                break;
            case DataStep.Export:
                FillExported();
                break;
        }
        // Focus is deferred until the newly shown panel is laid out. The IsVisible check skips the
        // call when the screen is not on show, as during the constructor's own ShowPanel.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (IsVisible)
            {
                FocusDefault();
            }
        }), DispatcherPriority.Input);
    }

    // ---- the files: the file dialog, owned by the app's window ------------

    /// <summary>The file dialog, opened at Downloads when that folder exists;
    /// the chosen files are added, and the focus comes back.</summary>
    private async void OpenFilesBox()
    {
        // Built from the user profile folder, not looked up as a known folder. If it does not
        // exist, the empty InitialDirectory leaves the start folder to the dialog.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var dialog = new OpenFileDialog
        {
            Title = "Choose the files exported from the old software",
            Multiselect = true,
            Filter = "Exported files (Excel, CSV, XML)|*.xls;*.xlsx;*.csv;*.xml|All files|*.*",
            InitialDirectory = Directory.Exists(downloads) ? downloads : "",
        };
        // With a window found, the dialog is modal to it. Without one, it opens with no owner.
        var owner = Window.GetWindow(this);
        var chosen = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        // ShowDialog returns a nullable bool, and only true adds files. Cancel or a null result
        // adds nothing.
        if (chosen == true)
        {
            await _vm.AddFilesAsync(dialog.FileNames);
        }
        // Runs whether or not files were chosen, so focus returns to the step's default after the
        // dialog closes.
        FocusDefault();
    }
}
