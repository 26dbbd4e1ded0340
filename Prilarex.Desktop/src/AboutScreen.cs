using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// About Melrotro Prilarex: the build's own text, then Melrotro on WhatsApp, where the owner links the
/// number (<see cref="AboutWhatsAppViewModel"/>).
/// </summary>
public sealed class AboutScreen : Screen
{
    private readonly AboutWhatsAppViewModel _vm;
    private readonly ShellWindow _win;

    // White round the code, its quiet zone, so a phone reads it on any theme.
    private readonly Border _qr = new()
    {
        Background = Brushes.White, Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 8),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Visibility = Visibility.Collapsed,
    };

    public AboutScreen(ShellWindow win, AppServices app, Session s)
    {
        Table = ScreenKeys.Info;
        _win = win;
        // The program's own sign-in, as the Connect screen gets its sign-in.
        var vm = _vm = new AboutWhatsAppViewModel(app, s, new MelrotroBrowserSignIn(), new MelrotroWhatsAppApi());
        DataContext = vm;

        var body = new StackPanel { Margin = new Thickness(14), MaxWidth = 800, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        body.Children.Add(Ui.Text(AboutText.Title, 18, true, Ui.Header));
        body.Children.Add(new TextBlock { Text = AboutText.Body, TextWrapping = TextWrapping.Wrap, FontSize = 14 });

        var heading = Ui.Text(AboutWhatsAppViewModel.Heading, 16, true, Ui.Header);
        heading.Margin = new Thickness(2, 20, 2, 4);
        body.Children.Add(heading);
        body.Children.Add(Wrapped(Ui.Bound(nameof(AboutWhatsAppViewModel.State), 14, true)));
        body.Children.Add(Wrapped(Ui.Bound(nameof(AboutWhatsAppViewModel.SyncLine), 13)));
        // Only someone who may link sees the button; the view model refuses anyone else too.
        if (vm.CanLink)
            body.Children.Add(Ui.Left(Ui.Btn(AboutWhatsAppViewModel.LinkCaption + " (F2)", async () => await LinkAsync(), primary: true)));
        var words = Wrapped(Ui.Bound(nameof(AboutWhatsAppViewModel.Words), 14, true));
        words.Foreground = Ui.Header;
        body.Children.Add(words);
        body.Children.Add(_qr);
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // The code is drawn afresh for each link, and goes with it: five pixels a module, the
        // matrix's four quiet-zone modules dropped, as the border's white stands for them.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AboutWhatsAppViewModel.QrLink))
            {
                _qr.Child = vm.QrLink is { } link ? Hardware.WindowsReceiptPrinter.QrImage(link, 5, margin: 4) : null;
                _qr.Visibility = _qr.Child is null ? Visibility.Collapsed : Visibility.Visible;
            }
        };

        // F2 is Link WhatsApp here, as Connect to Melrotro's words say; with a key handler Esc is its to close.
        Keys = async k =>
        {
            if (k.Key == K.Esc) { Close(); return true; }
            if (k.Key != K.F2 || !vm.CanLink) return false;
            await LinkAsync();
            return true;
        };

        Loaded += async (_, _) => await vm.LoadAsync();
        // Leaving the screen stops a linking in progress and hides the QR.
        Unloaded += (_, _) => vm.Drop();
    }

    // Connect to Melrotro opens when the shop must be connected (again) first.
    private async Task LinkAsync()
    {
        if (await _vm.LinkAsync()) _win.Go("connect");
    }

    private static TextBlock Wrapped(TextBlock t)
    {
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Thickness(2, 4, 2, 4);
        return t;
    }
}
