using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
///     "Leave without saving?" over a screen with typing not yet saved: No and Yes, No
///     chosen on every opening. The keys go through the <see cref="LeavePrompt"/>, so
///     Y, N, Esc, Enter, Space, the arrows and Tab answer here as they do in the view model.
/// </summary>
public sealed class LeaveWindow : Window
{
    private readonly LeavePrompt _prompt;
    private readonly Border _no;
    private readonly Border _yes;

    private LeaveWindow(LeavePrompt prompt)
    {
        _prompt = prompt;
        AutomationProperties.SetAutomationId(this, "LeavePrompt");
        Title = LeavePrompt.Question;
        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Ui.Paper;
        var question = Ui.Text(LeavePrompt.Question, 18, true, Ui.Header);
        question.Margin = new(4, 0, 4, 6);
        var detail = Ui.Text(LeavePrompt.Detail, 13, false, Ui.Muted);
        detail.TextWrapping = TextWrapping.Wrap;
        detail.MaxWidth = 420;
        detail.Margin = new(4, 0, 4, 12);
        _no = Answer("No", false);
        _yes = Answer("Yes", true);
        Content = new StackPanel
        {
            Margin = new(24, 18, 24, 18),
            Children =
            {
                question, detail,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { _no, _yes } },
            },
        };
        // The highlight follows the prompt's choice, whichever way it was moved.
        prompt.PropertyChanged += Redraw;
        Closed += (_, _) => prompt.PropertyChanged -= Redraw;
        Draw();
        // The window itself takes the keys: the answers are not buttons, so no stray Enter lands on Yes.
        Loaded += (_, _) => { Focusable = true; Focus(); };
        PreviewKeyDown += (_, e) =>
        {
            if (KeyMap.From(e) is not { } k) return;
            e.Handled = true;
            if (_prompt.Key(k) is { } leave) DialogResult = leave;
        };
    }

    /// <summary>Asks over <paramref name="owner"/>'s window; true means leave, false stay. Closing the window
    /// any other way stays.</summary>
    public static bool Ask(DependencyObject owner, LeavePrompt prompt)
    {
        prompt.Ask();
        LeaveWindow w = new(prompt) { Owner = Window.GetWindow(owner) };
        bool leave = w.ShowDialog() == true;
        // A window closed by its title bar left the prompt open; it is answered No, as Esc would.
        if (prompt.Open) prompt.Key(new KeyInput(K.Esc));
        return leave;
    }

    private void Redraw(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Draw();

    private void Draw()
    {
        Paint(_no, !_prompt.YesChosen);
        Paint(_yes, _prompt.YesChosen);
    }

    private static void Paint(Border box, bool on)
    {
        box.Background = on ? LookResources.Brush("Selection") : Brushes.Transparent;
        ((TextBlock)box.Child).Foreground = on ? LookResources.Brush("OnSelection") : Ui.Ink;
        AutomationProperties.SetName(box, ((TextBlock)box.Child).Text + (on ? " (chosen)" : ""));
    }

    /// <summary>One answer; a click gives it at once.</summary>
    private Border Answer(string caption, bool leave)
    {
        Border box = new()
        {
            MinWidth = 90,
            Padding = new(14, 4, 14, 4),
            Margin = new(8, 0, 8, 0),
            BorderBrush = Ui.Header,
            BorderThickness = new(1),
            Child = new TextBlock { Text = caption, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center },
        };
        box.MouseLeftButtonUp += (_, _) => { _prompt.Key(new KeyInput(K.Char, Mods.None, leave ? 'Y' : 'N')); DialogResult = leave; };
        return box;
    }
}
