using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
///     The find line and its behaviour against a list — typed keys go to the
///     <see cref="ListFind"/>, and in narrow mode the list moves to the first match.
///     One because the list pages type-to-find the same way: one
///     keyboard test is one behaviour, not several.
///     The line's feedback: the search text, a red not-found note, and the row count
///     text when there is one.
/// </summary>
public static class FindLine {
    /// <summary>
    ///     Wires finding onto <paramref name="list"/> over the fields
    ///     <paramref name="name"/> gives; returns the find line to host below the list.
    /// </summary>
    public static FrameworkElement Attach(Selector list, ListFind find, Func<object, string> name) {
        // True while the list is moved by a find, so the resulting SelectionChanged does not clear
        // the find text.
        bool seeking = false;

        // Keys that the find consumes are marked handled before the list sees them, so they do not
        // move the list's own cursor.
        list.PreviewKeyDown += (_, e) => {
            if (KeyMap.From(e) is { } key && find.Type(key)) {
                e.Handled = true;
                Seek(list);
            }
        };
        list.PreviewTextInput += (_, e) => {
            if (KeyMap.Typed(e) is { } key && find.Type(key)) {
                e.Handled = true;
                Seek(list);
            }
        };
        list.SelectionChanged += (_, _) => {
            // A selection change from outside a seek, such as a click, ends a narrow-mode find.
            if (!seeking && find.Mode == FindMode.Filter) {
                find.Clear(); // a click along the way isn't a find
            }
        };

        return Line(find);

        // Moves the list only in narrow mode; other modes leave the cursor where it is.
        void Seek(Selector list) {
            if (find.Mode != FindMode.Filter) {
                return;
            }

            // The names are rebuilt from the items on every key, so a list whose items change
            // needs no re-attach.
            var fields = list.Items.Cast<object>().Select(name).ToList();
            var at = find.Seek(fields, list.SelectedIndex);
            // A negative index means no match; a match on the current row needs no move.
            if (at < 0 || at == list.SelectedIndex) {
                return;
            }

            // The flag is reset in finally so that a throw in Highlight cannot leave later clicks
            // ignored.
            seeking = true;
            try {
                Highlight(list, at);
            } finally {
                seeking = false;
            }
        }
    }

    /// <summary>
    ///     Highlights row <paramref name="at"/> — selects it, scrolls it into view, and
    ///     moves focus onto it if the list had the keyboard focus.
    /// </summary>
    private static void Highlight(Selector list, int at) {
        // Captured before the selection moves, because changing the selection can shift focus.
        var focused = list.IsKeyboardFocusWithin;
        list.SelectedIndex = at;
        var row = list.Items[at];
        switch (list) {
            case ListBox box:
                box.ScrollIntoView(row);
                break;
            case DataGrid grid:
                grid.ScrollIntoView(row);
                break;
        }

        // A DataGrid scrolled its row into view above and keeps its own focus.
        if (!focused || list is DataGrid) {
            return;
        }

        list.UpdateLayout(); // a cleared selection leaves the row's container stale
        // The container can be null when the row is virtualised and not yet generated; the focus
        // is then skipped.
        if (list.ItemContainerGenerator.ContainerFromIndex(at) is UIElement container) {
            container.Focus();
        }
    }

    /// <summary>The find line's markup alone: prompt, then the search text.</summary>
    public static FrameworkElement Line(ListFind find) {
        var prompt = new TextBlock {
            Text = find.Prompt,
            FontSize = 13,
            Foreground = LookResources.Brush("Muted"),
            VerticalAlignment = VerticalAlignment.Center
        };
        var text = new TextBlock {
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = LookResources.Brush("Text"),
            Margin = new(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        text.SetBinding(TextBlock.TextProperty, Ui.Bind(nameof(ListFind.Text), find, System.Windows.Data.BindingMode.OneWay));
        AutomationProperties.SetAutomationId(text, "FindText");
        var missing = new TextBlock {
            Text = "no match",
            FontSize = 12,
            Foreground = LookResources.Brush("Error"),
            Margin = new(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetAutomationId(missing, "FindNotFound");
        // NotFound shows or hides the red note; it starts collapsed, whatever NotFound is when the
        // line is built.
        find.PropertyChanged += (_, e) => {
            if (e.PropertyName == nameof(ListFind.NotFound)) {
                missing.Visibility = find.NotFound ? Visibility.Visible : Visibility.Collapsed;
            }
        };
        var count = new TextBlock {
            FontSize = 12,
            Foreground = LookResources.Brush("Muted"),
            Margin = new(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        count.SetBinding(TextBlock.TextProperty, Ui.Bind(nameof(ListFind.CountText), find, System.Windows.Data.BindingMode.OneWay));
        AutomationProperties.SetAutomationId(count, "FindCount");
        // Set once here for the current value, then kept in step by the handler below; an empty
        // count text takes no room.
        count.Visibility = find.CountText == "" ? Visibility.Collapsed : Visibility.Visible;
        find.PropertyChanged += (_, e) => {
            if (e.PropertyName == nameof(ListFind.CountText)) {
                count.Visibility = find.CountText == "" ? Visibility.Collapsed : Visibility.Visible;
            }
        };

        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(count, Dock.Right);
        row.Children.Add(count);
        row.Children.Add(new StackPanel {
            Orientation = Orientation.Horizontal,
            Children = { prompt, text, missing }
        });
        var line = new Border {
            BorderBrush = LookResources.Brush("GridLine"),
            BorderThickness = new(0, 1, 0, 0),
            Padding = new(6, 3, 6, 3),
            Child = row
        };
        AutomationProperties.SetAutomationId(prompt, "FindPrompt");

        return line;
    }
}
