// Challans to Bill. Three actions on one list, driven by the keyboard:
//   Mark (Space)           — flag a challan to be on this bill.
//   Bill marked (Enter)    — the marked challans are billed together.
//   Cancel challan (Del)   — remove a challan, giving a reason.
using Prilarex.Data;
using Prilarex.Presentation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace Prilarex.Desktop;

public sealed class ChallansScreen : Screen
{
    /// <summary>
    /// Kept in a field so that OnShown can reload the same view-model on later visits.
    /// </summary>
    private readonly ChallanListViewModel _vm;

    public ChallansScreen(ShellWindow win, AppServices app, Session s)
    {
        // The view-model is the DataContext for every binding on this screen and also receives the
        // forwarded keys; raising Completed closes the screen.
        var vm = _vm = new ChallanListViewModel(app, s);
        DataContext = vm;
        Keys = vm.KeyAsync;
        vm.Completed += Close;

        // The shell window does the billing; a non-null string it returns is shown on the status
        // line.
        vm.BillRequested += async ids =>
        {
            var error = await win.BillChallansAsync(ids);
            if (error != null) vm.Status = error;
        };
        vm.PrintRequested += id =>
        {
            ShellWindow.Saved("Printing the challan");
            // The print task is discarded, so this handler returns without waiting for printing to
            // finish.
            _ = ChallanPrinting.PrintAsync(app, s, id, "Printing the challan");
        };

        // Inputs are built first — the focus helper closes over them.
        var find = Ui.Box("FindText", 220);
        var reason = Ui.Box("ReasonText", 360);
        // Focusing is queued on the dispatcher so it runs after the current input or binding work;
        // it picks the reason box while ReasonOpen is true and the find box otherwise, and it
        // leaves focus alone when the box already has it.
        void FocusBox() => Dispatcher.BeginInvoke(() =>
        {
            var box = vm.ReasonOpen ? reason : find;
            if (!box.IsKeyboardFocused) box.Focus();
        });
        // Stored so that OnShown and FocusDefault, which run after construction, can reuse the
        // local helper.
        _focusBox = FocusBox;

        var actions = new WrapPanel { Margin = new Thickness(6) };
        actions.Children.Add(Ui.Text("CHALLANS TO BILL", 18, true, Ui.Header));
        actions.Children.Add(Ui.Text("   Type to find:", 13, false, Ui.Muted));
        actions.Children.Add(find);
        actions.Children.Add(Ui.Text("   ", 13));
        actions.Children.Add(Ui.Bound("Caption", 13, true));

        var grid = Ui.Grid(vm.Rows,
            ("✓", "Mark", 30),
            ("Challan No.", nameof(ChallanListRow.DocNo), 130),
            ("Date", nameof(ChallanListRow.Date), 95, "dd-MM-yyyy"),
            ("Party", nameof(ChallanListRow.PartyName), 0),
            ("Items", nameof(ChallanListRow.Items), 55, "0"),
            ("Value", nameof(ChallanListRow.Value), 120, "{0}"),
            ("Age (days)", nameof(ChallanListRow.AgeDays), 80, "0"),
            ("Status", nameof(ChallanListRow.StateText), 170));
        // Keyboard reaches the window, which forwards to the view-model — a
        // focused grid would swallow the arrow keys first.
        grid.Focusable = false;
        // A row click only sets Index; the PropertyChanged handler below then moves the grid's
        // selection.
        Ui.OnRowClick(grid, i => vm.Index = i);
        // Deferred so the grid has applied the collection change before the view-model's Index is
        // selected again.
        vm.Rows.CollectionChanged += (_, _) =>
            Dispatcher.BeginInvoke(() => grid.SelectedIndex = vm.Index);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ChallanListViewModel.Index))
            {
                grid.SelectedIndex = vm.Index;
                if (vm.Selected != null) grid.ScrollIntoView(vm.Selected);
            }
            // Opening or closing the reason bar moves focus between the reason box and the find
            // box.
            if (e.PropertyName == nameof(ChallanListViewModel.ReasonOpen)) FocusBox();
        };

        var reasonBar = new WrapPanel { Margin = new Thickness(6) };
        reasonBar.Children.Add(Ui.Text("Reason for cancelling", 13, true));
        reasonBar.Children.Add(reason);
        // The reason bar is shown only while ReasonOpen is true; false maps to Collapsed, so the
        // bar takes no space.
        reasonBar.SetBinding(VisibilityProperty, new Binding(nameof(ChallanListViewModel.ReasonOpen))
        {
            Converter = new System.Windows.Controls.BooleanToVisibilityConverter(),
        });

        var buttons = new WrapPanel { Margin = new Thickness(6) };
        var ageing = Ui.Bound(nameof(ChallanListViewModel.AgeingText), 13, true);
        ageing.TextWrapping = TextWrapping.Wrap;
        buttons.Children.Add(ageing);
        foreach (var (label, key) in new[]
        {
            ("Mark (Space)", K.Space), ("Bill marked (Enter)", K.Enter), ("Cancel challan (Del)", K.Delete),
        })
        {
            // Each button sends the same KeyInput its key would send, so clicks and keys share one
            // path. Focus then returns to the active box.
            var b = Ui.Btn(label, async () => { await vm.KeyAsync(new KeyInput(key)); FocusBox(); },
                primary: key == K.Enter);
            // Buttons never take focus, so keys keep reaching the window.
            b.Focusable = false;
            buttons.Children.Add(b);
        }

        var dock = new DockPanel();
        DockPanel.SetDock(actions, Dock.Top);
        dock.Children.Add(actions);
        var status = Ui.StatusLine(vm);
        DockPanel.SetDock(status, Dock.Bottom);
        dock.Children.Add(status);
        // Bottom-docked panels stack upward in the order added: status lowest, then the reason
        // bar, then the buttons.
        DockPanel.SetDock(reasonBar, Dock.Bottom);
        dock.Children.Add(reasonBar);
        DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(buttons);
        // As the last child, the grid fills the space that remains.
        dock.Children.Add(grid);

        Content = dock;
        Loaded += async (_, _) => { await vm.LoadAsync(); FocusBox(); };
    }

    private bool _shown;
    private readonly System.Action _focusBox;

    public override async void OnShown()
    {
        // Loaded does the first load and focus. Each later showing reloads the list and refocuses
        // the active box.
        if (!_shown) { _shown = true; return; }   // Loaded covers the first open
        await _vm.LoadAsync();
        _focusBox();
    }

    public override void FocusDefault() => _focusBox();
}
