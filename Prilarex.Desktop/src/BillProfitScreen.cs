/*
 * Builds the bill profit screen: a bill number box, a status line, a wrapped summary and a grid of
 * per-item rows, all bound to one BillProfitViewModel. Enter awaits the view model's lookup and
 * then returns focus to the box with its text selected, so the next number types over the last.
 * Esc opens the calculator and F10 closes the screen.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Controls = System.Windows.Controls;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;
/// <summary>The Bill Profit screen.</summary>
public sealed class BillProfitScreen : Screen
{
    private readonly TextBox _box;
    public BillProfitViewModel Vm { get; }

    public BillProfitScreen(Window owner, AppServices app, Session session)
    {
        // The view model is kept as Vm and also set as DataContext, so the status line, summary
        // and grid columns resolve their bound names against it.
        var vm = Vm = new BillProfitViewModel(app, session);
        DataContext = vm;
        var title = Ui.Text("BILL PROFIT", 18, true, Ui.Header);
        title.Margin = new Thickness(12, 6, 12, 2);
        _box = Ui.Box("Number", 200);
        // This automation id differs from the Bill Status screen's box, so UI automation can tell
        // the two screens' boxes apart.
        _box.SetValue(AutomationProperties.AutomationIdProperty, "ProfitBillNumber");
        var row = new StackPanel { Orientation = Controls.Orientation.Horizontal };
        row.Margin = new Thickness(12, 2, 12, 2);
        row.Children.Add(Ui.Text("Bill number", 14, false, Ui.Muted));
        row.Children.Add(_box);
        var status = Ui.StatusLine(vm, nameof(BillProfitViewModel.Status));
        status.Margin = new Thickness(12, 2, 12, 2);
        var summary = Ui.Bound(nameof(BillProfitViewModel.Summary), 14, true);
        summary.TextWrapping = TextWrapping.Wrap;
        summary.Margin = new Thickness(12, 2, 12, 6);
        summary.MaxWidth = 900;
        summary.HorizontalAlignment = HorizontalAlignment.Left;
        // Each tuple gives a column header, the BillProfitRow property it shows and a width.
        var grid = Ui.Grid(vm.Lines,
            ("ITEM", nameof(BillProfitRow.Item), 0, null),
            ("QTY", nameof(BillProfitRow.Qty), 90, null),
            ("SALE VALUE", nameof(BillProfitRow.SaleValue), 120, null),
            ("COST", nameof(BillProfitRow.Cost), 120, null),
            ("GROSS PROFIT", nameof(BillProfitRow.Profit), 120, null),
            ("%", nameof(BillProfitRow.Percent), 80, null));
        // With the grid unable to take focus, the keyboard stays with the number box.
        grid.Focusable = false;

        Keys = async k => { switch (k.Key) {
            // The lookup is awaited before refocusing, so the selection is made once the results
            // are in; Enter with any modifier falls through to false.
            case K.Enter when k.Mods == Mods.None:
                await vm.ShowAsync();
                _box.Focus();
                _box.SelectAll();
                return true;
            case K.Esc when k.Mods == Mods.None:
                CalculatorWindow.Open(owner);
                return true;
            // F10 is matched with any modifiers held.
            case K.F10:
                Close();
                return true;
        } return false; };

        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(row, Dock.Top);
        DockPanel.SetDock(status, Dock.Top);
        DockPanel.SetDock(summary, Dock.Top);
        var panel = new DockPanel();
        panel.Children.Add(title);
        panel.Children.Add(row);
        panel.Children.Add(status);
        panel.Children.Add(summary);
        // The grid is added last so the DockPanel's last child fills the space left under the four
        // top-docked parts.
        panel.Children.Add(grid);
        Content = panel;
        // Focus is given on Loaded, once the box is part of the shown window, so typing a number
        // can start at once.
        Loaded += (_, _) => { _box.Focus(); };
    }

    public override void FocusDefault() => _box.Focus();
}
