/*
 * Builds the bill status screen: a bill number box and a status line, with a scrolling list of
 * caption and text pairs rebuilt from the view model's Lines. Changes to Lines do not repaint one
 * by one; the first change queues a single rebuild on the dispatcher, and later changes in the
 * same burst ride on it. Enter awaits the lookup and reselects the box, Esc opens the calculator
 * and F10 closes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Controls = System.Windows.Controls;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;
/// <summary>The Bill Status screen.</summary>
public sealed class BillStatusScreen : Screen
{
    private readonly TextBox _box;
    public BillStatusViewModel Vm { get; }

    public BillStatusScreen(Window owner, AppServices app)
    {
        // The view model is kept as Vm and also set as DataContext, so the status line binds
        // against it.
        var vm = Vm = new BillStatusViewModel(app);
        DataContext = vm;
        var title = Ui.Text("BILL STATUS", 18, true, Ui.Header);
        title.Margin = new Thickness(12, 6, 12, 2);
        _box = Ui.Box("Number", 200);
        _box.SetValue(AutomationProperties.AutomationIdProperty, "BillNumber");
        var row = new StackPanel { Orientation = Controls.Orientation.Horizontal };
        row.Margin = new Thickness(12, 2, 12, 2);
        row.Children.Add(Ui.Text("Bill number", 14, false, Ui.Muted));
        row.Children.Add(_box);
        var status = Ui.StatusLine(vm, nameof(BillStatusViewModel.Status));
        status.Margin = new Thickness(12, 2, 12, 6);
        var lines = new StackPanel();
        lines.Margin = new Thickness(12, 4, 12, 12);
        lines.MaxWidth = 900;
        lines.HorizontalAlignment = HorizontalAlignment.Left;
        // True while a repaint is queued but not yet run; it is shared by the change handler and
        // the queued callback.
        var pending = false;
        // Clears and rebuilds every pair from vm.Lines, so the list always matches the collection
        // as a whole rather than patching single rows.
        void Repaint()
        {
            lines.Children.Clear();
            foreach (var line in vm.Lines)
            {
                var caption = Ui.Text(line.Caption, 14, false, Ui.Muted);
                // A fixed caption width keeps all the texts starting at the same column.
                caption.Width = 170;
                caption.VerticalAlignment = VerticalAlignment.Top;
                // The third argument is true only for the Status and Balance due captions, setting
                // those two values apart from the rest.
                var text = Ui.Text(line.Text, 14,
                    line.Caption == "Status" || line.Caption == "Balance due");
                text.TextWrapping = TextWrapping.Wrap;
                var pair = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                DockPanel.SetDock(caption, Dock.Left);
                pair.Children.Add(caption);
                pair.Children.Add(text);
                lines.Children.Add(pair);
            }
        }
        vm.Lines.CollectionChanged += (_, _) =>
        {
            // A change arriving while a repaint is queued adds nothing, since the queued repaint
            // reads Lines as it stands when it runs.
            if (pending)
                return;
            pending = true;
            // The flag is cleared before repainting, so a change after this point queues a fresh
            // repaint. For example, a Clear followed by six Adds raises seven events but one
            // rebuild.
            Dispatcher.BeginInvoke(() => { pending = false; Repaint(); }, DispatcherPriority.Background);
        };
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(row, Dock.Top);
        DockPanel.SetDock(status, Dock.Top);
        var grid = new DockPanel();
        grid.Children.Add(title);
        grid.Children.Add(row);
        grid.Children.Add(status);
        var scroll = new ScrollViewer { Content = lines, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Keeping the scroller out of focus leaves the keyboard with the number box.
        scroll.Focusable = false;
        grid.Children.Add(scroll);
        Content = grid;
        Keys = async k =>
        {
            switch (k.Key)
            {
                // The lookup is awaited before refocusing; Enter with any modifier falls through
                // to false.
                case K.Enter when k.Mods == Mods.None:
                    await vm.ShowAsync();
                    _box.Focus();
                    _box.SelectAll();
                    return true;
                case K.Esc when k.Mods == Mods.None:
                    return OpenCalculator();
                case K.F10:
                    return Escape();
            }
            return false;
        };
        bool OpenCalculator() { CalculatorWindow.Open(owner); return true; }
        bool Escape() { Close(); return true; }
        // Focus is given on Loaded, once the box is part of the shown window.
        Loaded += (_, _) => FocusDefault();
    }

    public override void FocusDefault() => _box.Focus();
}
