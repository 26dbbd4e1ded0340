using System.Windows;
using System.Windows.Media;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>The Hindi beside the English captions on screen: whether it shows on this computer, the font it is drawn
/// in, and the caption elements that carry it (<see cref="Captions"/> holds the words).</summary>
public static class Bilingual
{
    /// <summary>The fonts Hindi is drawn in, first choice first, as one WPF fallback list.</summary>
    public static readonly FontFamily HindiFont = new(string.Join(", ", Captions.HindiFonts));

    /// <summary>Whether this computer has a font for Hindi letters. Without one the Hindi would draw as empty
    /// boxes, so the captions stay in English (<see cref="Captions.NoHindiFont"/>).</summary>
    public static bool CanDraw { get; } = Fonts.SystemFontFamilies.Any(f =>
        Captions.HindiFonts.Contains(f.Source, StringComparer.OrdinalIgnoreCase));

    private static bool _on;

    /// <summary>Whether the Hindi shows beside the captions: the switch the shell follows (the counter's choice,
    /// else the shop's policy), and never where no Hindi font is installed. Setting it redraws every caption on
    /// screen.</summary>
    public static bool On
    {
        get => _on && CanDraw;
        set
        {
            if (_on == value) return;
            _on = value;
            Changed?.Invoke();
        }
    }

    /// <summary>Raised when <see cref="On"/> is switched, so the caption elements on screen redraw.</summary>
    public static event Action? Changed;

    /// <summary>One caption on one line: the English, then its Hindi beside it in the same size.</summary>
    public static UIElement Line(string english, CaptionSlot slot, double size) =>
        new CaptionText(english, slot, Ui.Text(english, size), size, true);

    /// <summary>A screen's title: the English in bold header colour with its Hindi beside it. Its
    /// <see cref="CaptionText.Text"/> and <see cref="CaptionText.Caption"/> can change as the screen moves on.</summary>
    public static CaptionText Title(string english, double size) =>
        new(english, CaptionSlot.Title, Ui.Text(english, size, true, Ui.Header), size, true);
}
