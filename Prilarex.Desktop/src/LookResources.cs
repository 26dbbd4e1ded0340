using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
///     Look tokens as WPF brushes and fonts — <see cref="Prilarex.Presentation.Look"/> is
///     the contract; a window binds these, so a system of another tone shows the
///     app's own look.
/// </summary>
public static class LookResources {
    /// <summary>The dictionary keys' prefix: <c>Look.Text</c> is the colour Text.</summary>
    public const string Prefix = "Look.";

    /// <summary>
    /// Brushes are frozen once and shared by every window; a caller cannot change one in place.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> ByColour =
        Look.Colours.ToDictionary(c => c.Key, c => Frozen(c.Value));

    private static readonly Dictionary<string, FontFamily> ByFont =
        Look.Fonts.ToDictionary(f => f.Key, f => new FontFamily(f.Value));

    private static SolidColorBrush Frozen(string hex) {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        brush.Freeze();

        return brush;
    }

    /// <summary>
    /// An unknown token throws KeyNotFoundException rather than falling back to a default.
    /// </summary>
    public static Brush Brush(string token) => ByColour[token];

    public static FontFamily Font(string token) => ByFont[token];

    public static string Key(string token) => Prefix + token;

    /// <summary>Adds every token to <paramref name="resources"/>, for the app's .xaml.</summary>
    public static void Apply(ResourceDictionary resources) {
        foreach (var (name, brush) in ByColour) {
            // Colour and font tokens share the Look. prefix, so a font with the same name as a
            // colour overwrites that colour's resource.
            resources[Key(name)] = brush;
        }

        foreach (var (name, family) in ByFont) {
            resources[Key(name)] = family;
        }
    }

    /// <summary>
    ///     A list row's template, over the list's own sizing and selection
    ///     — the one definition for every list of the app, not one per window,
    ///     and not two copies to walk apart.
    ///     The selection shows as the one selected look everywhere.
    /// </summary>
    public static Style ListRow() {
        // The border is named Row so the selected trigger can set its background by target name.
        var border = new FrameworkElementFactory(typeof(Border), "Row");
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        border.AppendChild(presenter);
        var template = new ControlTemplate(typeof(ListBoxItem)) { VisualTree = border };
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        // The selected background goes on the Row border, not on the item's Background, so a local
        // item background does not override it.
        selected.Setters.Add(new Setter(Border.BackgroundProperty, Brush("Selection"), "Row"));
        selected.Setters.Add(new Setter(Control.ForegroundProperty, Brush("OnSelection")));
        template.Triggers.Add(selected);
        var disabled = new Trigger {
            Property = UIElement.IsEnabledProperty,
            Value = false
        };
        // The disabled trigger is added after the selected one, so a row that is both disabled and
        // selected shows the muted foreground.
        disabled.Setters.Add(new Setter(Control.ForegroundProperty, Brush("Muted")));
        template.Triggers.Add(disabled);

        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Brush("Text")));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        // The dashed focus rectangle is removed; the selection colour is the only marker of the
        // current row.
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));

        return style;
    }
}
