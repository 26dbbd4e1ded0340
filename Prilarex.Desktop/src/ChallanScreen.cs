/*
 * Builds the delivery challan window in code over a ChallanViewModel, which holds the form's state
 * and handles its keys. The screen only lays out controls, binds panel visibility to view-model
 * flags and copies view-model indices into grid selections. Input reaches the view model through
 * Keys, row clicks that set an index, and buttons that send a key. Changes come back through
 * PropertyChanged and CollectionChanged handlers. Keyboard focus follows the view model: _focusBox
 * moves it to the box that vm.Focus names, or to the approval fields while approval is pending.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

// The delivery challan: a goods-out document with its own series (SC / CC).
// No financial effect; it bills later, from Challans to bill.
public sealed class ChallanScreen : Screen
{
    /// <summary>
    /// Queued through Dispatcher.BeginInvoke, so focus moves only after the current input event has
    /// finished. The constructor, the PropertyChanged handler and FocusDefault all share it.
    /// </summary>
    private readonly Action _focusBox;

    public ChallanViewModel Vm { get; }

    public ChallanScreen(AppServices app, Session s, bool counter)
    {
        var vm = Vm = new ChallanViewModel(app, s, counter, App.Policy);
        DataContext = vm;
        Keys = vm.KeyAsync;
        // A null result skips the message and printing, but the screen still closes.
        vm.Completed += r =>
        {
            if (r is not null)
            {
                var message = $"Challan saved {r.DocNo} · ₹{Ui.Money(r.Total)}"
                    + (r.WasDuplicate ? " (already saved earlier)" : "");
                ShellWindow.Saved(message);
                // PrintAsync is not awaited, so Close runs without waiting for printing to finish.
                if (App.Policy.PrintAfterSave) ChallanPrinting.PrintAsync(app, s, r.DocumentId, message);
            }
            Close();
        };

        TextBox party = Ui.Box("PartyText", 260), item = Ui.Box("ItemText", 300);
        var qty = Ui.Box("QtyText", 80, numeric: true);
        var rate = Ui.Box("RateText", 100, numeric: true);
        var disc = Ui.Box("DiscText", 70, numeric: true);
        var boxes = new[] { (party, ChallanField.Party), (item, ChallanField.Item), (qty, ChallanField.Qty), (rate, ChallanField.Rate), (disc, ChallanField.Disc) };

        var apUser = Ui.Box("ApproverUser", 140);
        // The PIN box pushes each value to vm.ApproverPin through this callback instead of a
        // binding.
        var apPin = Ui.Pin(p => vm.ApproverPin = p, 140);
        _focusBox = () => Dispatcher.BeginInvoke(() =>
        {
            // While approval is pending, focus may sit in either approval field. It moves to the
            // user box only when neither has it, so tabbing between the two is not undone.
            if (vm.Approving)
            {
                if (!apUser.IsKeyboardFocused && !apPin.IsKeyboardFocused) apUser.Focus();
                return;
            }
            // Looks up the box for the field the view model currently wants focused.
            var box = boxes.First(x => x.Item2 == vm.Focus).Item1;
            if (!box.IsKeyboardFocused) box.Focus();
        });

        foreach (var (box, field) in boxes)
        {
            // When ClickedInto returns false, focus snaps back to the box for vm.Focus. A click
            // therefore cannot move input into a field the view model does not allow yet.
            Ui.OnClick(box, () => { if (!vm.ClickedInto(field)) _focusBox(); });
            // Tab / Shift+Tab arrive before the form can change surface.
            box.GotKeyboardFocus += (_, _) => { if (!vm.ClickedInto(field)) _focusBox(); };
        }

        // The grid cannot take focus, so typing stays in the party box while the view model moves
        // the highlight through PartyIndex. The list shows only while PartyListOpen is true.
        var customers = Ui.Grid(vm.PartyMatches, ("Customer", "Name", 0d, null), ("Mobile", "Phone", 120d, null), ("Balance", "BalanceDrCr", 120d, "{0}"));
        customers.Focusable = false;
        customers.MaxHeight = 200;
        customers.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(vm.PartyListOpen)) { Converter = new BooleanToVisibilityConverter() });
        Ui.OnRowClick(customers, i => vm.PartyIndex = i);

        var items = Ui.Grid(vm.ItemMatches, ("Item", "Name", 0d, null), ("Stock", "OnHand", 80d, "0.###"), ("Unit", "Unit", 60d, null), ("Rate", "SalePrice", 90d, "0.00"), ("MRP", "Mrp", 90d, "0.00"));
        items.Focusable = false;
        items.MaxHeight = 240;
        items.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(vm.ItemListOpen)) { Converter = new BooleanToVisibilityConverter() });
        Ui.OnRowClick(items, i => vm.ItemIndex = i);

        // The transaction's lot, asked as the line opens.
        var lots = Ui.Grid(vm.LotChoices, ("No.", "No", 40d, null), ("MRP", "Mrp", 0d, null), ("Rate", "Rate", 90d, null), ("Stock", "Stock", 80d, null), ("Mfg", "Mfg", 80d, null));
        lots.Focusable = false;
        lots.MaxHeight = 240;
        Ui.OnRowClick(lots, i => vm.LotIndex = i);
        lots.MouseDoubleClick += async (_, e) =>
        {
            // Ignores double-clicks that land outside a row, such as on a header. The first click
            // of a row double-click has already set LotIndex through OnRowClick.
            if (e.OriginalSource is not DependencyObject d || ItemsControl.ContainerFromElement(lots, d) is not DataGridRow) return;
            e.Handled = true;
            // Confirms the lot with the same Enter path the keyboard uses.
            await vm.KeyAsync(new KeyInput(K.Enter));
        };
        var lotPicker = new StackPanel();
        lotPicker.Children.Add(Ui.Bound(nameof(vm.LotTitle), 14, bold: true));
        lotPicker.Children.Add(lots);
        lotPicker.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(vm.LotListOpen)) { Converter = new BooleanToVisibilityConverter() });

        var lines = Ui.Grid(vm.Lines, ("Item", "Name", 0d, null), ("Qty", "Qty", 80d, "0.###"), ("Unit", "Unit", 60d, null),
            ("Rate", "Rate", 90d, "0.00"), ("Disc %", "DiscountPercent", 70d, "0.##"), ("Amount", "Amount", 110d, "0.00"));
        lines.Focusable = false;
        Ui.OnRowClick(lines, i => vm.Row = i);

        // Each list change sets the grid's selection back to the view model's index once the grid
        // has processed the change. Selection therefore follows the view model rather than the
        // grid's own state.
        vm.PartyMatches.CollectionChanged += (_, _) => Dispatcher.BeginInvoke(() => customers.SelectedIndex = vm.PartyIndex);
        vm.ItemMatches.CollectionChanged += (_, _) => Dispatcher.BeginInvoke(() => items.SelectedIndex = vm.ItemIndex);
        vm.LotChoices.CollectionChanged += (_, _) => Dispatcher.BeginInvoke(() => lots.SelectedIndex = vm.LotIndex);
        vm.Lines.CollectionChanged += (_, _) => Dispatcher.BeginInvoke(() => lines.SelectedIndex = vm.Row);
        vm.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(vm.Focus):
                    _focusBox();
                    break;
                case nameof(vm.ApprovalAsk):
                    // The PIN box is cleared each time an approval question is raised while
                    // approving, so an earlier entry is not carried into a new request.
                    if (vm.Approving) apPin.Clear();
                    _focusBox();
                    break;
                case nameof(vm.Row):
                    lines.SelectedIndex = vm.Row;
                    break;
                case nameof(vm.PartyIndex):
                    customers.SelectedIndex = vm.PartyIndex;
                    // An index of -1 leaves SelectedItem null, so nothing scrolls.
                    if (customers.SelectedItem is { } c) customers.ScrollIntoView(c);
                    break;
                case nameof(vm.ItemIndex):
                    items.SelectedIndex = vm.ItemIndex;
                    if (items.SelectedItem is { } m) items.ScrollIntoView(m);
                    break;
                case nameof(vm.LotIndex):
                    lots.SelectedIndex = vm.LotIndex;
                    if (lots.SelectedItem is { } l) lots.ScrollIntoView(l);
                    break;
            }
        };

        var heading = new WrapPanel { Margin = new(6) };
        heading.Children.Add(Ui.Text(vm.Title, 18, bold: true, Ui.Header));
        heading.Children.Add(Ui.Text("   " + vm.PartyCaption, 13, fg: Ui.Muted));
        heading.Children.Add(party);
        // The series label shows CC for the counter form and SC otherwise.
        heading.Children.Add(Ui.Text($"   Series {(counter ? "CC" : "SC")} · goods go out now; no sale and no GST until billed (Challans to bill)", 12, fg: Ui.Muted));
        var lineRow = new WrapPanel { Margin = new(6, 0, 6, 0) };
        lineRow.Children.Add(Ui.Text("Item", 13, fg: Ui.Muted));
        lineRow.Children.Add(item);
        lineRow.Children.Add(Ui.Text("  Qty", 13, fg: Ui.Muted));
        lineRow.Children.Add(qty);
        lineRow.Children.Add(Ui.Text("  Rate", 13, fg: Ui.Muted));
        lineRow.Children.Add(rate);
        lineRow.Children.Add(Ui.Text("  Disc %", 13, fg: Ui.Muted));
        lineRow.Children.Add(disc);
        var top = new StackPanel();
        top.Children.Add(heading);
        top.Children.Add(customers);
        top.Children.Add(lineRow);
        top.Children.Add(items);
        top.Children.Add(lotPicker);

        var totalRow = new WrapPanel { Margin = new(6) };
        totalRow.Children.Add(Ui.Text("Value", 13, fg: Ui.Muted));
        totalRow.Children.Add(Ui.Bound(nameof(vm.TotalText), 20, bold: true));
        // Saving sends End through KeyAsync, the same path as the keyboard. The button cannot take
        // focus, so clicking it does not pull focus out of the text boxes.
        var save = Ui.Btn("Save challan (End)", async () => await vm.KeyAsync(new(K.End)), true);
        save.Focusable = false;
        save.Margin = new(16, 3, 3, 3);
        totalRow.Children.Add(save);

        var question = Ui.Bound(nameof(vm.Question), 16, bold: true);
        question.TextWrapping = TextWrapping.Wrap;
        var ask = new Border { Background = Ui.Accent, Padding = new(10, 6, 10, 6), Margin = new(6), Child = question };
        // The question band shows only while the view model is asking something.
        ask.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(vm.Asking)) { Converter = new BooleanToVisibilityConverter() });

        // Manager approval, shown while the view model waits for it.
        var approvalPane = new StackPanel();
        approvalPane.Children.Add(Ui.Text("Manager approval", 16, bold: true, Ui.Header));
        var approvalWhy = Ui.Bound(nameof(vm.ApprovalAsk), 15);
        approvalWhy.TextWrapping = TextWrapping.Wrap;
        approvalPane.Children.Add(approvalWhy);
        approvalPane.Children.Add(Ui.Form(("Manager user", apUser), ("PIN or passphrase", apPin)));
        var approveButton = Ui.Btn("Approve (Enter)", async () => await vm.KeyAsync(new(K.Enter)), true);
        var cancelAsk = Ui.Btn("Cancel (Esc)", async () => await vm.KeyAsync(new(K.Esc)), false);
        approveButton.Focusable = cancelAsk.Focusable = false;
        approvalPane.Children.Add(new WrapPanel { Children = { approveButton, cancelAsk } });
        var approval = new Border { Background = Ui.Paper, BorderBrush = Ui.Accent, BorderThickness = new(3), Padding = new(10, 6, 10, 6), Margin = new(6), Child = approvalPane };
        // The approval pane shows only while Approving is true. Its buttons send Enter or Esc, so
        // approving and cancelling go through the same key handling.
        approval.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(vm.Approving)) { Converter = new BooleanToVisibilityConverter() });

        // Each bottom-docked child takes space from the bottom of what is left. The status line
        // ends up lowest, then the question band, the approval pane and the total row above it.
        // The lines grid, added last, fills the rest.
        var page = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        page.Children.Add(top);
        var status = Ui.StatusLine(vm, "Status");
        DockPanel.SetDock(status, Dock.Bottom);
        page.Children.Add(status);
        DockPanel.SetDock(ask, Dock.Bottom);
        page.Children.Add(ask);
        DockPanel.SetDock(approval, Dock.Bottom);
        page.Children.Add(approval);
        DockPanel.SetDock(totalRow, Dock.Bottom);
        page.Children.Add(totalRow);
        page.Children.Add(lines);
        Content = page;
        // LoadAsync is awaited before focusing, so focus goes to the box that matches the loaded
        // state.
        Loaded += async (_, _) => { await vm.LoadAsync(); _focusBox(); };
    }

    /// <summary>
    /// Restores focus by the same rule the view model drives, including the approval fields while
    /// approving.
    /// </summary>
    public override void FocusDefault() => _focusBox();
}
