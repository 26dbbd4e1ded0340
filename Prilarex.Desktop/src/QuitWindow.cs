using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Prilarex.Presentation;
using Key = Prilarex.Presentation.K;

namespace Prilarex.Desktop;

/// <summary>
///     ESC — the final-quit prompt: two buttons, both one key
///     away, the safe one focused.
///     Shared by every window: ESC at the top level quits, so every command window
///     shows this too. Dialog result: <c>true</c>, <c>false</c>, or <c>null</c> when closed.
/// </summary>
public sealed class QuitWindow : Window {
    private readonly QuitPrompt _prompt = new();

    public QuitWindow() {
        AutomationProperties.SetAutomationId(this, "QuitPrompt");
        Title = "Close Melrotro Prilarex?";
        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Ui.Paper;
        var message = Ui.Text("Close Melrotro Prilarex?", 18, true, Ui.Header);
        message.Margin = new(4, 0, 4, 12);
        var no = Choice("No", false);
        var yes = Choice("Yes", true);
        Content = new StackPanel {
            Margin = new(24, 18, 24, 18),
            Children = {
                message,
                new StackPanel {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { no, yes }
                }
            }
        };
        // No takes focus on load, so a stray Enter does not quit.
        Loaded += (_, _) => no.Focus();
        PreviewKeyDown += (_, e) => {
            if (KeyMap.From(e) is not { } k) {
                return;
            }

            // The prompt decides an answer from the key; a non-null result closes the dialog with
            // that result.
            var answer = _prompt.Press(k);
            if (answer is { } quit) {
                e.Handled = true;
                DialogResult = quit;
            } else if (k.Key is Key.Tab or Key.Left or Key.Right && !k.Ctrl && !k.Alt) {
                // A dialog's own movement keys move the highlight.
                e.Handled = true;
                (_prompt.YesFocused ? yes : no).Focus();
            }
        };
    }

    private Button Choice(string caption, bool quit) {
        // Setting DialogResult closes the window and returns that value from ShowDialog.
        var button = Ui.Btn(caption, () => DialogResult = quit);
        button.MinWidth = 90;
        button.FontSize = 15;
        button.Margin = new(8, 0, 8, 0);
        // The focused button reads as selected.
        button.GotKeyboardFocus += (_, _) => {
            button.Background = LookResources.Brush("Selection");
            button.Foreground = LookResources.Brush("OnSelection");
            // Records which button has focus, so the prompt's key handling knows which one is
            // highlighted.
            _prompt.YesFocused = quit;
        };
        button.LostKeyboardFocus += (_, _) => {
            // Clearing the values, rather than setting colours, restores the button's style look.
            button.ClearValue(Control.BackgroundProperty);
            button.ClearValue(Control.ForegroundProperty);
        };

        return button;
    }
}
