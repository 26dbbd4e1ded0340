/*
 * Shows a statement report, either as one sheet with Debit and Credit columns or, when the view
 * model reports two sides, as two sheets that each have one Amount column and their own total. A
 * pair of period boxes sits in the header: Enter in either box reruns the report through
 * RefreshAsync, and Esc returns focus to the screen. All other keys go to the view model, and Act
 * turns the action string it returns into a redraw, a reselection, focus on a date box, a drill
 * into the account ledger, or closing the screen. The selection lives in the view model as Side
 * and Index, and Select copies it into the two grids whenever either value changes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>Statement reports: one sheet, or two side by side when the report is two-sided</summary>
public sealed class StatementScreen : Screen
{
    /// <summary>
    /// The window, services and session are kept only so that Act can open the account ledger
    /// screen.
    /// </summary>
    private readonly ShellWindow win;
    private readonly AppServices app;
    private readonly Session s;
    private readonly DataGrid left;
    private readonly StatementViewModel vm;
    private readonly DataGrid right;
    private readonly TextBlock title, fromLabel, toLabel, rightTotal, leftTotal, detail;
    private readonly TextBox from, to;
    private readonly Grid sides;

    public StatementScreen(ShellWindow win, AppServices app, Session s, string kind)
    {
        this.win = win;
        this.app = app;
        this.s = s;
        vm = new StatementViewModel(app);
        DataContext = vm;
        title = Ui.Text(StatementViewModel.Titles.GetValueOrDefault(kind, kind), 18, true, Ui.Header);
        from = Ui.Box("From", 110); from.Name = "StatementFrom";
        to = Ui.Box("To", 110); to.Name = "StatementTo";
        fromLabel = Ui.Text("   From", 13, false, Ui.Muted);
        toLabel = Ui.Text("   Upto", 13, false, Ui.Muted);
        left = Sheet();
        right = Sheet();
        leftTotal = TotalLine();
        rightTotal = TotalLine();
        detail = Ui.Text("", 12, false, Ui.Muted);
        // Returns true when the key was consumed and false to let it reach the focused control.
        Keys = async k =>
        {
            if (from.IsKeyboardFocusWithin || to.IsKeyboardFocusWithin)
            {
                if (k.Key == K.Enter && k.Mods == Mods.None)
                {
                    await Run();
                    return true;
                }
                if (k.Key == K.Esc && k.Mods == Mods.None)
                {
                    Keyboard.Focus(this);
                    return true;
                }
                // editing keys stay with the period box
                if (k.Key is K.Tab or K.Left or K.Right or K.Home or K.End or K.Backspace or K.Delete
                    or K.Char) return false;
            }
            // Outside the period boxes, and for non-editing keys inside them, the view model
            // decides; a null action means it did not handle the key.
            var action = await vm.KeyAsync(k);
            if (action is null) return false;
            Act(action);
            return true;
        };
        Ui.OnRowClick(left, i => { vm.Side = 0; vm.Index = i; });
        Ui.OnRowClick(right, i =>
        {
            // Clicks on the right sheet are ignored for a one-sided report, where that grid is
            // collapsed.
            if (!vm.TwoSided) return;
            vm.Side = 1;
            vm.Index = i;
        });
        // A double-click goes through the Enter path, so it acts on the row the preceding click
        // selected.
        left.MouseDoubleClick += async (_, _) => Act(await vm.KeyAsync(new KeyInput(K.Enter)));
        right.MouseDoubleClick += async (_, _) => Act(await vm.KeyAsync(new KeyInput(K.Enter)));
        vm.PropertyChanged += (_, e) =>
        {
            // A change to either Index or Side resyncs the highlighted row in both grids.
            if (e.PropertyName is nameof(StatementViewModel.Index) or nameof(StatementViewModel.Side))
                Select();
        };

        var head = new WrapPanel { Margin = new Thickness(6) };
        head.Children.Add(title);
        head.Children.Add(fromLabel);
        head.Children.Add(from);
        head.Children.Add(toLabel);
        head.Children.Add(to);
        head.Children.Add(detail);

        // Two equal star columns and a star-height row hold the sheets, with an auto-height row
        // beneath them for the totals.
        sides = new Grid();
        sides.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        sides.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        sides.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        sides.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Row(left, 0, 0);
        Row(right, 0, 1);
        Row(leftTotal, 1, 0);
        Row(rightTotal, 1, 1);

        var page = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        page.Children.Add(head);
        page.Children.Add(BookUi.Foot(StatementViewModel.Keys));
        var status = Ui.StatusLine(vm);
        DockPanel.SetDock(status, Dock.Bottom);
        page.Children.Add(status);
        page.Children.Add(sides);
        Content = page;
        Loaded += async (_, _) =>
        {
            await vm.LoadAsync(kind);
            Render();
            Keyboard.Focus(this);
        };
    }

    /// <summary>The heading, then particulars and amounts —
    /// and, for a two-sided report, the credit sheet beside it</summary>
    private void Render()
    {
        // Does nothing until the view model holds a loaded statement.
        if (vm.Statement is not { } st) return;
        title.Text = st.Title;
        // Only the "pl" kind shows a From box; other kinds show just the "Upto" box. For "pl", the
        // two-sided total lines are left blank.
        var dated = vm.Kind == "pl";
        fromLabel.Visibility = from.Visibility = dated ? Visibility.Visible : Visibility.Collapsed;
        toLabel.Text = dated ? "To" : "   Upto";
        if (vm.TwoSided)
        {
            Columns(left, st.LeftHeading, false);
            Columns(right, st.RightHeading, false);
            left.ItemsSource = vm.LeftRows;
            right.ItemsSource = vm.RightRows;
            right.Visibility = rightTotal.Visibility = Visibility.Visible;
            leftTotal.Text = dated ? "" : "Total  " + Inv.Inr(st.LeftTotal);
            rightTotal.Text = dated ? "" : "Total  " + Inv.Inr(st.RightTotal);
        }
        else
        {
            // With one side, a single sheet carries both Debit and Credit, and one total line
            // holds both sums.
            Columns(left, "Particulars", true);
            left.ItemsSource = vm.LeftRows;
            right.ItemsSource = null;
            right.Visibility = rightTotal.Visibility = Visibility.Collapsed;
            leftTotal.Text = "Total  Debit " + Inv.Inr(st.LeftTotal)
                                + "   Credit " + Inv.Inr(st.RightTotal);
        }
        // The span is set on every render from TwoSided, so the left sheet and its total fill both
        // columns only when the right ones are collapsed.
        Grid.SetColumnSpan(left, vm.TwoSided ? 1 : 2);
        Grid.SetColumnSpan(leftTotal, vm.TwoSided ? 1 : 2);
        detail.Text = (vm.Detailed ? "Detailed (Ctrl+F1: summary)" : "Summary (Ctrl+F1: detailed)")
                      + (vm.BalanceOnly ? "   Balance only (F7: all)" : "");
        Select();
    }

    private void Select()
    {
        // The grid that is not on the current side gets -1, so at most one row is highlighted
        // across both sheets.
        left.SelectedIndex = vm.Side == 0 ? vm.Index : -1;
        right.SelectedIndex = vm.Side == 1 ? vm.Index : -1;
        var grid = vm.Side == 0 ? left : right;
        // Scrolls only when the index lands on an existing row.
        if (grid.SelectedItem is not null) grid.ScrollIntoView(grid.SelectedItem);
    }

    private async Task Run()
    {
        await vm.RefreshAsync();
        Render();
        // Returning focus to the screen makes following keys skip the period-box branch in Keys.
        Keyboard.Focus(this);
    }

    private void Act(string? action)
    {
        switch (action)
        {
            case null:
                break;
            // Focuses From for "pl" and To otherwise, matching the boxes that Render leaves
            // visible.
            case "date":
                (vm.Kind == "pl" ? from : to).Focus();
                break;
            case "ledger":
                // Opens the account report for the selected book and pushes it onto the shell;
                // nothing happens when no book is selected.
                if (vm.Book is { } book) win.Push(new ReportScreen(win, app, s, "account", book), ReportScreen.Hints);
                break;
            case "close":
                Close();
                break;
            // Movement actions only resync the selection, while any other non-null action redraws
            // the whole report.
            case "left" or "right" or "up" or "down" or "pageup" or "pagedown":
                Select();
                break;
            default:
                Render();
                break;
        }
    }

    /// <summary>
    /// Read-only, unsortable and not focusable, so keys stay with the screen; a trigger draws bold
    /// any row whose Bold value is true.
    /// </summary>
    public static DataGrid Sheet()
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single, CanUserAddRows = false, CanUserSortColumns = false,
            RowHeight = 24, FontSize = 13, GridLinesVisibility = DataGridGridLinesVisibility.None,
            Margin = new Thickness(4), Focusable = false,
        };
        var bold = new DataTrigger { Binding = new Binding("Bold"), Value = true };
        bold.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        grid.RowStyle = new Style(typeof(DataGridRow)) { Triggers = { bold } };
        return Ui.NameRows(grid);
    }

    /// <summary>Particulars, then Debit and Credit columns when asked, else one Amount column</summary>
    public static void Columns(DataGrid g, string heading, bool debitCredit)
    {
        // The grid is cleared first so that repeated renders replace its columns instead of adding
        // to them.
        g.Columns.Clear();
        g.Columns.Add(new DataGridTextColumn
        {
            Header = heading, Binding = new Binding("Text") { Mode = BindingMode.OneWay },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        // The "Amount" binding is used in both layouts: under the Debit header for one side, or
        // under the Amount header for two sides.
        g.Columns.Add(BookUi.Money(debitCredit ? "Debit" : "Amount", "Amount"));
        if (debitCredit) g.Columns.Add(BookUi.Money("Credit", "Credit"));
    }

    private static TextBlock TotalLine() => new()
    {
        FontFamily = Ui.Mono, FontWeight = FontWeights.Bold, FontSize = 14, TextAlignment = TextAlignment.Right,
        Margin = new Thickness(6, 2, 10, 4),
    };

    /// <summary>
    /// Places an element in the given cell of the sides grid and adds it to that grid.
    /// </summary>
    private void Row(UIElement e, int row, int col)
    {
        Grid.SetRow(e, row);
        Grid.SetColumn(e, col);
        sides.Children.Add(e);
    }
}
