/*
 * Adjusts one product's stock by a change or a counted quantity, with a reason and note, through
 * StockAdjustViewModel. When the view-model asks for approval, a note and manager user and PIN
 * fields are added. The button and the save keys both call SaveAsync; success reports the save and
 * closes with DialogResult true, while failure moves focus to the field named by Missing. After
 * loading, the product's lots are fetched and the lot list is shown only if there are any; the
 * arrow keys then step through them.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>Add / less stock. The save key (End) or the form's save key saves, Esc cancels.</summary>
public sealed class StockAdjustWindow : Window
{
    public StockAdjustWindow(AppServices app, Session s, IndexedProduct p)
    {
        var vm = new StockAdjustViewModel(app, s) { Product = p };
        DataContext = vm;
        Title = "Add / less stock — " + p.Name;
        Width = 480; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(10) };
        // "0.###" shows up to three decimals: 12.5 prints as "12.5" and 3 as "3".
        panel.Children.Add(Ui.Text(p.Name + ": in stock " + p.OnHand.ToString("0.###") + " " + p.Unit, 14, true));
        if (vm.AsksApproval)
        {
            var note = Ui.Text("Saved for the owner to review. A manager may approve it here (optional).", 12, false, Ui.Muted);
            note.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(note);
        }
        var lots = LotList(vm);
        panel.Children.Add(lots);
        var change = Ui.Box("Change", 100, true);
        panel.Children.Add(Ui.Form(
            ("Add (+) or less (−) quantity", change),
            ("…or counted quantity", CountedBox()),
            ("Reason", Ui.Combo(vm.Reasons, "Reason")),
            ("Note", Ui.Box("Narration", 260))));
        // Stays null when no approval is asked, hence the null-conditional focus below.
        TextBox? approver = null;
        if (vm.AsksApproval)
        {
            approver = Ui.Box("ApproverUser", 140);
            AutomationProperties.SetName(approver, "Manager user (approval)");
            panel.Children.Add(Ui.Form(
                ("Manager user (approval)", approver),
                ("Manager PIN or passphrase", Ui.Pin(v => vm.ApproverPin = v, 140))));
        }
        panel.Children.Add(Ui.StatusLine(vm));
        panel.Children.Add(Ui.Left(Ui.Btn("Save (End)", async () =>
        {
            if (await vm.SaveAsync()) { ShellWindow.Saved("Stock updated: " + p.Name); DialogResult = true; }
        })));
        Content = panel; Ui.FitScreen(this);
        // Two Loaded handlers: focus goes to the change box at once, while lot loading runs
        // asynchronously.
        Loaded += (_, _) => change.Focus();
        Loaded += async (_, _) =>
        {
            await vm.LoadLotsAsync(app.Catalog);
            // lots is the collapsed wrapper panel, revealed only when at least one lot came back.
            lots.Visibility = vm.Lots.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        PreviewKeyDown += async (_, e) =>
        {
            if (KeyMap.From(e) is not { } k) return;
            // Either key map's save key saves, so both are checked.
            if (BookKeys.SavesForm(k) || Ui.SavesForm(k))
            {
                e.Handled = true;
                if (await vm.SaveAsync()) { ShellWindow.Saved("Stock updated: " + p.Name); DialogResult = true; }
                else if (vm.Missing == "Change") change.Focus();
                else if (vm.Missing == "Approval") approver?.Focus();
            }
            else if (k.Key == K.Esc) DialogResult = false;
        };
    }

    /// <summary>
    /// Box bound to Counted, given a screen-reader name.
    /// </summary>
    static TextBox CountedBox()
    {
        var t = Ui.Box("Counted", 100, true);
        AutomationProperties.SetName(t, "Counted quantity");
        return t;
    }

    /// <summary>
    /// The MRP-lot choice — a grid over the view-model's Lots, hidden until lots are loaded.
    /// ↑/↓ move the vm's LotIndex, except while a combo box has the key.
    /// </summary>
    StackPanel LotList(StockAdjustViewModel vm)
    {
        var grid = StockLotViews.Grid(vm.Lots);
        // View-model to grid: selects the lot and scrolls it into view.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(StockAdjustViewModel.LotIndex)) return;
            grid.SelectedIndex = vm.LotIndex;
            if (grid.SelectedItem is not null) grid.ScrollIntoView(grid.SelectedItem);
        };
        // Grid to view-model; a cleared selection (-1) is not written back.
        grid.SelectionChanged += (_, _) => { if (grid.SelectedIndex >= 0) vm.LotIndex = grid.SelectedIndex; };
        // Hooked on the window, so the arrows are caught before the focused text box sees them.
        PreviewKeyDown += (_, e) =>
        {
            // With no lots the arrows are left alone.
            if (vm.Lots.Count == 0 || e.OriginalSource is ComboBox) return;
            if (KeyMap.From(e) is not { } k || k.Key is not (K.Up or K.Down)) return;
            e.Handled = true;
            // Up steps the lot by -1 and Down by +1.
            vm.MoveLot(k.Key == K.Up ? -1 : 1);
        };
        var called = Ui.Text("Choose the MRP lot: ↑ ↓ or a click on its row.", 12, false, Ui.Muted);
        // Starts collapsed; the Loaded handler shows it once lots exist.
        var box = new StackPanel { Visibility = Visibility.Collapsed };
        box.Children.Add(called);
        box.Children.Add(grid);
        return box;
    }
}
