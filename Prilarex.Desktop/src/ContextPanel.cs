using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Prilarex.Desktop;

/// <summary>
///     The context panel
///     —
///     the active list's totals, the date context, the current service context.
///     A titled list of label/value lines, always visible, never scrolling out of sight
///     with the editor.
///     The same panel serves every window;
///     its lines scroll only when the panel is too short to hold them.
///     A line with an empty value reads as a wrapped heading or note;
///     the others set their label beside their value.
///     The panel is a <see cref="Border"/> with the stroke on its <em>left</em>.
///     Each window keeps its own instance — a window's panels are its own controls,
///     even when two windows are open at once.
/// </summary>
public sealed class ContextPanel : Border {
    private readonly StackPanel _lines;

    /// <summary>
    /// The heading's automation id defaults to ContextLabel; pass another when a window holds two
    /// panels, so each heading keeps a distinct id.
    /// </summary>
    public ContextPanel(string label, string headingId = "ContextLabel") {
        Background = LookResources.Brush("PanelBody");
        BorderBrush = LookResources.Brush("GridLine");
        // A stroke on the left only, one pixel wide, parts the panel from the editor beside it.
        BorderThickness = new(1, 0, 0, 0);
        var heading = new TextBlock {
            Text = label,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = LookResources.Brush("OnHeader")
        };
        AutomationProperties.SetAutomationId(heading, headingId);
        var header = new Border {
            Background = LookResources.Brush("Header"),
            Padding = new(10, 4, 10, 4),
            Child = heading
        };
        _lines = new() { Margin = new(10, 6, 10, 6) };
        // Lines wrap to the panel's width because horizontal scrolling is disabled; they scroll
        // vertically only when the panel is too short to hold them.
        var lines = new ScrollViewer {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _lines,
            Focusable = false
        };
        var dock = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);
        dock.Children.Add(lines);
        Child = dock;
    }

    public void Show(IEnumerable<(string Label, string Value)> lines, string idPrefix) {
        // Each call replaces every line, so a caller passes the full set each time, not a change.
        _lines.Children.Clear();

        foreach (var (label, value) in lines) {
            // Only an exact empty string makes a note; a value of spaces still gets the
            // label-and-value layout.
            if (value == "") {
                var note = new TextBlock {
                    Text = label,
                    FontSize = 13,
                    Foreground = LookResources.Brush("Muted"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new(0, 4, 0, 4)
                };
                // The id is the prefix and label, so two lines with the same label share one
                // automation id.
                AutomationProperties.SetAutomationId(note, $"{idPrefix}.{label}");
                _lines.Children.Add(note);

                continue;
            }

            var key = new TextBlock {
                Text = label,
                FontSize = 13,
                Foreground = LookResources.Brush("Muted"),
                VerticalAlignment = VerticalAlignment.Center
            };
            var num = new TextBlock {
                Text = value,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                FontFamily = LookResources.Font("MonoFont"),
                Foreground = LookResources.Brush("Text"),
                TextAlignment = TextAlignment.Right
            };
            AutomationProperties.SetAutomationId(num, $"{idPrefix}.{label}");
            var row = new DockPanel { Margin = new(0, 2, 0, 2) };
            // The value docks first, on the right, so the label fills what is left and values line
            // up at the right edge.
            DockPanel.SetDock(num, Dock.Right);
            row.Children.Add(num);
            row.Children.Add(key);
            _lines.Children.Add(row);
        }
    }
}
