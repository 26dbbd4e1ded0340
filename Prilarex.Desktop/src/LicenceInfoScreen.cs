/*
 * Builds a read-only licence panel whose contents only appear after loading. On each Loaded event
 * it awaits the view model's LoadAsync, then rebuilds the body stack with an optional error line,
 * a label and value form and an optional distributor line, in that order. The header and the
 * scroll viewer are built once in the constructor. Esc closes the screen.
 */
using System.Windows;
using System.Windows.Controls;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>Licence and cloud signing-in check — RDD 13.2. Read only: what this computer holds, Prilarex Cloud's answer at the last check and why this computer is within that answer. It changes nothing; the Add Licence box and the cloud sign-in are where the text is keyed.</summary>
public sealed class LicenceInfoScreen : Screen
{
    public LicenceInfoScreen(AppServices app, Prilarex.Data.Session s)
    {
        LicenceInfoViewModel vm = new LicenceInfoViewModel(app, s);

        StackPanel panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 860, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        panel.Children.Add(Ui.Text("LICENCE INFORMATION", 18, true, Ui.Header));
        panel.Children.Add(new TextBlock
        {
            Text = "Read only. What this computer holds of the shop's licence, and what Prilarex Cloud said at the last check.",
            Foreground = Ui.Muted,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8)
        });
        StackPanel body = new StackPanel();
        panel.Children.Add(body);
        ScrollViewer scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;

        // Every key other than Esc returns false, so this screen handles no other key.
        Keys = k =>
        {
            if (k.Key == K.Esc) { Close(); return Task.FromResult(true); }
            return Task.FromResult(false);
        };

        Loaded += async (_, _) =>
        {
            await vm.LoadAsync();
            // Loaded can fire again when the screen is shown again, so clearing first keeps the
            // rows from being added twice.
            body.Children.Clear();
            // An error does not stop the form, so the error and the rows can show together.
            if (vm.Error != "")
            {
                body.Children.Add(new TextBlock { Text = vm.Error, Foreground = Ui.ErrorBrush, FontSize = 13, TextWrapping = TextWrapping.Wrap });
            }
            if (vm.Rows.Count > 0)
            {
                // No form is added when Rows is empty.
                body.Children.Add(Ui.Form((from r in vm.Rows select (r.Label, (UIElement)Value(r.Value))).ToArray()));
            }
            // This pattern matches only when DistributorLine is not null.
            if (vm.DistributorLine is { } d)
            {
                body.Children.Add(new TextBlock { Text = d, Foreground = Ui.Header, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 10, 0, 0) });
            }
        };
    }

    /// <summary>
    /// Long values wrap at 600 wide, which keeps them inside the panel's 860 maximum width.
    /// </summary>
    private static TextBlock Value(string text)
    {
        TextBlock value = Ui.Text(text, 13, false, null);
        value.TextWrapping = TextWrapping.Wrap;
        value.MaxWidth = 600;
        value.Margin = new Thickness(2);
        return value;
    }
}
