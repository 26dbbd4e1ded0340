/*
 * Builds a scrollable list of every key and its action from a KeyTable, headed by the table's
 * title. For the home or global table it adds a note that these keys work from any screen,
 * followed by the menu-letter lines. For any other table it notes that the main screen's hot keys
 * still apply unless the screen uses the key itself.
 */
using System.Windows;
using System.Windows.Controls;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

// ⦅ F1 ⦆ keys for a screen; for the main screen also the menu letters.
public sealed class KeysScreen : Screen
{
    public KeysScreen(KeyTable keys)
    {
        // The screen's own key table is ScreenKeys.Keys, not the table it is listing.
        Table = ScreenKeys.Keys;
        IsList = true;
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(Ui.Text("KEYS: " + keys.Title, 18, true, Ui.Header));
        foreach (var h in keys.All)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = h.Keys, Width = 240, FontWeight = FontWeights.Bold, FontSize = 14 });
            row.Children.Add(Ui.Text(h.Action, 14));
            panel.Children.Add(row);
        }
        // Tables are matched by title, not by instance.
        var global = keys.Title == ScreenKeys.Home.Title || keys.Title == ScreenKeys.Global.Title;
        panel.Children.Add(Ui.Text(
            global
                ? "These hot keys work from any screen (F1 on the main screen only); a key the screen uses itself stays with the screen. Inside a bill, Ctrl+F1 lists the bill's keys."
                : "The main screen's hot keys (Alt+N, Alt+M, Ctrl+I …) work here too, unless this screen uses the key itself.",
            13, false, Ui.Muted));
        if (global)
            foreach (var line in MenuLetters.ByArrows())
                panel.Children.Add(Ui.Text(line, 13, false, Ui.Muted));
        Content = new ScrollViewer { Content = panel };
    }
}
