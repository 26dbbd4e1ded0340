using System.Windows;
using System.Windows.Controls;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>The Hindi of one English caption as a line of its own, in the Hindi font; collapsed while the Hindi is
/// switched off or the caption has none, and redrawn when the switch changes.</summary>
public sealed class HindiLine : TextBlock
{
    private readonly CaptionSlot _slot;
    private readonly string _before;
    private string _caption;

    /// <param name="caption">The English caption whose Hindi is shown.</param>
    /// <param name="slot">Where the caption stands; a long menu entry gets no Hindi.</param>
    /// <param name="before">Put ahead of the Hindi, as the separator when it stands beside the English.</param>
    public HindiLine(string caption, CaptionSlot slot, string before = "")
    {
        _caption = caption;
        _slot = slot;
        _before = before;
        FontFamily = Bilingual.HindiFont;
        VerticalAlignment = VerticalAlignment.Center;
        Draw();
        // Subscribed only while on screen: the switch is static, and a screen that is gone must not be kept alive
        // by it.
        Loaded += (_, _) => { Bilingual.Changed -= Draw; Bilingual.Changed += Draw; Draw(); };
        Unloaded += (_, _) => Bilingual.Changed -= Draw;
    }

    /// <summary>The English caption whose Hindi is shown; setting it redraws the line.</summary>
    public string Caption
    {
        get => _caption;
        set { _caption = value; Draw(); }
    }

    private void Draw()
    {
        string? hindi = Captions.Beside(_caption, Bilingual.On, _slot);
        Text = hindi is null ? "" : _before + hindi;
        // Collapsed rather than empty, so a caption with no Hindi leaves no blank line under it.
        Visibility = hindi is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
