using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Controls = System.Windows.Controls;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;
/// <summary>
/// What the book screens share: the key help line at the foot, the
/// right-aligned amount column, and the grid keeping up with the view
/// model's cursor.
/// </summary>
internal static class BookUi
{
    public static TextBlock Foot(IReadOnlyList<BookKey> keys)
    {
        var line = new TextBlock
        {
            Text = BookKeys.HelpLine(keys), FontFamily = Ui.Mono,
            FontSize = 12, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White, Background = Ui.Header,
            Padding = new Thickness(6, 3, 6, 3), TextWrapping = TextWrapping.Wrap,
            Name = "HelpLine",
        };
        DockPanel.SetDock(line, Dock.Bottom);
        return line;
    }

    /// <summary>
    /// Shift+/ arrives as <c>?</c> only in the text pipeline; while
    /// <paramref name="when"/> allows, the character is taken and
    /// <paramref name="act"/> runs instead.
    /// </summary>
    public static void OnQuestion(UIElement root, Func<bool> when, Func<Task> act)
        => root.PreviewTextInput += async (_, e) =>
        {
            // Ignored unless it is exactly one question mark and the condition holds; otherwise
            // the character reaches the focused box.
            if (e.Text != "?" || !when())
                return;
            // Marked handled before awaiting, so the question mark never lands in the text box.
            e.Handled = true;
            await act();
        };

    /// <summary>
    /// Built on first use and then shared by every amount column.
    /// </summary>
    private static Style? _right;
    private static Style? _rightHeader;
    public static Style Right => _right ??= MakeRight();
    /// <summary>The amount header stands up with its cells; the name column reads left as it always did.</summary>
    public static Style RightHeader => _rightHeader ??= MakeRightHeader();

    private static Style MakeRight()
    {
        var style = new Style(typeof(TextBlock));
        // Right-aligned and monospaced, so a column of amounts lines up down the page.
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, Ui.Mono));
        return style;
    }

    // Inheriting the app header keeps the theme's padding, borders and brushes and
    // changes only the anchoring; building a bare Style over it would strip the
    // chrome the rest of the grids keep.
    private static Style MakeRightHeader()
    {
        // Null when there is no application or no header style; the new style then has no base.
        var baseline = Application.Current?.TryFindResource(typeof(DataGridColumnHeader)) as Style;
        var style = new Style(typeof(DataGridColumnHeader), baseline);
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,
            HorizontalAlignment.Right));
        return style;
    }

    /// <summary>An amount column bound one way to <paramref name="path"/>, monospaced and right-aligned.</summary>
    public static DataGridTextColumn Money(string header, string path, double width = 140) => new()
    {
        Header = header,
        Binding = new Binding(path) { Mode = BindingMode.OneWay },
        Width = new DataGridLength(width),
        ElementStyle = Right,
        HeaderStyle = RightHeader,
    };

    /// <summary>Keeps <paramref name="grid"/>'s selection and scroll on whichever row the view model's cursor is on.</summary>
    public static void Follow(Controls.DataGrid grid, INotifyPropertyChanged vm, string property, Func<int> index)
        => vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != property)
                return;
            // If the index is out of range the grid ends up with nothing selected, and scrolling
            // is skipped.
            grid.SelectedIndex = index();
            if (grid.SelectedItem is not null)
                grid.ScrollIntoView(grid.SelectedItem);
        };
}
