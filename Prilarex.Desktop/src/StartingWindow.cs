using System.Windows;
using System.Windows.Controls;

namespace Prilarex.Desktop;

/// <summary>
/// The first window the shop sees. Opening a shop (preparing its data and upgrading it)
/// can take a while on a slow machine, and Windows flags a window that takes longer
/// than 5 seconds to appear as "not responding".
/// This one appears while the shop is opening and says what is happening.
/// </summary>
sealed class StartingWindow : Window
{
    public StartingWindow()
    {
        Title = "Melrotro Prilarex — opening the shop";
        Width = 460;
        // The width is fixed and the height follows the wrapped note.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        // Shown on the taskbar and kept on top, so a shop that tries to start the app again can
        // still find this window while the data opens.
        ShowInTaskbar = true;
        Topmost = true;
        var panel = new StackPanel { Margin = new(20) };
        panel.Children.Add(Ui.Text("Melrotro Prilarex is opening the shop…", 18, true, Ui.Header));
        var note = Ui.Text("Please wait — do not start Melrotro Prilarex again. If Melrotro Prilarex was just updated, it first makes a safety copy of the shop data and updates it; with many items this can take up to a minute.", 13, false, null);
        note.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(note);
        panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 8, Margin = new(0, 12, 0, 0) });
        Content = panel;
        Ui.FitScreen(this, scroll: true);
    }
}
