/*
 * Shows one button per entry in VoucherMenu.Keys, each opening its screen through the shell. Keys
 * are resolved through the ScreenKeys.VoucherMenu table.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Masters › All vouchers. Every register and voucher key from one place.
/// </summary>
public sealed class VoucherMenuScreen : Screen
{
    public static IReadOnlyList<KeyHint> Hints => ScreenKeys.VoucherMenu.Hints;

    public VoucherMenuScreen(ShellWindow win)
    {
        var panel = new StackPanel { Margin = new Thickness(20), HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(Ui.Text("ALL VOUCHERS", 18, true, Ui.Header));
        // Only the first three tuple parts are used here: the target screen, the key text and the
        // label.
        foreach (var (screen, key, label, _, _) in VoucherMenu.Keys)
        {
            panel.Children.Add(Ui.Btn($"{key}   {label}", () => win.Go(screen)));
        }
        panel.Children.Add(Ui.Text("Expense is now on F8. F5 is Debit note and F6 Credit note.", 12, false, Ui.Muted));
        Content = panel;
        Table = ScreenKeys.VoucherMenu;
        IsList = true;
        // A "back" action closes the screen, and any other matched action is passed to win.Go. An
        // unmatched key returns false, meaning this screen did not handle it.
        Keys = k =>
        {
            var action = ScreenKeys.VoucherMenu.Find(k);
            if (action == "back") { Close(); return Task.FromResult(true); }
            if (action is not null) { win.Go(action); return Task.FromResult(true); }
            return Task.FromResult(false);
        };
    }
}
