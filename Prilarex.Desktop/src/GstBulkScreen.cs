/*
 * Builds a keyboard-driven WPF screen for setting GST % and HSN on many items at once. Items are
 * filtered by group, company, current GST and HSN prefix, new values are previewed, and the ticked
 * items are changed from a chosen day. A log of scheduled changes can be shown, and a change in it
 * can be cancelled. The view model holds the lines, the change log, both selection indexes and
 * which grid is showing; the key handler calls into it, and any change to an index or to the
 * showing flag runs Sync to update the grids. Apply and cancel may ask a yes/no question first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Set GST % and HSN at item level for many items at once. Saved bills are never changed.
/// </summary>
public sealed class GstBulkScreen : Screen
{
    private readonly GstBulkViewModel vm;
    private readonly TextBox category;
    private readonly TextBox from;
    private readonly TextBox[] boxes;
    private readonly DataGrid items;
    private readonly DataGrid changes;

    public GstBulkScreen(AppServices app, Session s)
    {
        vm = new GstBulkViewModel(app, s);
        DataContext = vm;

        category = Ui.Box("Category", 150);
        var brand = Ui.Box("Brand", 150);
        var oldRate = Ui.Box("CurrentRate", 55, true);
        var start = Ui.Box("HsnStartsWith", 80);
        var newRate = Ui.Box("NewRate", 55, true);
        var newHsn = Ui.Box("NewHsn", 90);
        from = Ui.Box("EffectiveFrom", 100);
        // These seven boxes are what InBox checks, so a box added to the form but left out here
        // would have arrow, Space and Esc keys handled as grid keys instead of typing.
        boxes = new[] { category, brand, oldRate, start, newRate, newHsn, from };

        items = Ui.Grid(vm.Lines,
            ("Change", "Tick", 60, null), ("Code", "Line.Sku", 80, null),
            ("Item", "Line.Name", 0, null), ("Group", "Line.Category", 110, null), ("Company", "Line.Brand", 110, null),
            ("GST % now", "Line.OldRate", 75, "0.##"), ("HSN now", "Line.OldHsn", 75, null),
            ("GST % new", "Line.NewRate", 75, "0.##"), ("HSN new", "Line.NewHsn", 75, null),
            ("Stays because", "Line.Skip", 0, null));

        changes = Ui.Grid(vm.Changes,
            ("From", "EffectiveFrom", 90, "dd-MM-yyyy"), ("Status", "Status", 80, null),
            ("Change", "What", 0, null), ("Items", "Items.Count", 55, "0"),
            ("Set on", "ScheduledOn", 90, "dd-MM-yyyy"), ("By", "ScheduledBy", 90, null),
            ("Done on", "DoneOn", 90, "dd-MM-yyyy"), ("By", "DoneBy", 90, null));

        // Neither grid takes keyboard focus; selection moves only through the view model indexes
        // set by the key handler or a row click.
        items.Focusable = false;
        changes.Focusable = false;
        // The log grid starts hidden, and from then on Sync decides which grid is visible from
        // ShowingChanges.
        changes.Visibility = Visibility.Collapsed;
        // Only changes to the two indexes or the showing flag resync the grids; other property
        // changes are ignored here.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(vm.Index) or nameof(vm.ChangeIndex) or nameof(vm.ShowingChanges)) Sync();
        };
        Ui.OnRowClick(items, i => vm.Index = i);
        Ui.OnRowClick(changes, i => vm.ChangeIndex = i);

        // Order matters: F7, Ctrl+W, F8 and F9 work even while a box has focus. Enter in the last
        // box previews, and Esc leaves a box. Only outside the boxes do navigation, Enter, Esc and
        // Space act on the grid.
        Keys = async k =>
        {
            if (k.Key == K.F7) // Preview
            {
                await vm.PreviewAsync();
                Keyboard.Focus(this);
                return true;
            }
            if (k.Key == K.Char && k.Ctrl && k.Ch == 'W') // Apply
            {
                await ApplyAsync();
                return true;
            }
            if (k.Key == K.F8) // Changes log
            {
                vm.ShowChanges();
                Keyboard.Focus(this);
                return true;
            }
            if (k.Key == K.F9) // Cancel the highlighted change
            {
                await CancelChangeAsync();
                return true;
            }
            if (k.Key == K.Enter && from.IsKeyboardFocused) // Enter on the last box previews
            {
                await vm.PreviewAsync();
                Keyboard.Focus(this);
                return true;
            }
            if (k.Key == K.Esc && InBox()) // Esc leaves the boxes
            {
                Keyboard.Focus(this);
                return true;
            }
            // Returning false while a box is focused lets the key reach the box unchanged.
            if (InBox()) return false;
            var count = vm.ShowingChanges ? vm.Changes.Count : vm.Lines.Count;
            var at = vm.ShowingChanges ? vm.ChangeIndex : vm.Index;
            // Moves the visible grid's index, clamped to its rows. For example, with 30 lines at
            // index 25, PageDown gives min(29, 45) = 29 and PageUp gives max(0, 5) = 5. An empty
            // grid or any other key gives null, so no index is set.
            int? to = count == 0 ? null : k.Key switch
            {
                K.Down => Math.Min(count - 1, at + 1),
                K.Up => Math.Max(0, at - 1),
                K.PageDown => Math.Min(count - 1, at + 20),
                K.PageUp => Math.Max(0, at - 20),
                K.Home => 0,
                K.End => count - 1,
                _ => null
            };
            if (to != null)
            {
                if (vm.ShowingChanges) vm.ChangeIndex = to.Value; else vm.Index = to.Value;
                return true;
            }
            // Outside the boxes, Enter goes back to the first filter box, Esc closes the screen
            // and Space toggles the current line's tick in the view model.
            switch (k.Key)
            {
                case K.Enter:
                    category.Focus();
                    return true;
                case K.Esc:
                    Close();
                    return true;
                case K.Space:
                    vm.Toggle();
                    return true;
            }
            return false;
        };

        var row1 = new WrapPanel { Margin = new Thickness(6, 2, 6, 2) };
        row1.Children.Add(Ui.Text("Items:  Group", 13, false, Ui.Muted));
        row1.Children.Add(category);
        row1.Children.Add(Ui.Text("Company", 13, false, Ui.Muted)); row1.Children.Add(brand);
        row1.Children.Add(Ui.Text("GST % now", 13, false, Ui.Muted)); row1.Children.Add(oldRate);
        row1.Children.Add(Ui.Text("HSN starts", 13, false, Ui.Muted)); row1.Children.Add(start);

        var row2 = new WrapPanel { Margin = new Thickness(6, 2, 6, 2) };
        row2.Children.Add(Ui.Text("New:  GST %", 13, false, Ui.Muted)); row2.Children.Add(newRate);
        row2.Children.Add(Ui.Text("HSN", 13, false, Ui.Muted)); row2.Children.Add(newHsn);
        row2.Children.Add(Ui.Text("From (shop day)", 13, false, Ui.Muted)); row2.Children.Add(from);
        row2.Children.Add(Ui.Text("(empty: kept as each item has it)", 12, false, Ui.Muted));

        var head = new StackPanel { Margin = new Thickness(6) };
        head.Children.Add(Ui.Text("ITEM GST% / HSN UPDATION", 18, true, Ui.Header));
        head.Children.Add(row1);
        head.Children.Add(row2);
        head.Children.Add(Ui.Text("Saved bills are never changed. A bill already saved with a wrong GST is corrected with Modify Bill (a credit note and a new bill).", 12, false, Ui.Muted));
        Ui.EnterMovesNext(head);

        var page = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        page.Children.Add(head);
        var status = Ui.StatusLine(vm);
        DockPanel.SetDock(status, Dock.Bottom);
        page.Children.Add(status);
        // Both grids sit in the same cell, one over the other, so only their Visibility decides
        // which is seen.
        var host = new Grid();
        host.Children.Add(items);
        host.Children.Add(changes);
        page.Children.Add(host);
        Content = page;

        Loaded += async (_, _) =>
        {
            // LoadAsync runs only while EffectiveFrom is still empty; a later Loaded event just
            // resyncs and focuses the first box.
            if (vm.EffectiveFrom == "") await vm.LoadAsync();
            Sync();
            category.Focus();
        };
    }

    /// <summary>
    /// Shows a yes/no question owned by this screen's window, with No as the default answer, and
    /// returns true only when Yes is chosen.
    /// </summary>
    private bool uw(string question)
        => MessageBox.Show(Window.GetWindow(this), question, "Melrotro Prilarex",
               MessageBoxButton.YesNo, MessageBoxImage.Question,
               MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// True while any of the seven input boxes has keyboard focus.
    /// </summary>
    private bool InBox() => boxes.Any(b => b.IsKeyboardFocused);

    /// <summary>
    /// Copies view model state into both grids: it shows one grid, hides the other, sets both
    /// selections and scrolls any selected row into view. With an index of -1 no row is selected,
    /// so nothing scrolls.
    /// </summary>
    private void Sync()
    {
        items.Visibility = vm.ShowingChanges ? Visibility.Collapsed : Visibility.Visible;
        changes.Visibility = vm.ShowingChanges ? Visibility.Visible : Visibility.Collapsed;
        items.SelectedIndex = vm.Index;
        if (items.SelectedItem != null) items.ScrollIntoView(items.SelectedItem);
        changes.SelectedIndex = vm.ChangeIndex;
        if (changes.SelectedItem != null) changes.ScrollIntoView(changes.SelectedItem);
    }

    /// <summary>Cancel the highlighted change; an open change is confirmed first.</summary>
    private async Task CancelChangeAsync()
    {
        // Only a pending change in the visible log asks for confirmation, and answering No returns
        // early. In every other case, including a non-pending change or the item grid showing, the
        // view model's cancel is called without a question.
        if (vm.ShowingChanges && vm.ChangeIndex >= 0 && vm.ChangeIndex < vm.Changes.Count
            && vm.Changes[vm.ChangeIndex] is { Status: GstScheduleStatus.Pending } c
            && !uw($"Cancel this GST change from {c.EffectiveFrom:dd-MM-yyyy}?\n\n{c.What}\n\nThe items keep their GST."))
            return;
        await vm.CancelChangeAsync();
    }

    /// <summary>Apply the previewed GST to the ticked items, after confirming.</summary>
    private async Task ApplyAsync()
    {
        // With no ticked items no question is asked, and the view model's ApplyAsync is still
        // called. The count sets the wording: 1 gives "1 item" and 3 gives "3 items".
        var ticked = vm.Ticked;
        if (ticked > 0
            && !uw($"Change GST for {ticked} item{(ticked == 1 ? "" : "s")} from {vm.EffectiveFrom}?\n\nSaved bills keep their GST. Each item's old and new GST % and HSN go in the audit log."))
            return;
        await vm.ApplyAsync();
    }
}
