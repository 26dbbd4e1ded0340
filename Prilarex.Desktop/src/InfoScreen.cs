using System.Windows.Controls;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>A screen that only shows text: a title over a block of already gathered lines, such as
/// a help list or the About box.</summary>
public sealed class InfoScreen : Screen
{
    public InfoScreen(string title, string text)
    {
        // Uses the info key table and list behaviour, so the text is read-only and navigated like
        // a list.
        Table = ScreenKeys.Info; IsList = true;
        // MaxWidth keeps long help lines wrapping at a readable width instead of spanning the
        // window.
        Content = new StackPanel { Margin = new System.Windows.Thickness(14), MaxWidth = 800,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Children = { Ui.Text(title, 18, true, Ui.Header), new TextBlock { Text = text, TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 14 } } };
    }
}
