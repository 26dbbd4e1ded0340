/*
 * Builds the desktop app's screens and dialogs in code, with no XAML: a base Screen control that
 * routes keys to a pluggable async handler, the brand header, and the modal windows for sign-in,
 * changing the passphrase, pairing or moving to the server, and typing a backup recovery key. Each
 * dialog is laid out with the Ui helpers, and the sign-in and passphrase windows bind to a view
 * model set as DataContext. A dialog reports back through DialogResult and a property (Session,
 * Result or the returned string) that the caller reads after ShowDialog returns.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Web;
using Microsoft.Win32;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Remote;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>A screen shown inside the shell window. Keys flow through Keys;
/// without a handler, Escape closes the screen.</summary>
public class Screen : UserControl
{
    /// <summary>
    /// Close only raises this event; whoever subscribes has to take the screen away.
    /// </summary>
    public event Action? Closed;
    /// <summary>
    /// The handler returns true when it consumed the key; that answer decides whether WPF passes
    /// the key on to the focused child.
    /// </summary>
    public Func<KeyInput, Task<bool>>? Keys { get; set; }
    /// <summary>
    /// Runs after the handler's task has finished, for both key-down and typed-text input.
    /// </summary>
    public Action<KeyInput>? AfterKey { get; set; }
    public KeyTable? Table { get; protected set; }
    public bool IsList { get; protected set; }
    public string Title { get; set; } = "";
    public ContextPanel? Context { get; set; }

    public Screen()
    {
        Focusable = true;
        Background = Ui.Paper;
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Contained);
        // PreviewKeyDown tunnels, so the screen sees keys before the focused child control does.
        PreviewKeyDown += async (_, e) =>
        {
            // The question-mark mapping is tried only when the table binds K.Question, so
            // otherwise '?' stays ordinary text input.
            var k = KeyMap.From(e) ?? (Table?.Has(K.Question) == true ? KeyMap.Question(e) : null);
            if (k is not { } key) return;
            // A key bound to "keys" opens the key list and never reaches the Keys handler.
            if (Table?.Find(key) == "keys")
            {
                e.Handled = true;
                ShowKeys();
                return;
            }
            if (Keys is not null)
            {
                var t = Keys(key);
                // WPF reads e.Handled when the handler first awaits, so the flag has to be set
                // before the await. A completed task's result decides; a pending task counts as
                // handled. Example: a handler returning Task.FromResult(false) leaves the key to
                // the child control.
                if (t.IsCompleted ? t.Result : true) e.Handled = true;   // caller opted in, or the key is done (no waiting)
                await t;
                AfterKey?.Invoke(key);
                return;
            }
            // Escape closes the screen only when no Keys handler is set; with a handler, Escape
            // goes to the handler like any other key.
            if (key.Key == K.Esc) { e.Handled = true; Close(); }
        };
        PreviewTextInput += async (_, e) =>
        {
            // Typed characters follow the same handled rule as key-down, but have no Escape
            // fallback.
            if (Keys is { } k && KeyMap.Typed(e) is { } key)
            {
                var t = k(key);
                if (t.IsCompleted ? t.Result : true) e.Handled = true;
                await t;
                AfterKey?.Invoke(key);
            }
        };
    }

    public void Close() => Closed?.Invoke();
    /// <summary>
    /// Does nothing when there is no table or when the hosting window is not a ShellWindow.
    /// </summary>
    public void ShowKeys() { if (Table is { } t && Window.GetWindow(this) is ShellWindow s) s.ShowKeys(t); }
    public virtual void OnShown() { }
    public virtual void FocusDefault() => Keyboard.Focus(this);
}

/// <summary>The Melrotro Prilarex mark: icon + wordmark, shown on the sign-in screen.</summary>
public static class Brand
{
    public const string Name = "Melrotro Prilarex";
    public static UIElement Header()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 6) };
        row.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Assets/prilarex.png")),
            Width = 44, Height = 44, Margin = new Thickness(0, 0, 10, 0) });
        row.Children.Add(Ui.Text(Name, 26, bold: true, Ui.Header));
        ((FrameworkElement)row.Children[1]).VerticalAlignment = VerticalAlignment.Center;
        return row;
    }
}

/// <summary>Pick who and where, then sign in. F1 opens the list of companies.</summary>
public sealed class LoginWindow : Window
{
    /// <summary>
    /// Stays null until SignInAsync returns a session, which also sets DialogResult to true.
    /// </summary>
    public Session? Session { get; private set; }
    public LoginWindow(AppServices app)
    {
        var vm = new LoginViewModel(app);
        DataContext = vm;
        Title = $"{Brand.Name} — Sign in";
        Width = 420; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/prilarex.png"));

        // Editable, so a user name that is not in vm.Users can still be typed; PropertyChanged
        // pushes Username on every keystroke.
        var user = Ui.NameItems(new ComboBox { IsEditable = true, ItemsSource = vm.Users,
            Width = 180, FontSize = 16 });
        user.SetBinding(ComboBox.TextProperty, new Binding("Username")
        { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        // The PIN reaches the view model through this callback, not through a binding.
        var pin = Ui.Pin(p => vm.Pin = p, width: 180);
        pin.FontSize = 16;
        var err = Ui.Bound("Error", 13, true);
        err.Foreground = Ui.ErrorBrush;
        err.TextWrapping = TextWrapping.Wrap;

        var form = new StackPanel { Margin = new Thickness(18) };
        form.Children.Add(Brand.Header());
        // With ChooseCompany the form asks for company, user and PIN; without it, only user and
        // PIN.
        if (vm.ChooseCompany)
        {
            form.Children.Add(Ui.Text(
                $"{Brand.Name} server {app.Server.BaseAddress.Host} — shop network, works without internet", 12,
                fg: Ui.Muted));
            var company = Ui.NameItems(new ComboBox { Width = 240, FontSize = 16, ItemsSource = vm.Companies,
                DisplayMemberPath = "Name" });
            company.SetBinding(Selector.SelectedItemProperty, new Binding("Company") { Mode = BindingMode.TwoWay });
            form.Children.Add(SecretCaption(Ui.Form(("Company", company), ("User", user), ("PIN", pin))));
        }
        else
        {
            form.Children.Add(Ui.Text(
                $"Saved on this computer — works without internet", 12, fg: Ui.Muted));
            form.Children.Add(SecretCaption(Ui.Form(("User", user), ("PIN", pin))));
        }
        var hint = Ui.Bound("SecretHint", 12, false);
        hint.Foreground = Ui.Muted;
        hint.Margin = new Thickness(8, 0, 8, 4);
        form.Children.Add(hint);
        form.Children.Add(err);
        form.Children.Add(Ui.Btn("Sign in", async () => await GoAsync(vm, pin), primary: true));
        form.Children.Add(Ui.Text("F1 Companies", 12, fg: Ui.Muted));
        Content = form;
        Ui.FitScreen(this);

        // Companies and users load after the window appears; focus then goes to the PIN box.
        Loaded += async (_, _) => { await vm.LoadAsync(); pin.Focus(); };
        PreviewKeyDown += async (_, e) =>
        {
            // Escape cancels the dialog, which leaves Session null.
            if (e.Key == Key.Escape) DialogResult = false;
            else if (e.Key == Key.F1 && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                ChooseFromList(app, vm, pin);
            }
            else if (e.Key == Key.Enter && e.OriginalSource == pin) { e.Handled = true; await GoAsync(vm, pin); }
        };
    }

    // The last label names the kind of secret the user signs in with.
    static Grid SecretCaption(Grid form)
    {
        // Relies on the PIN row being the form's last row in both layouts and on labels sitting in
        // column 0; Last throws when no such label exists.
        form.Children.OfType<TextBlock>().Last(t => Grid.GetColumn(t) == 0)
            .SetBinding(TextBlock.TextProperty, new Binding("SecretLabel"));
        return form;
    }

    void ChooseFromList(AppServices app, LoginViewModel vm, PasswordBox pin)
    {
        var choice = CompanyListWindow.Open(this, app);
        // Only a SignInTo choice whose id matches a loaded company changes the selection; every
        // other outcome leaves it as it was.
        if (choice is { Action: CompanyAction.SignInTo, CompanyId: { } id } &&
            vm.Companies.FirstOrDefault(c => c.Id == id) is { } company)
            vm.Company = company;
        // Focus goes back to the PIN only while this window is still showing.
        if (IsVisible) pin.Focus();
    }

    async Task GoAsync(LoginViewModel vm, PasswordBox pin)
    {
        Session = await vm.SignInAsync();
        // A failed sign-in clears the PIN so the next try starts from an empty box.
        if (Session is not null) DialogResult = true;
        else { pin.Clear(); pin.Focus(); }
    }
}

/// <summary>Change the own passphrase; forced at sign-in when the current
/// secret is too weak.</summary>
public sealed class ChangeSecretWindow : Window
{
    public Session? Session { get; private set; }

    /// <summary>First login: refuse to proceed until the secret is stronger.
    /// The operator may say 'later' — billing proceeds, owner locked.</summary>
    public static Session IfRequired(AppServices app, Session s)
    {
        // When no change is required, no window opens and the same session is returned.
        if (!s.MustChangeSecret) return s;
        var w = new ChangeSecretWindow(app, s);
        // Cancel, "Later" or closing the window all fall through to the original session.
        if (w.ShowDialog() == true && w.Session is { } done) return done;
        App.Log("Owner/manager kept a weak credential for now: owner/manager actions locked for this session");
        return s;
    }

    public ChangeSecretWindow(AppServices app, Session s)
    {
        var vm = new ChangeSecretViewModel(app, s);
        DataContext = vm;
        Title = $"{Brand.Name} — change passphrase";
        Width = 520; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;

        var err = Ui.Bound("Error", 13, true);
        err.Foreground = Ui.ErrorBrush;
        err.TextWrapping = TextWrapping.Wrap;
        // Read once at construction, not bound, so later changes to Explanation do not show.
        var guide = Ui.Text(vm.Explanation, 13);
        guide.TextWrapping = TextWrapping.Wrap;

        var form = new StackPanel { Margin = new Thickness(18) };
        form.Children.Add(Ui.Text(s.MustChangeSecret ? "Set a stronger passphrase" : "Change my passphrase",
            20, bold: true, Ui.Header));
        form.Children.Add(guide);
        var current = Ui.Pin(p => vm.Current = p, width: 220);
        var fresh = Ui.Pin(p => vm.New = p, width: 220);
        var again = Ui.Pin(p => vm.Again = p, width: 220);
        form.Children.Add(Ui.Form(("Current PIN / passphrase", current), ("New passphrase", fresh), ("New again", again)));
        Loaded += (_, _) => current.Focus();
        form.Children.Add(err);
        PreviewKeyDown += async (_, e) =>
        {
            // Ui.SavesForm decides which keys submit the form.
            if (KeyMap.From(e) is { } k && Ui.SavesForm(k)) { e.Handled = true; await Save(); }
        };
        var buttons = new WrapPanel();
        buttons.Children.Add(Ui.Btn("Save", async () => await Save(), primary: true));
        buttons.Children.Add(Ui.Btn(s.MustChangeSecret ? "Later (billing only)" : "Cancel",
            () => { DialogResult = false; }));
        form.Children.Add(buttons);
        Content = form;
        Ui.FitScreen(this);
        // The explicit return ends the constructor before the local Save function, which captures
        // vm and the three PIN boxes.
        return;

        async Task Save()
        {
            // On failure, vm.Missing names the field to focus; any other value leaves focus where
            // it is.
            if (await vm.SaveAsync()) { Session = vm.Session; DialogResult = true; }
            else (vm.Missing switch { "Current" => current, "New" => fresh, "Again" => again, _ => null })?.Focus();
        }
    }
}

/// <summary>Pairing to the shop's Prilarex server: address, the pairing code, a
/// fingerprint check, then connect. Move mode also copies and checks this PC's
/// local shop on the server.</summary>
public sealed class PairWindow : Window
{
    /// <summary>
    /// Set only by a successful move; it holds the message returned by ShopMove.RunAsync.
    /// </summary>
    public string Result { get; private set; } = "";
    public PairWindow(AppServices app, bool move = false)
    {
        Title = $"{Brand.Name} — " + (move ? "move this shop to the Melrotro Prilarex server" : "connect to the Melrotro Prilarex server");
        Width = 560; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var address = new TextBox { Width = 320, FontSize = 14, Text = "https://PRILAREX-SERVER:7443" };
        var code = new TextBox { Width = 160, FontSize = 16, FontFamily = Ui.Mono };
        var moveCode = new TextBox { Width = 160, FontSize = 16, FontFamily = Ui.Mono };   // move only, see below
        var name = new TextBox { Width = 200, FontSize = 14, Text = Environment.MachineName };
        var fp = new TextBlock { FontFamily = Ui.Mono, FontSize = 14, Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
        var err = new TextBlock { Foreground = Ui.ErrorBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
        // Filled by step 1 and required by step 2, which enforces the check-then-pair order.
        string? thumb = null;
        var form = new StackPanel { Margin = new Thickness(16) };
        form.Children.Add(Ui.Text(move ? "Move this shop to the Melrotro Prilarex server" : "Connect this PC to the Melrotro Prilarex server", 20, bold: true, Ui.Header));
        form.Children.Add(Ui.Text("At the server PC, an administrator runs  PrilarexServer pair-code  and reads out the code and the first characters of the certificate.",
            12, fg: Ui.Muted));
        if (move)
        {
            var note = Ui.Text(
                "All bills, stock, dues and users on this PC are copied to the server and checked. Billing on this PC stops while it runs and continues on the server afterwards; this PC's data is kept read-only. For the migration code the administrator runs  PrilarexServer migration-code.",
                12, fg: Ui.Muted);
            note.TextWrapping = TextWrapping.Wrap;
            form.Children.Add(note);
        }
        form.Children.Add(Ui.Form(("Server address", address), ("This counter's name", name)));
        form.Children.Add(Ui.Left(Ui.Btn("1. Check the server", async () =>
        {
            // Only the first 16 characters are shown, so the operator can compare them with what
            // the administrator reads out.
            try { thumb = await CounterLink.FingerprintAsync(address.Text.Trim()); fp.Text = "Certificate: " + thumb[..16] + "…  — must match the server PC"; err.Text = ""; }
            catch (PrilarexException ex) { err.Text = ex.Message; }
        })));
        form.Children.Add(fp);
        form.Children.Add(move ? Ui.Form(("Pairing code", code), ("Migration code", moveCode)) : Ui.Form(("Pairing code", code)));
        form.Children.Add(Ui.Left(Ui.Btn(move ? "2. It matches — pair and move the shop" : "2. It matches — pair", async () =>
        {
            // Pairing without a fetched fingerprint is refused.
            if (thumb is null) { err.Text = "Check the server first."; return; }
            try
            {
                // The last argument is true only for a plain pair and false in move mode.
                var c = await CounterLink.PairAsync(app.Paths, address.Text.Trim(), code.Text, name.Text.Trim(),
                    thumb, null, !move);
                if (move)
                {
                    err.Text = "Copying and checking the shop's data on the server… (keep this PC and the server on)";
                    // The shop data is sent over a connection built from the new pairing and needs
                    // the separate migration code.
                    var (ok, message) = await ShopMove.RunAsync(app.Paths, CounterLink.Connect(c), moveCode.Text, app.Clock);
                    if (!ok) { err.Text = message; return; }
                    CounterLink.Save(app.Paths, c);               // only once the server really holds the shop: a
                    Result = message;                             // failed attempt must not switch the counter over
                }
                // A plain pair closes with Result left empty.
                DialogResult = true;
            }
            catch (PrilarexException ex) { err.Text = ex.Message; }
            catch (HttpRequestException ex) { err.Text = "Could not reach the server: " + ex.Message; }
        }, primary: true)));
        form.Children.Add(err);
        Content = form;
        Ui.FitScreen(this);
    }
}

/// <summary>Asks for the paper recovery key that opens a backup; null when
/// the dialog is cancelled.</summary>
public static class RecoveryKeyPrompt
{
    /// <summary>
    /// Blocks until the modal window closes.
    /// </summary>
    public static string? Ask(Window owner)
    {
        var box = new TextBox { Width = 360, FontFamily = Ui.Mono, FontSize = 16, Margin = new Thickness(4) };
        // Only the button sets result; closing the window any other way returns null.
        string? result = null;
        var w = new Window { Title = "Backup recovery key", Owner = owner, SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Ui.Text("Type the recovery key from the owner's paper copy (6 groups of 4).", 13, fg: null));
        panel.Children.Add(box);
        panel.Children.Add(Ui.Btn("Open backup", () => { result = box.Text; w.DialogResult = true; }, primary: true));
        w.Content = panel; Ui.FitScreen(w);
        w.Loaded += (_, _) => box.Focus();
        return w.ShowDialog() == true ? result : null;
    }
}
