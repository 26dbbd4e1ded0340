/*
 * Builds the purchase return (debit note) screen as a thin WPF view over PurchaseReturnViewModel.
 * Keys go to the view model's KeyAsync, and clicks, focus changes and row clicks are passed on as
 * field or index changes. The view model raises PropertyChanged for Row, SupplierIndex, BillIndex
 * and Focus, and the screen copies these back onto the three grids and three text boxes. The
 * supplier and bill pick lists show or hide through bindings to SupplierListOpen and BillListOpen.
 * When Completed fires, a non-null result is announced, printed in the background and followed by
 * an index reload before the screen closes.
 */
using System.Windows.Controls;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>The purchase return (debit note) screen: name the supplier, name the bill (theirs or
/// ours), and write back how many of the received pieces each line is sending back.</summary>
public sealed class PurchaseReturnScreen : Screen
{
    public PurchaseReturnViewModel Vm { get; }

    public PurchaseReturnScreen(AppServices app, Data.Session s)
    {
        Vm = new PurchaseReturnViewModel(app.Purchases, app.Catalog, app.Queries, app.Index, s);
        DataContext = Vm;
        // All keyboard handling is handed to the view model, which returns whether it used the
        // key.
        Keys = Vm.KeyAsync;
        Table = ScreenKeys.PurchaseReturn;
        // Completed carries the save result, or null when the screen ends without saving; in both
        // cases the screen closes.
        Vm.Completed += r =>
        {
            if (r is not null)
            {
                // Example: a Total of 1234.5 shows as ₹1234.50, and when WasDuplicate is set the
                // text also gets "(already saved earlier)".
                var saved = $"Debit note saved {r.DocNo} · ₹{r.Total:0.00}" + (r.WasDuplicate ? " (already saved earlier)" : "");
                ShellWindow.Saved(saved);
                // Printing is started but not awaited, so Close runs at once without waiting for
                // the printer.
                _ = PrintAsync(r.DocumentId, saved);
                // This reload is not awaited either; it runs after the screen has closed.
                app.Index.LoadAsync();
            }
            Close();
        };

        // A local function that captures app and s, so printing uses the same services and session
        // as the save.
        async Task PrintAsync(System.Guid id, string saved)
        {
            // IO and invalid-operation errors from printing are ignored, so these printer failures
            // do not escape the discarded task after the note is already saved.
            try
            {
                var printed = await BillPrinting.PrintSavedAsync(app.Printer, app.Receipts, App.Policy, id, saved, s);
                // The status line is only replaced when printing reports something other than the
                // saved message.
                if (printed != saved) ShellWindow.Saved(printed);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.InvalidOperationException)
            {
            }
        }

        var supplier = Ui.Box("SupplierText", 240);
        var bill = Ui.Box("BillNoText", 140);
        var reason = Ui.Box("Reason", 320);
        // A click and a keyboard focus change both tell the view model which field is active, so
        // tabbing in and clicking in lead to the same state.
        Ui.OnClick(supplier, () => Vm.ClickedInto(PurchaseReturnField.Supplier));
        Ui.OnClick(bill, () => Vm.ClickedInto(PurchaseReturnField.BillNo));
        Ui.OnClick(reason, () => Vm.ClickedInto(PurchaseReturnField.Reason));
        supplier.GotKeyboardFocus += (_, _) => Vm.ClickedInto(PurchaseReturnField.Supplier);
        bill.GotKeyboardFocus += (_, _) => Vm.ClickedInto(PurchaseReturnField.BillNo);
        reason.GotKeyboardFocus += (_, _) => Vm.ClickedInto(PurchaseReturnField.Reason);

        var suppliers = Ui.Grid(Vm.Suppliers,
            ("Supplier", nameof(Party.Name), 0, null),
            ("Mobile", nameof(Party.Phone), 120, null),
            ("GSTIN", nameof(Party.Gstin), 150, null),
            ("Balance", nameof(Party.BalanceDrCr), 120, null));
        // The grids cannot take focus, so keys stay with the text boxes and reach Keys. Row
        // selection is driven from the view model instead.
        suppliers.Focusable = false;
        suppliers.MaxHeight = 240;
        // BooleanToVisibilityConverter maps false to Collapsed, so a closed list takes no space in
        // the dock panel.
        suppliers.SetBinding(System.Windows.UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(PurchaseReturnViewModel.SupplierListOpen))
        { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });

        var bills = Ui.Grid(Vm.Bills,
            ("Purchase", nameof(Document.DocNo), 140, null),
            ("Supplier's bill", nameof(Document.RefNo), 130, null),
            ("Supplier", nameof(Document.PartyName), 0, null),
            ("Date", nameof(Document.BusinessDate), 100, "dd-MM-yyyy"),
            ("Total", nameof(Document.Total), 100, "0.00"));
        bills.Focusable = false;
        bills.MaxHeight = 280;
        bills.SetBinding(System.Windows.UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(PurchaseReturnViewModel.BillListOpen))
        { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });

        // The picked bill's own lines; the grid doesn't take focus.
        var lines = Ui.Grid(Vm.Lines,
            ("Item", nameof(PurchaseReturnLine.Name), 0, null),
            ("Unit", nameof(PurchaseReturnLine.Unit), 60, null),
            ("MRP", nameof(PurchaseReturnLine.Mrp), 75, "0.00"),
            ("Received (with free)", nameof(PurchaseReturnLine.Received), 140, "0.###"),
            ("Returned before", nameof(PurchaseReturnLine.ReturnedBefore), 115, "0.###"),
            ("Can go back", nameof(PurchaseReturnLine.Remaining), 100, "0.###"),
            ("Going back", nameof(PurchaseReturnLine.Qty), 95, "0.###"),
            ("Value", nameof(PurchaseReturnLine.Amount), 100, "0.00"));
        lines.Focusable = false;
        Ui.OnRowClick(lines, Vm.ClickedLine);
        Ui.OnRowClick(suppliers, i => Vm.SupplierIndex = i);
        Ui.OnRowClick(bills, i => Vm.BillIndex = i);
        // A double-click sends Enter to the view model, so picking by mouse goes through the same
        // path as the keyboard.
        Ui.OnRowDoubleClick(suppliers, _ => Vm.KeyAsync(new KeyInput(K.Enter)));
        Ui.OnRowDoubleClick(bills, _ => Vm.KeyAsync(new KeyInput(K.Enter)));
        Vm.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(PurchaseReturnViewModel.Row):
                    lines.SelectedIndex = Vm.Row;
                    // The grid only scrolls when the index lands on an item. An index of -1 leaves
                    // SelectedItem null and skips the scroll.
                    if (lines.SelectedItem is { } line) lines.ScrollIntoView(line);
                    break;
                case nameof(PurchaseReturnViewModel.SupplierIndex):
                    suppliers.SelectedIndex = Vm.SupplierIndex;
                    break;
                case nameof(PurchaseReturnViewModel.BillIndex):
                    bills.SelectedIndex = Vm.BillIndex;
                    if (bills.SelectedItem is { } choice) bills.ScrollIntoView(choice);
                    break;
                case nameof(PurchaseReturnViewModel.Focus):
                    // Moving focus is queued on the dispatcher instead of done inline, so it runs
                    // after the current property change has finished.
                    Dispatcher.BeginInvoke(() =>
                    {
                        switch (Vm.Focus)
                        {
                            case PurchaseReturnField.Supplier:
                                supplier.Focus();
                                break;
                            case PurchaseReturnField.BillNo:
                                bill.Focus();
                                // The bill number is selected so that typing replaces it.
                                bill.SelectAll();
                                break;
                            case PurchaseReturnField.Reason:
                                reason.Focus();
                                break;
                            default:
                                // Any other field focuses the screen itself, so keys reach Keys
                                // with no text box active.
                                Focus();
                                break;
                        }
                    });
                    break;
            }
        };

        // Head line = the debit-note information, on top where the name is typed; what's being
        // returned underneath, with the save out in the open. Status and tail docked before the
        // lines that fill the rest of the window.
        var head = new WrapPanel { Margin = new System.Windows.Thickness(6) };
        head.Children.Add(Ui.Text("PURCHASE RETURN (DEBIT NOTE)", 18, true, Ui.Header));
        head.Children.Add(Ui.Text("   Supplier", 13, false, Ui.Muted));
        head.Children.Add(supplier);
        head.Children.Add(Ui.Text("   Bill no. (theirs or ours; F1 = list)", 13, false, Ui.Muted));
        head.Children.Add(bill);

        // One line: the reason, then what all of this comes to and the round-off, and the save.
        var tail = new WrapPanel { Margin = new System.Windows.Thickness(6) };
        tail.Children.Add(Ui.Text("Reason", 13, false, Ui.Muted));
        tail.Children.Add(reason);
        tail.Children.Add(Ui.Text("   Going back for", 13, false, Ui.Muted));
        tail.Children.Add(Ui.Bound(nameof(PurchaseReturnViewModel.Total), 20, true, "₹ {0:0.00}"));
        var roundOff = Ui.Bound(nameof(PurchaseReturnViewModel.RoundOffText), 13);
        roundOff.Foreground = Ui.Muted;
        roundOff.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        tail.Children.Add(roundOff);
        var save = Ui.Btn("Save debit note (End)", async () =>
        {
            await Vm.SaveAsync();
            // If the view model leaves Reason as the field after a save attempt, the reason box is
            // focused directly as well.
            if (Vm.Focus == PurchaseReturnField.Reason) reason.Focus();
        }, true);
        // A non-focusable button leaves the active text box focused when clicked, and Tab skips
        // it.
        save.Focusable = false;
        save.Margin = new System.Windows.Thickness(16, 3, 3, 3);
        tail.Children.Add(save);

        // DockPanel docks children in the order they are added. The head and both pick lists stack
        // on top, and the status line and tail stack at the bottom. The last child, lines, fills
        // the remaining space.
        var root = new DockPanel();
        DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
        root.Children.Add(head);
        DockPanel.SetDock(suppliers, System.Windows.Controls.Dock.Top);
        root.Children.Add(suppliers);
        DockPanel.SetDock(bills, System.Windows.Controls.Dock.Top);
        root.Children.Add(bills);
        var status = Ui.StatusLine(Vm);
        DockPanel.SetDock(status, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(status);
        DockPanel.SetDock(tail, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(tail);
        root.Children.Add(lines);
        Content = root;
        // Focusing the supplier box on load also raises GotKeyboardFocus, which marks Supplier as
        // the active field in the view model.
        Loaded += (_, _) => supplier.Focus();
    }
}
