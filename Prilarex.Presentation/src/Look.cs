namespace Prilarex.Presentation;

/// <summary>The keys the UI reads its colours and fonts from, instead of literals, with their default values — so re-skinning is editing one resource dictionary.</summary>
public static class Look
{
    /// <summary>The chrome's colours.</summary>
    public const string Header = nameof(Header), HeaderLine = nameof(HeaderLine), OnHeader = nameof(OnHeader), Selection = nameof(Selection), OnSelection = nameof(OnSelection), Accent = nameof(Accent), Paper = nameof(Paper), Text = nameof(Text), Muted = nameof(Muted), Error = nameof(Error), Ok = nameof(Ok), Warn = nameof(Warn);

    /// <summary>The focused field, the grid lines and the alternating row.</summary>
    public const string FocusField = nameof(FocusField), GridLine = nameof(GridLine), GridAlt = nameof(GridAlt);

    /// <summary>The status strip's background.</summary>
    public const string StatusBand = nameof(StatusBand);

    /// <summary>A panel's own background.</summary>
    public const string PanelBody = nameof(PanelBody);

    /// <summary>A toast's background.</summary>
    public const string Toast = nameof(Toast);

    /// <summary>The fonts: prose, codes and figures, lists.</summary>
    public const string UiFont = nameof(UiFont), MonoFont = nameof(MonoFont), ListFont = nameof(ListFont);

    /// <summary>Each colour key's value.</summary>
    public static readonly IReadOnlyDictionary<string, string> Colours = new Dictionary<string, string> { [Header] = "#0E5A78", [HeaderLine] = "#0A4258", [OnHeader] = "#FFFFFF", [Selection] = "#FFC83C", [OnSelection] = "#000000", [Accent] = "#FFC83C", [Paper] = "#FFFFFF", [Text] = "#000000", [Muted] = "#556066", [Error] = "#B01E1E", [Ok] = "#1B6E2E", [Warn] = "#D95F00", [FocusField] = "#FFF6D6", [GridLine] = "#E0E4E6", [GridAlt] = "#F6F8F9", [StatusBand] = "#ECEFF1", [PanelBody] = "#F6F8F9", [Toast] = "#1B7F3B" };

    /// <summary>Each font key's face.</summary>
    public static readonly IReadOnlyDictionary<string, string> Fonts = new Dictionary<string, string> { [UiFont] = "Segoe UI", [MonoFont] = "Consolas", [ListFont] = "Segoe UI" };

    /// <summary>The backdrop's bands, light to dark.</summary>
    public static readonly IReadOnlyList<string> MargBands = ["#567D6E", "#5B7F73", "#4F7A6A", "#577D70", "#2B4A37", "#284A38", "#2F4F3F", "#2C4A38"];

    /// <summary>The distance between two bands.</summary>
    public const double MargBandDistance = 24d;

    /// <summary>The bands, then the paper and red tones drawn over them.</summary>
    public static readonly IReadOnlyList<string> MargColours = [.. MargBands, "#F1F6E9", "#F3F8EA", "#F1F6E8", "#ECE9D8", "#EDEBDF", "#EFEDE2", "#A52A2A", "#8B1A1A", "#D2232A", "#E02020"];

    /// <summary>The backdrop's fonts, the first installed taken.</summary>
    public static readonly IReadOnlyList<string> MargFonts = ["Courier New", "Courier"];
}
