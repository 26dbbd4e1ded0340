using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// The main window: the menu bar, the licence band, the open screen with its context panel,
/// the key bar and the status strip. What to open, who may open it and what the bands say is
/// <see cref="ShellViewModel"/>'s; this window turns a target into the screen that serves it
/// and keeps the stack of screens shown over the home screen.
/// </summary>
public sealed class ShellWindow : Window
{
    /// <summary>The shown main window, the one <see cref="Saved"/> reports to.</summary>
    private static ShellWindow? _shown;

    private readonly AppServices _app;
    private readonly Menu _menu = new() { FontSize = 14 };
    private readonly ContentControl _host = new() { Focusable = false };
    private readonly ContentControl _context = new() { Focusable = false, Width = 280, Visibility = Visibility.Collapsed };
    private readonly ContentControl _keyBar = new() { Focusable = false };
    private readonly TextBlock _clock = Ui.Text("", 12, false, Ui.OnHeader);
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMinutes(1) };

    /// <summary>The screens shown over home, the last one on top; home itself is never in it.</summary>
    private readonly List<(Screen Screen, IReadOnlyList<KeyHint> Hints, string? Target)> _stack = [];
    private HomeScreen? _home;

    /// <summary>Set once the sign-out at closing has run, so the second Close goes through.</summary>
    private bool _signedOut;

    public ShellViewModel Vm { get; }

    public ShellWindow(AppServices app)
    {
        _app = app;
        Vm = new ShellViewModel(app);
        DataContext = Vm;
        Title = FrameText.Product;
        Width = 1280; Height = 800;
        WindowState = WindowState.Maximized;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.Paper;
        Vm.ScreenRequested += Open;
        // The devices read App.Policy at each use, so a policy the shell reloads reaches them too.
        Vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.Policy)) App.Policy = Vm.Policy;
            // The captions on screen follow the Hindi switch (the counter's choice, else the policy).
            else if (e.PropertyName == nameof(ShellViewModel.HindiCaptions)) Bilingual.On = Vm.HindiCaptions;
        };
        // GST rate changes wait while an entry is open, so the rates under it do not change.
        Vm.EntryOpen = () => _stack.Any(x => x.Screen is BillingScreen or TouchScreen or PurchaseScreen or ChallanScreen
            or ReturnScreen or PurchaseReturnScreen or VoucherScreen or SingleEntryScreen or GstVoucherScreen);

        var layout = new DockPanel();
        DockPanel.SetDock(_menu, Dock.Top);
        layout.Children.Add(_menu);
        var bands = Bands();
        DockPanel.SetDock(bands, Dock.Top);
        layout.Children.Add(bands);
        var strip = StatusStrip();
        DockPanel.SetDock(strip, Dock.Bottom);
        layout.Children.Add(strip);
        DockPanel.SetDock(_keyBar, Dock.Bottom);
        layout.Children.Add(_keyBar);
        DockPanel.SetDock(_context, Dock.Right);
        layout.Children.Add(_context);
        layout.Children.Add(_host);
        Content = layout;

        // Tunnelling runs before the screen's own handler, so a global key is taken here only when
        // ShellViewModel.GlobalKey says the open screen does not answer it itself.
        PreviewKeyDown += (_, e) =>
        {
            if (KeyMap.From(e) is not { } k) return;
            var top = Top;
            var target = ShellViewModel.GlobalKey(k, top is HomeScreen, top is HomeScreen ? null : top?.Table);
            if (target is null) return;
            e.Handled = true;
            Go(target);
        };
        // Esc that home leaves unanswered asks before the app closes.
        KeyDown += (_, e) =>
        {
            if (Top is HomeScreen && KeyMap.From(e) is { Key: K.Esc } && !e.Handled)
            {
                e.Handled = true;
                if (new QuitWindow { Owner = this }.ShowDialog() == true) Close();
            }
        };
        _tick.Tick += async (_, _) => await RefreshAsync();
        Activated += (_, _) => _shown = this;
        Closing += async (_, e) =>
        {
            // The session is ended before the window goes, so the sign-out is recorded; the second
            // Close, after it, passes.
            if (_signedOut || Vm.Session is not { } s) return;
            e.Cancel = true;
            _signedOut = true;
            _tick.Stop();
            try { await _app.SignOutAsync(s); }
            catch (Exception ex) { App.Log("Sign-out at closing failed: " + ex.Message); }
            // Queued, since a sign-out that finished at once is still inside this Closing, where
            // Close may not be called.
            Dispatcher.BeginInvoke(new Action(Close));
        };
        // The app ends with its main window (App.xaml asks for an explicit shutdown, since the
        // sign-in windows close before this one opens).
        Closed += (_, _) => { if (_shown == this) _shown = null; Application.Current.Shutdown(); };
    }

    /// <summary>Signs the session in: the shop, the policy, the bands, the menus, and the home screen.</summary>
    public async Task StartAsync(Session session)
    {
        await Vm.SignedInAsync(session);
        App.Policy = Vm.Policy;
        Bilingual.On = Vm.HindiCaptions;
        _signedOut = false;
        _shown = this;
        BuildMenus();
        Home();
        ShowClock();
        _tick.Start();
    }

    /// <summary>Opens a target for the signed-in person, the same way the menu does.</summary>
    public void Go(string screen, object? arg = null)
    {
        // An open bill with items is never covered by another bill.
        if (ShellViewModel.OpenEntryBlocks(screen, SaleOpen, PurchaseOpen) is { } blocked)
        {
            Vm.Message = blocked;
            return;
        }
        // The view model refuses what the role may not open; otherwise it raises ScreenRequested,
        // which lands in Open.
        Vm.Go(screen, arg);
    }

    /// <summary>Shows a screen over the open one; closing it comes back to the one below.</summary>
    public void Push(Screen screen, IReadOnlyList<KeyHint>? hints = null) => Push(screen, hints, null);

    /// <summary>The keys of a screen, listed over it.</summary>
    public void ShowKeys(KeyTable t) => Push(new KeysScreen(t), ScreenKeys.Keys.Hints, "keys");

    /// <summary>A saved sale bill, opened for a change.</summary>
    public void ModifyBill(Guid docId) => Push(new BillingScreen(this, Vm, false, docId), ScreenKeys.SaleBill.Hints, "sale");

    /// <summary>A saved purchase bill, opened for a change.</summary>
    public void ModifyPurchase(Guid docId) =>
        Push(new PurchaseScreen(this, _app, Vm.Session!, Vm.Policy.EnableBatches, docId), ScreenKeys.Purchase.Hints, "purchase");

    /// <summary>A new purchase bill for the supplier's bill the import named.</summary>
    public void OpenSupplierBill(string supplierBill) =>
        Push(new PurchaseScreen(this, _app, Vm.Session!, Vm.Policy.EnableBatches, null, supplierBill), ScreenKeys.Purchase.Hints, "purchase");

    /// <summary>The chosen challans as one new sale bill; the reason it cannot, else null.</summary>
    public async Task<string?> BillChallansAsync(IReadOnlyList<Guid> challanIds)
    {
        if (Vm.Refusal("sale") is { } refused) return refused;
        if (ShellViewModel.OpenEntryBlocks("sale", SaleOpen, PurchaseOpen) is { } blocked) return blocked;
        var bill = new BillingScreen(this, Vm);
        try { await bill.Vm.LoadChallansAsync(challanIds); }
        catch (PrilarexException e) { return e.Message; }
        Push(bill, ScreenKeys.SaleBill.Hints, "sale");
        return null;
    }

    /// <summary>What a screen reports after saving, on the status strip of the main window.</summary>
    public static void Saved(string text)
    {
        if (_shown is not { } shell) return;
        // Printing reports from a worker thread; the strip is the window's.
        if (!shell.Dispatcher.CheckAccess()) { shell.Dispatcher.BeginInvoke(() => Saved(text)); return; }
        shell.Vm.Message = text;
    }

    private Screen? Top => _stack.Count > 0 ? _stack[^1].Screen : _home;

    private bool SaleOpen => _stack.Any(x => x.Screen is BillingScreen { Vm.Lines.Count: > 0 } or TouchScreen { Vm.Lines.Count: > 0 });

    private bool PurchaseOpen => _stack.Any(x => x.Screen is PurchaseScreen { Vm.Lines.Count: > 0 });

    /// <summary>What the view model asked for: an action, or the screen that serves the target.</summary>
    private void Open(string target, object? arg)
    {
        switch (target)
        {
            case "home": Home(); return;
            case "exit": Close(); return;
            case "logout": _ = ChangeUserAsync(); return;
            case "keys": ShowKeys(Top is HomeScreen ? Vm.HomeKeys : Vm.GlobalKeys); return;
            case "calculator": CalculatorWindow.Open(this); return;
            case "language":
                // The captions on screen redraw themselves when HindiCaptions changes (Bilingual.On).
                Vm.Message = Vm.SwitchHindi();
                return;
            case "mypin":
                // A stronger passphrase gives a new session, which unlocks what a weak one kept shut.
                if (Vm.Session is { } me && new ChangeSecretWindow(_app, me) { Owner = this } is var change
                    && change.ShowDialog() == true && change.Session is { } stronger)
                {
                    Vm.Session = stronger;
                    BuildMenus();
                    if (_stack.Count == 0) Home();
                }
                return;
        }
        if (ScreenTargets.Make(this, target, arg) is not { } made)
        {
            Vm.Message = $"{FrameText.ScreenTitle(target) ?? target}: not in this version of Melrotro Prilarex.";
            App.Log("Shell: no screen serves the target " + target);
            return;
        }
        // Lists are replaced; overlays and actions open over them.
        if (ShellViewModel.ReplacesLists(target)) Clear();
        Push(made.Screen, made.Hints, target);
    }

    private void Push(Screen screen, IReadOnlyList<KeyHint>? hints, string? target)
    {
        _stack.Add((screen, hints ?? screen.Table?.Hints ?? [], target));
        screen.Closed += () => Pop(screen);
        Show(screen);
    }

    /// <summary>Takes a closed screen off the stack, wherever it is, and shows what is then on top.</summary>
    private void Pop(Screen screen)
    {
        var at = _stack.FindIndex(x => x.Screen == screen);
        if (at < 0) return;
        var wasTop = at == _stack.Count - 1;
        _stack.RemoveAt(at);
        if (!wasTop) return;
        // Back on home it is built again, so its quick list starts on the entry last opened.
        if (_stack.Count == 0) Home();
        else Show(_stack[^1].Screen);
    }

    /// <summary>Drops every screen over home.</summary>
    private void Clear() => _stack.Clear();

    /// <summary>Home, with nothing over it; built again so it shows the current role and language.</summary>
    private void Home()
    {
        Clear();
        _home = new HomeScreen(Vm);
        Vm.Screen = "home";
        Show(_home);
    }

    private void Show(Screen screen)
    {
        _host.Content = screen;
        var hints = _stack.Count > 0 && _stack[^1].Screen == screen ? _stack[^1].Hints : Vm.HomeKeys.Hints;
        _keyBar.Content = Ui.KeyBar(hints);
        _context.Content = screen.Context;
        _context.Visibility = screen.Context is null ? Visibility.Collapsed : Visibility.Visible;
        var target = _stack.Count > 0 && _stack[^1].Screen == screen ? _stack[^1].Target : "home";
        var caption = screen.Title != "" ? screen.Title : FrameText.ScreenTitle(target) ?? "";
        Title = CompanyListViewModel.WithYear(FrameText.Title(Vm.Store?.Name ?? "", screen is HomeScreen ? "" : caption), _app.WorkingYear);
        // Both wait for the layout, so the screen's controls exist when the focus lands; OnShown
        // comes second, so a screen that places its own caret there has the last word.
        Dispatcher.BeginInvoke(new Action(() => { screen.FocusDefault(); screen.OnShown(); }), DispatcherPriority.Loaded);
    }

    /// <summary>The menu bar from <see cref="ShellViewModel.Menus"/>, each heading and entry with its letter.</summary>
    private void BuildMenus()
    {
        _menu.Items.Clear();
        var letters = MenuLetters.Bar();
        for (var m = 0; m < ShellViewModel.Menus.Count; m++)
        {
            var group = ShellViewModel.Menus[m];
            var heading = new MenuItem { Header = Caption(MenuLetters.Header(group.Name, letters[m]), group.Name, CaptionSlot.MenuBar) };
            var inside = MenuLetters.DropDown(group);
            for (var i = 0; i < group.Items.Count; i++)
            {
                var entry = group.Items[i];
                var item = new MenuItem
                {
                    Header = Caption(MenuLetters.Header(entry.Label, inside[i]), entry.Label, CaptionSlot.MenuEntry),
                    InputGestureText = entry.HotKey,
                    // Greyed as on home: the role's entries only.
                    IsEnabled = Vm.Can(entry),
                    Tag = entry,
                };
                item.Click += (_, _) => Go(entry.Screen);
                heading.Items.Add(item);
            }
            _menu.Items.Add(heading);
        }
    }

    /// <summary>A menu caption: the English with its access key, then its Hindi beside it while the Hindi is on.</summary>
    private static StackPanel Caption(string marked, string english, CaptionSlot slot) => new()
    {
        Orientation = Orientation.Horizontal,
        Children = { new AccessText { Text = marked }, new HindiLine(english, slot, "  ") },
    };

    /// <summary>The licence band and the update notice, each shown only while it has something to say.</summary>
    private UIElement Bands()
    {
        var licence = Ui.Bound(nameof(ShellViewModel.LicenceBand), 13, true);
        licence.Foreground = System.Windows.Media.Brushes.White;
        licence.TextWrapping = TextWrapping.Wrap;
        // Its words are set with the band's visibility: LicenceAction holds only the act's id.
        var action = Ui.Text("", 12);
        action.Foreground = System.Windows.Media.Brushes.White;
        action.TextWrapping = TextWrapping.Wrap;
        var distributor = Ui.Bound(nameof(ShellViewModel.DistributorLine), 12);
        distributor.Foreground = System.Windows.Media.Brushes.White;
        var band = new Border
        {
            Background = Ui.WarnBrush, Padding = new Thickness(8, 3, 8, 3), Cursor = Cursors.Hand,
            Child = new StackPanel { Children = { licence, action, distributor } },
        };
        // A click on the band does what the licence asks; with nothing asked, it opens the licence screen.
        band.MouseLeftButtonUp += async (_, _) => await LicenceActAsync();
        var update = Ui.Bound(nameof(ShellViewModel.UpdateText), 13, true);
        var notes = new Hyperlink(new Run(UpdateNotice.NotesLink));
        notes.Click += (_, _) =>
        {
            if (Vm.UpdateNotesUrl is { } url) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        };
        var notesLine = new TextBlock { Margin = new Thickness(8, 2, 8, 2), Inlines = { notes } };
        var updateRow = new WrapPanel { Background = LookResources.Brush("PanelBody"), Children = { update, notesLine } };
        void Visible()
        {
            band.Visibility = Vm.LicenceBand is null ? Visibility.Collapsed : Visibility.Visible;
            action.Visibility = Vm.LicenceAction is null ? Visibility.Collapsed : Visibility.Visible;
            action.Text = LicenceWords.ActionLine(Vm.LicenceAction, Vm.LicenceKeyToo) ?? "";
            distributor.Visibility = Vm.DistributorLine is null ? Visibility.Collapsed : Visibility.Visible;
            updateRow.Visibility = Vm.UpdateText == "" ? Visibility.Collapsed : Visibility.Visible;
            notesLine.Visibility = Vm.UpdateNotesUrl is null ? Visibility.Collapsed : Visibility.Visible;
        }
        Vm.PropertyChanged += (_, _) => Visible();
        Visible();
        return new StackPanel { Children = { band, updateRow } };
    }

    /// <summary>The licence band's click: "key" opens the licence key window, "connect" the support screen where
    /// the shop connects, offering the key too where <see cref="ShellViewModel.LicenceKeyToo"/> holds. The band is
    /// refreshed once the key window closes, so an activated key shows at once.</summary>
    private async Task LicenceActAsync()
    {
        switch (Vm.LicenceAction)
        {
            case "key":
                break;
            case "connect" when Vm.LicenceKeyToo:
                // Connecting brings the licence; a key serves as well while it is missing or running out.
                var choice = ChoiceDialog.Ask(this, Vm.LicenceBand ?? "", "Connect in Support", "Enter the licence key");
                if (choice == 1) Go("support");
                if (choice != 2) return;
                break;
            case "connect":
                Go("support");
                return;
            default:
                Go("licence-info");
                return;
        }
        new LicenceLinkWindow(_app) { Owner = this }.ShowDialog();
        await RefreshAsync();
    }

    /// <summary>The status strip: the message line over the user, sync, backup, server, clock and install items.</summary>
    private UIElement StatusStrip()
    {
        var message = Ui.Bound(StatusItems.Message, 14, true);
        message.Foreground = Ui.Header;
        message.TextWrapping = TextWrapping.Wrap;
        message.Margin = new Thickness(8, 2, 8, 2);
        var items = new WrapPanel { Background = Ui.Header };
        foreach (var path in new[] { StatusItems.User, StatusItems.Sync, StatusItems.Backup, StatusItems.Server, StatusItems.Clock, StatusItems.Install })
        {
            var item = Ui.Bound(path, 12);
            item.Foreground = Ui.OnHeader;
            item.Margin = new Thickness(8, 2, 12, 2);
            items.Children.Add(item);
        }
        items.Children.Add(_clock);
        return new StackPanel { Children = { message, items } };
    }

    private void ShowClock()
    {
        var now = FrameText.Now(_app.Clock, _app.TimeZone);
        _clock.Text = FrameText.BandDate(now) + "  " + FrameText.BandTime(now);
    }

    /// <summary>The minute tick: the clock and the bands.</summary>
    private async Task RefreshAsync()
    {
        ShowClock();
        try
        {
            await Vm.RefreshStatusAsync();
            // A counter reads its status from the server, so a refresh that got through means the
            // server is reachable.
            if (_app.IsRemote) Vm.ServerReachable(true);
        }
        catch (HttpRequestException) when (_app.IsRemote) { Vm.ServerReachable(false); }
        catch (Exception e) { App.Log("Shell: the status refresh failed: " + e.Message); }
    }

    /// <summary>Change user: the session ends, the sign-in asks again, and the shell starts over for whoever signs in.</summary>
    private async Task ChangeUserAsync()
    {
        _tick.Stop();
        if (Vm.Session is { } old) await _app.SignOutAsync(old);
        Clear();
        var login = new LoginWindow(_app) { Owner = this };
        var next = login.ShowDialog() == true ? login.Session : null;
        if (next is null)
        {
            // Nobody signed in again: the window closes with no session left to end.
            _signedOut = true;
            Close();
            return;
        }
        await StartAsync(ChangeSecretWindow.IfRequired(_app, next));
    }

    /// <summary>The policy after Control Room saved it: the counter's own settings stay on top.</summary>
    internal async void PolicySaved()
    {
        var shell = await _app.Queries.ShellAsync();
        Vm.Policy = _app.Counter.Apply(shell.Policy);
    }

    /// <summary>The shop after its details were saved: the title and home show the new name.</summary>
    internal async void StoreSaved()
    {
        var (store, _) = await _app.Setup.ContextAsync();
        Vm.Store = store;
        PolicySaved();
    }
}
