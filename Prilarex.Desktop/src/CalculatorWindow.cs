/*
 * A modal tool window runs a CalculatorViewModel and can hand its result back to the text box that
 * had keyboard focus when the window opened. Open captures that box, shows the window as a dialog
 * over the owner and refocuses the box afterwards. The constructor builds the display and a button
 * grid from the view model's button table, and wires two preview handlers. Typed characters go to
 * Press, while named keys go to OnKey. From there, GiveBack writes the result into the box and
 * Move steps the window through five positions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// A small calculator tool, not a menu screen.
///
/// Tab gives the result back into the box it was opened from and closes;
/// Escape closes, F12 moves the window, Enter gives the result, Delete clears.
/// </summary>
public sealed class CalculatorWindow : Window
{
    /// <summary>
    /// Shown in the status line when Tab yields a result but no usable box was captured at opening.
    /// </summary>
    public const string NoBoxWords =
        "There is no box here to give the value to. Press F12 in a box (an amount or a quantity), then Tab.";

    // The characters the display takes as typed.
    private const string Typed = "0123456789.+-−*xX×/÷%=cC";

    /// <summary>
    /// Null when nothing suitable had focus, and GiveBack then reports NoBoxWords instead of
    /// writing.
    /// </summary>
    private readonly TextBox? _box;
    /// <summary>
    /// Position in Move's five-step cycle. It starts at 0, the centred slot, so the first F12 goes
    /// to slot 1.
    /// </summary>
    private int _place;

    /// <summary>
    /// Opens over the owner for the focused box; a read-only or disabled box,
    /// or none, gets no value back.
    /// </summary>
    public static void Open(Window owner)
    {
        TextBox? box = Keyboard.FocusedElement as TextBox;
        if (box is { IsReadOnly: true } or { IsEnabled: false }) box = null;
        // ShowDialog blocks until the window closes, so the Focus call below runs only afterwards
        // and returns the caret to the box that may now hold the result.
        new CalculatorWindow(box) { Owner = owner }.ShowDialog();
        box?.Focus();
    }

    /// <summary>The calculator's state.</summary>
    public CalculatorViewModel Vm { get; } = new();

    private CalculatorWindow(TextBox? box)
    {
        _box = box;
        // The local is captured by the button lambdas and the text-input handler.
        var vm = Vm;
        DataContext = vm;
        Title = "Calculator";
        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Ui.Paper;

        var history = Ui.Bound(nameof(CalculatorViewModel.Line), 12);
        history.Foreground = Ui.Muted;
        history.FontFamily = Ui.Mono;
        history.HorizontalAlignment = HorizontalAlignment.Right;
        var screen = Ui.Bound(nameof(CalculatorViewModel.Display), 26, true);
        screen.FontFamily = Ui.Mono;
        // DownOnly shrinks a long number to fit the 40-pixel height but never enlarges a short
        // one.
        var scaled = new Viewbox { Child = screen, StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Right, Height = 40 };
        var mark = Ui.Bound(nameof(CalculatorViewModel.MemoryMark), 12, true);
        mark.Foreground = Ui.Header;
        mark.MinWidth = 14;
        var barline = new DockPanel();
        // The mark docks left first, so the Viewbox, added last, fills the rest of the line by the
        // DockPanel's default last-child fill.
        DockPanel.SetDock(mark, Dock.Left);
        barline.Children.Add(mark);
        barline.Children.Add(scaled);
        var screenBox = new Border
        {
            BorderBrush = Ui.Header, BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 0, 6),
            Width = 300,
            Child = new StackPanel { Children = { history, barline } }
        };

        var tray = new Grid();
        var buttons = CalculatorViewModel.Buttons;
        // The column count is the longest row's length, so shorter rows leave trailing cells
        // empty. For example, rows of 4 and 5 captions give five 60-pixel columns.
        for (int col = 0; col < buttons.Max(r => r.Count); col++)
            tray.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        for (int row = 0; row < buttons.Count; row++)
        {
            tray.RowDefinitions.Add(new RowDefinition { Height = new GridLength(38) });
            for (int col = 0; col < buttons[row].Count; col++)
            {
                var caption = buttons[row][col];
                // An empty caption leaves its cell blank instead of making a button.
                if (caption.Length == 0) continue;
                var button = Ui.Btn(caption, () => vm.Button(caption), primary: caption == "=");
                // Buttons take no focus, so a click leaves keyboard focus on the root and the key
                // handlers keep receiving keys.
                button.Focusable = false;
                button.FontSize = 15;
                button.Padding = new Thickness(0);
                Grid.SetRow(button, row);
                Grid.SetColumn(button, col);
                tray.Children.Add(button);
            }
        }

        var status = Ui.StatusLine(vm);
        status.MaxWidth = 300;
        var keys = Ui.Text(string.Join("    ", CalculatorViewModel.Hints.Select(h => h.Keys + " " + h.Action)),
            12, false, Ui.Muted);

        // The root must be focusable to take focus on Loaded, and the null focus style hides the
        // dotted rectangle.
        var root = new StackPanel { Margin = new Thickness(10), Focusable = true, FocusVisualStyle = null };
        root.Children.Add(screenBox);
        root.Children.Add(tray);
        root.Children.Add(status);
        root.Children.Add(keys);
        Content = root;
        Loaded += (_, _) => Keyboard.Focus(root);

        PreviewKeyDown += OnKey;
        // Each character found in Typed is pressed in order, and the event counts as handled if at
        // least one matched.
        PreviewTextInput += (_, e) =>
        {
            foreach (var ch in e.Text)
                if (Typed.IndexOf(ch) >= 0) { vm.Press(ch); e.Handled = true; }
        };
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // When KeyMap reports a key with NumLockOff, its mapped character is pressed and the key
        // is consumed before the named-key switch.
        if (KeyMap.From(e) is { NumLockOff: true } k)
        {
            e.Handled = true;
            Vm.Press(k.Ch);
            return;
        }

        // Alt combinations arrive as Key.System with the real key in SystemKey, so both forms
        // reach the same cases.
        switch (e.Key == Key.System ? e.SystemKey : e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                Close();
                return;
            case Key.Tab:
                e.Handled = true;
                GiveBack();
                return;
            case Key.F12:
                e.Handled = true;
                Move();
                return;
            case Key.Enter:
                e.Handled = true;
                Vm.Press('=');
                return;
            case Key.Back:
                e.Handled = true;
                Vm.Back();
                return;
            case Key.Delete:
                e.Handled = true;
                Vm.Clear();
                return;
        }
    }

    private void GiveBack()
    {
        // With no return value, Tab does nothing and the window stays open.
        if (Vm.ReturnValue() is not { } result) return;
        if (_box is null) { Vm.Status = NoBoxWords; return; }
        _box.Text = result;
        // Puts the caret after the inserted value.
        _box.CaretIndex = result.Length;
        Close();
    }

    private void Move()
    {
        // Positions are taken within the owner's bounds, or within the screen work area when the
        // owner is missing or maximized.
        var area = (Owner is { } owner && owner.WindowState != WindowState.Maximized)
            ? new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight)
            : SystemParameters.WorkArea;
        // The cycle is 1 top right, 2 bottom right, 3 bottom left, 4 top left, then 0 centred,
        // each corner inset by 24. For example, with an area from 0 to 1000 and a width of 300,
        // slot 1 gives Left = 676.
        _place = (_place + 1) % 5;
        double w = ActualWidth, h = ActualHeight;
        (Left, Top) = _place switch
        {
            1 => (area.Right - w - 24, area.Top + 24.0),
            2 => (area.Right - w - 24, area.Bottom - h - 24),
            3 => (area.Left + 24.0, area.Bottom - h - 24),
            4 => (area.Left + 24.0, area.Top + 24.0),
            _ => (area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2),
        };
    }
}
