/*
 * Builds the bank reconciliation screen, where a view model supplies bank lines as match rows
 * shown in a grid. With a row selected, Enter or the Confirm button confirms the match, and S
 * (either case) or the Settle button settles it with the fixed argument "1020". F1 closes the
 * screen. The keyboard and the buttons call the same view-model methods, and the rows load once
 * the screen is Loaded, after which the grid takes focus.
 */
using System.Windows;
using System.Windows.Controls;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

public sealed class BankScreen : Screen
{
    public BankScreen(AppServices app, Prilarex.Data.Session s)
    {
        var vm = new BankViewModel(app, s);
        DataContext = vm;
        Table = ScreenKeys.Bank;
        IsList = true;
        // The format strings show dates as day-month-year and amounts with two decimals, so an
        // amount of 1234.5 shows as 1234.50.
        var grid = Ui.Grid(
            vm.Lines,
            ("Date", "Date", 100.0, "dd-MM-yyyy"),
            ("Description", "Description", 0.0, null),
            ("Amount", "Amount", 110.0, "0.00"),
            ("Melrotro Prilarex entry", "DocNo", 150.0, null),
            ("Suggestion", "Suggestion", 220.0, null)
        );
        // Returning false leaves a key unhandled. Enter and S act only when the selected row is a
        // BankMatch, while F1 closes the screen whatever is selected.
        Keys = async k =>
        {
            if (grid.SelectedItem is Prilarex.Data.Services.BankMatch b)
            {
                if (k.Key == K.Enter)
                {
                    await vm.ConfirmAsync(b);
                    return true;
                }
                if (k.Key == K.Char && (k.Ch == 'S' || k.Ch == 's'))
                {
                    await vm.SettleAsync(b, "1020");
                    return true;
                }
            }
            if (k.Key == K.F1)
            {
                Close();
                return true;
            }
            return false;
        };
        // The header and the status line are docked before the buttons, so the status line sits at
        // the very bottom with the buttons above it. The grid is added last and takes the
        // remaining space.
        var root = new DockPanel();
        var head = Ui.Text("BANK RECONCILIATION", 18, true, Ui.Header);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        var status = Ui.StatusLine(vm, "Status");
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        var confirm = Ui.Btn(
            "Confirm match (Enter)",
            async () =>
            {
                if (grid.SelectedItem is Prilarex.Data.Services.BankMatch b)
                {
                    await vm.ConfirmAsync(b);
                }
                grid.Focus();
            },
            true
        );
        var settle = Ui.Btn(
            "Settle UPI (S)",
            async () =>
            {
                if (grid.SelectedItem is Prilarex.Data.Services.BankMatch b)
                {
                    await vm.SettleAsync(b, "1020");
                }
                grid.Focus();
            }
        );
        // The buttons cannot take focus, so clicking one leaves keyboard focus in the grid and the
        // Enter and S shortcuts keep working. Each handler also refocuses the grid.
        confirm.Focusable = settle.Focusable = false;
        var buttons = new WrapPanel { Children = { confirm, settle } };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(grid);
        Content = root;
        Loaded += async (_, _) =>
        {
            await vm.LoadAsync();
            grid.Focus();
        };
    }
}
