/*
 * Overlay that asks whether to save changes. It stays collapsed until Show gets a non-null prompt,
 * then lists each answer in SaveChangesPrompt.Answers as a clickable box and highlights the
 * prompt's current Choice. Show subscribes to a new prompt's PropertyChanged so Draw reruns when
 * that prompt changes. A click passes the answer to the callback given to the constructor.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// سؤال «حفظ التغييرات؟» يُعرض فوق الشاشة، وتُختار الإجابة بالنقر عليها.
/// </summary>
public sealed class SaveChangesBox : Border
{
    private readonly StackPanel _answers;
    /// <summary>
    /// Called with the clicked answer; the overlay neither hides nor changes the highlight itself.
    /// </summary>
    private readonly Func<SaveAnswer, Task> _answer;

    public SaveChangesBox(Func<SaveAnswer, Task> answer)
    {
        _answer = answer;
        Background = Ui.Paper;
        BorderBrush = Ui.Header;
        BorderThickness = new Thickness(2);
        Padding = new Thickness(20, 12, 20, 12);
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        VerticalAlignment = System.Windows.VerticalAlignment.Center;
        Visibility = Visibility.Collapsed;

        var panel = new StackPanel();
        panel.Children.Add(Ui.Text("Save the changes?", 16, true, Ui.Header));
        _answers = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        panel.Children.Add(_answers);
        Child = panel;
    }

    /// <summary>يعرض السؤال أو يُخفيه حين يكون <c>null</c>؛ يُحدَّث عند تغيّر الإجابة المعروضة.</summary>
    public void Show(SaveChangesPrompt? prompt)
    {
        // A handler is added only for a prompt different from the one already shown. Handlers on
        // earlier prompts stay attached but skip Draw, because their prompt is no longer the
        // current one.
        if (prompt is not null && !ReferenceEquals(prompt, _prompt))
            prompt.PropertyChanged += (_, _) => { if (ReferenceEquals(prompt, _prompt)) Draw(); };
        _prompt = prompt;
        Draw();
    }

    private SaveChangesPrompt? _prompt;

    private void Draw()
    {
        Visibility = _prompt is null ? Visibility.Collapsed : Visibility.Visible;
        // The answer boxes are rebuilt from scratch each time, so the highlight always matches
        // Choice at draw time.
        _answers.Children.Clear();
        if (_prompt is not { } prompt) return;

        foreach (var answer in SaveChangesPrompt.Answers)
        {
            var on = answer == prompt.Choice;
            var label = SaveChangesPrompt.Label(answer);
            var box = new Border
            {
                Background = on ? Ui.Header : Brushes.Transparent,
                Padding = new Thickness(14, 3, 14, 3),
                Margin = new Thickness(4, 10, 4, 0),
                Child = Ui.Text(label, 14, on, on ? Brushes.White : Brushes.Black)
            };
            // The chosen answer's accessible name gets a "(chosen)" suffix, since the highlight
            // colour alone is not read out.
            AutomationProperties.SetName(box, on ? $"{label} (chosen)" : label);
            // The box captures its answer and awaits the callback with it on each click.
            box.MouseLeftButtonUp += async (_, _) => await _answer(answer);
            _answers.Children.Add(box);
        }
    }
}
