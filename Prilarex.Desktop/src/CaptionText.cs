using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>An English caption, as the caller drew it, with its Hindi beside it on the same line or on a smaller
/// line under it. The screen reader hears the English alone.</summary>
public sealed class CaptionText : StackPanel
{
    private readonly TextBlock _english;
    private readonly HindiLine _hindi;

    /// <param name="caption">The English caption, the key of its Hindi.</param>
    /// <param name="slot">Where the caption stands.</param>
    /// <param name="english">The English as drawn: its font, weight and colour are the Hindi's too.</param>
    /// <param name="size">The English's size: the Hindi beside it takes the same, under it a little less.</param>
    /// <param name="beside">The Hindi follows on the same line, after <see cref="Captions.Separator"/>.</param>
    public CaptionText(string caption, CaptionSlot slot, TextBlock english, double size, bool beside = false)
    {
        _english = english;
        Orientation = beside ? Orientation.Horizontal : Orientation.Vertical;
        VerticalAlignment = VerticalAlignment.Center;
        _hindi = new HindiLine(caption, slot, beside ? Captions.Separator : "")
        {
            FontSize = beside ? size : Math.Max(size - 2, 9),
            FontWeight = english.FontWeight,
            Foreground = english.Foreground,
            Margin = beside ? new Thickness(0, english.Margin.Top, english.Margin.Right, english.Margin.Bottom) : english.Margin,
        };
        Children.Add(english);
        Children.Add(_hindi);
        AutomationProperties.SetName(this, english.Text);
    }

    /// <summary>The English shown, which may differ from the caption the Hindi is looked up by.</summary>
    public string Text
    {
        get => _english.Text;
        set { _english.Text = value; AutomationProperties.SetName(this, value); }
    }

    /// <summary>The English caption whose Hindi is shown.</summary>
    public string Caption
    {
        get => _hindi.Caption;
        set => _hindi.Caption = value;
    }
}
