/*
 * Builds the Single entry screen: a nine-row grid of the account header, the rows grid, the entry
 * boxes, the match and bill lists, the remark, the save prompt, the totals and a status line, all
 * bound to one view model. Focus is kept in step both ways: each box's focus event sets Vm.Focus,
 * and a change of Vm.Focus calls FocusDefault to move the caret to the mapped element. View model
 * events for leaving, navigating and saving are passed to the shell. Data loads on the first
 * Loaded, and later showings only reload presets through OnShown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Single entry (Cash &amp; Bank) screen: the A/c Name with its opening and current balance,
/// the rows entered so far, the entry boxes, the matching names and bills, and the totals.
/// Keys go to the view model.
/// </summary>
public sealed class SingleEntryScreen : Screen
{
    public SingleEntryViewModel Vm { get; }
    public SingleEntryScreen(ShellWindow win, AppServices app, Session s)
    {
        Vm = new SingleEntryViewModel(app, s);
        DataContext = Vm;

        var layout = new Grid { Margin = new Thickness(10, 6, 10, 4) };
        // The attached row is set before the element is added, and each index given must match the
        // order of the row heights below.
        void Add(UIElement e, int row) { Grid.SetRow(e, row); layout.Children.Add(e); }
        // Only row 2, the rows grid, is star-sized, so it takes whatever height is left; the other
        // eight rows size to their content.
        foreach (var h in new[]
        {
            GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto,
            GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto,
        })
            layout.RowDefinitions.Add(new RowDefinition { Height = h });

        Add(Ui.Text("SINGLE ENTRY (CASH & BANK)", 18, true, Ui.Header), 0);

        // the A/c Name box takes focus; the hint beside it says Space changes the account
        var accBox = new Border
        {
            Child = Ui.Bound(nameof(Vm.AccountName), 15, true), Focusable = true,
            BorderBrush = Ui.Header, BorderThickness = new Thickness(1), Padding = new Thickness(8, 2, 8, 2),
            MinWidth = 240,
        };
        AutomationProperties.SetAutomationId(accBox, "SingleEntryAccount");
        // With LastChildFill off, the right-docked balance panel stays at the right edge instead
        // of stretching into the space after the account line.
        var head = new DockPanel { Margin = new Thickness(0, 2, 0, 4), LastChildFill = false };
        var accLine = new StackPanel { Orientation = Orientation.Horizontal };
        accLine.Children.Add(Ui.Text("A/c Name", 13, false, Ui.Muted));
        accLine.Children.Add(accBox);
        accLine.Children.Add(Ui.Text("(Space changes)", 11, false, Ui.Muted));
        DockPanel.SetDock(accLine, Dock.Left);
        head.Children.Add(accLine);
        var opening = new StackPanel { Orientation = Orientation.Horizontal };
        opening.Children.Add(Ui.Text("Opening", 13, false, Ui.Muted));
        opening.Children.Add(Ui.Bound(nameof(Vm.OpeningText), 14, true));
        opening.Children.Add(Ui.Text("   Current", 13, false, Ui.Muted));
        opening.Children.Add(Ui.Bound(nameof(Vm.CurrentText), 14, true));
        DockPanel.SetDock(opening, Dock.Right);
        head.Children.Add(opening);
        Add(head, 1);

        // the rows entered so far
        var rows = Ui.Grid(Vm.Rows, [
            ("Party", nameof(SingleEntryGridRow.Name), 0),
            ("Type", nameof(SingleEntryGridRow.What), 80),
            ("Date", nameof(SingleEntryGridRow.DateText), 95),
            ("Receipt", nameof(SingleEntryGridRow.ReceiptText), 110, "{0}"),
            ("Payment", nameof(SingleEntryGridRow.PaymentText), 110, "{0}"),
            ("Short", nameof(SingleEntryGridRow.ShortText), 90, "{0}"),
            ("Remark", nameof(SingleEntryGridRow.Remark), 190),
            ("Balance", nameof(SingleEntryGridRow.BalanceText), 125, "{0}"),
        ]);
        rows.MinHeight = 120;
        AutomationProperties.SetAutomationId(rows, "SingleEntryRows");
        Add(rows, 2);

        var party = Ui.Box(nameof(Vm.PartyText), 300);
        AutomationProperties.SetAutomationId(party, "SingleEntryParty");
        var date = Ui.Box(nameof(Vm.DateText), 100);
        var receipt = Ui.Box(nameof(Vm.ReceiptText), 110, numeric: true);
        var payment = Ui.Box(nameof(Vm.PaymentText), 110, numeric: true);
        var shortCol = Ui.Box(nameof(Vm.ShortText), 90, numeric: true);
        var remark = Ui.Box(nameof(Vm.Remark), 520);
        remark.MaxLength = 300;
        AutomationProperties.SetAutomationId(remark, "SingleEntryRemark");
        // The boxes sit in a wrap panel, so on a narrow window they flow onto the next line; each
        // header is stacked above its box in its own column, and the remark box goes into the form
        // in row 5 instead.
        var boxes = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var (h, box) in new (string, UIElement)[]
        {
            ("Party", party), ("Date", date), ("Receipt", receipt), ("Payment", payment), ("Short", shortCol),
        })
        {
            var col = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            col.Children.Add(Ui.Text(h, 11, false, Ui.Muted));
            col.Children.Add(box);
            boxes.Children.Add(col);
        }
        Add(boxes, 3);

        // the matching names: a click selects one, a double click chooses it
        var matches = Ui.Grid(Vm.Matches, [
            ("Name", nameof(EntryMatch.Name), 0), ("Type", nameof(EntryMatch.What), 90),
            ("Balance", nameof(EntryMatch.Balance), 140),
        ]);
        // Neither list takes focus, so typing stays in the entry boxes while the view model moves
        // the highlight through MatchIndex.
        matches.MaxHeight = 150;
        matches.Focusable = false;
        // A click writes MatchIndex, and the PropertyChanged handler below then writes that index
        // back to the grid's selection.
        Ui.OnRowClick(matches, i => Vm.MatchIndex = i);
        // the bills, shown only while there are any
        var bills = Ui.Grid(Vm.Bills, [
            ("Bill", nameof(OutstandingBill.DocNo), 160), ("Date", nameof(OutstandingBill.Date), 100, "dd-MM-yyyy"),
            ("Amount", nameof(OutstandingBill.Amount), 110, "0.00"), ("Due", nameof(OutstandingBill.Outstanding), 110, "0.00"),
            ("Days", nameof(OutstandingBill.AgeDays), 60, "0"),
        ]);
        bills.MaxHeight = 150;
        bills.Focusable = false;
        var suggest = new StackPanel();
        suggest.Children.Add(matches);
        suggest.Children.Add(bills);
        // Each list is collapsed while its collection is empty; the call right after the handlers
        // sets the starting state before any change event has fired.
        void SetMatches()
        {
            matches.Visibility = Vm.Matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            bills.Visibility = Vm.Bills.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        Vm.Matches.CollectionChanged += (_, _) => SetMatches();
        Vm.Bills.CollectionChanged += (_, _) => SetMatches();
        SetMatches();
        Add(suggest, 4);

        Add(Ui.Form(("Cheque no. & remark", remark)), 5);
        var prompt = Ui.Text("Save all rows?   Enter = Save     N / Esc = No", 15, true, Ui.WarnBrush);
        // The converter maps AskingSave true to Visible and false to Collapsed, so the prompt
        // takes no space until the view model asks.
        prompt.SetBinding(VisibilityProperty, new Binding(nameof(Vm.AskingSave))
        { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
        Add(prompt, 6);

        var totalsCell = Ui.Bound(nameof(Vm.TotalsText), 14, true);
        AutomationProperties.SetAutomationId(totalsCell, "SingleEntryTotals");
        var strip = new Border
        {
            Child = totalsCell, BorderBrush = Ui.Header, BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 2),
        };
        // The button cannot take focus, so a click leaves the caret in the box it was in.
        var save = Ui.Btn("Save (End)", async () => await Vm.SaveAsync());
        save.Focusable = false;
        var band = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(save, Dock.Left);
        band.Children.Add(save);
        DockPanel.SetDock(strip, Dock.Right);
        band.Children.Add(strip);
        Add(band, 7);
        Add(Ui.StatusLine(Vm), 8);
        Content = layout;

        // each box tells the view model where the caret is
        var boxes_ = new Dictionary<EntryFocus, UIElement>
        {
            [EntryFocus.Account] = accBox, [EntryFocus.Party] = party, [EntryFocus.Date] = date, [EntryFocus.Receipt] = receipt,
            [EntryFocus.Payment] = payment, [EntryFocus.Short] = shortCol, [EntryFocus.Remark] = remark, [EntryFocus.Rows] = rows,
        };
        // The map is kept in the field so FocusDefault can reach the elements after the
        // constructor ends; it replaces the empty dictionary the field started with.
        _boxes = boxes_;
        foreach (var (where, el) in boxes_)
            el.GotKeyboardFocus += (_, _) => { if (Vm.Focus != where) Vm.Focus = where; };
        rows.SelectionChanged += (_, _) =>
        {
            // An index of -1, when the selection is cleared, is ignored so RowIndex keeps its last
            // row; the equality check stops the write-back from RowIndex below from being echoed.
            if (rows.SelectedIndex >= 0 && Vm.RowIndex != rows.SelectedIndex) Vm.RowIndex = rows.SelectedIndex;
        };
        Vm.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(Vm.Focus):
                    FocusDefault();
                    break;
                case nameof(Vm.MatchIndex):
                    matches.SelectedIndex = Vm.MatchIndex;
                    // Scrolling is skipped when the index selects nothing, for example -1 or an
                    // index past the end of the list.
                    if (matches.SelectedItem != null) matches.ScrollIntoView(matches.SelectedItem);
                    break;
                case nameof(Vm.RowIndex):
                    rows.SelectedIndex = Vm.RowIndex;
                    if (rows.SelectedItem != null) rows.ScrollIntoView(rows.SelectedItem);
                    break;
            }
        };
        matches.MouseDoubleClick += async (_, _) =>
        {
            // Only an EntryMatch under the selection is chosen; a double click that leaves nothing
            // selected does nothing.
            if (matches.SelectedItem is EntryMatch m) await Vm.ChooseAsync(m);
        };
        // The user is asked with the view model's Leave prompt; if they stay, the caret goes back
        // to the box the view model has in focus.
        Vm.ExitAsked += () => { if (LeaveWindow.Ask(this, Vm.Leave)) Close(); else FocusDefault(); };
        Vm.ExitNow += Close;
        Vm.Navigate += (screen, arg) => win.Go(screen, arg);
        Vm.Saved += ShellWindow.Saved;
        // Every key the screen receives is handed to the view model's handler.
        Keys = Vm.KeyAsync;
        Loaded += async (_, _) =>
        {
            // Loaded fires again each time the screen is shown, so the data loads only once; only
            // PrilarexException and IOException become a status line, and anything else propagates.
            if (!_loaded)
            {
                // The flag is set before the load starts and stays set if the load fails, so a
                // failed load is not tried again on later showings.
                _loaded = true;
                try { await Vm.LoadAsync(); }
                catch (Exception ex) when (ex is PrilarexException or IOException) { Vm.Status = ex.Message; }
            }
            FocusDefault();
        };
    }

    public override void OnShown()
    {
        // The reload is not awaited, so the caret moves before the presets finish loading; while
        // the first load has not run, nothing is reloaded.
        if (_loaded) Vm.ReloadPresetsAsync();
        FocusDefault();
    }

    /// <summary>
    /// A Focus value with no element in the map leaves the caret where it is.
    /// </summary>
    public override void FocusDefault()
    {
        if (!_boxes.TryGetValue(Vm.Focus, out var el)) return;
        // Focusing the DataGrid alone does not put the caret on a row, so the row container at the
        // selected index is focused too; when that row has no generated container, the grid keeps
        // the focus.
        el.Focus();
        // on the grid, the selected row takes the caret
        if (Vm.Focus == EntryFocus.Rows && el is DataGrid grid && grid.SelectedIndex >= 0
            && grid.ItemContainerGenerator.ContainerFromIndex(grid.SelectedIndex) is DataGridRow row)
            row.Focus();
    }

    /// <summary>The element that takes the caret for each entry focus.</summary>
    private readonly Dictionary<EntryFocus, UIElement> _boxes = [];
    /// <summary>The data loads once; later showings only reload the presets.</summary>
    private bool _loaded;
}
