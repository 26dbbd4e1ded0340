/*
 * Builds the first-time setup window and a small two-answer dialog that the window uses.
 * SetupWindow binds its form to a SetupViewModel, and the passphrase boxes push each typed value
 * to the view model through callbacks. On save, the window either closes with DialogResult true
 * and a Session, or uses ChoiceDialog to send the user to restoring an earlier shop or to starting
 * a fresh one. While the view model reports Locked, a property-changed handler keeps the form and
 * most actions disabled until Check again releases them. The pairing and backup-restore paths end
 * by shutting the application down.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

public static class ChoiceDialog
{
    /// <summary>A dialog with two named answers. Returns 1 or 2 in the order the answers are given; closing the window or pressing Esc is 0.</summary>
    public static int Ask(Window? owner, string text, string first, string second)
    {
        // Only the two button callbacks change this, so closing the window from the title bar or
        // with Esc leaves it at 0.
        int answer = 0;
        var w = new Window { Title = "Melrotro Prilarex", Owner = owner, Width = 520, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner };
        var message = Ui.Text(text, 14, false, null);
        message.TextWrapping = TextWrapping.Wrap;
        // The captured answer is set before DialogResult, because assigning DialogResult on a
        // window shown with ShowDialog closes it.
        var one = Ui.Btn(first, () => { answer = 1; w.DialogResult = true; }, primary: true);
        one.IsDefault = true;
        var two = Ui.Btn(second, () => { answer = 2; w.DialogResult = true; }, primary: false);
        // A zero-size, unfocusable button whose IsCancel makes Esc close the dialog with answer
        // still 0, without adding a visible third choice or a tab stop.
        var cancel = new Button { IsCancel = true, Width = 0, Height = 0, Focusable = false };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(message);
        var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        row.Children.Add(one);
        row.Children.Add(two);
        row.Children.Add(cancel);
        panel.Children.Add(row);
        w.Content = panel;
        Ui.FitScreen(w, true);
        // The first answer gets focus on load; together with IsDefault, Enter picks answer 1.
        w.Loaded += (_, _) => one.Focus();
        w.ShowDialog();
        return answer;
    }
}

/// <summary>The first-time setup page: fill it in once, save, and Melrotro Prilarex starts. The two passphrases are handed to the view model while the user types.</summary>
public sealed class SetupWindow : Window
{
    private readonly AppServices app;
    private readonly SetupViewModel vm;

    /// <summary>The account first signed in at the end of the wizard.</summary>
    public Prilarex.Data.Session? Session { get; private set; }
    /// <summary>
    /// Copied from the view model only when a save succeeds; otherwise it stays null.
    /// </summary>
    public string? Then { get; private set; }
    public SetupWindow(AppServices app)
    {
        this.app = app;
        vm = new SetupViewModel(app);
        DataContext = vm;
        Title = app.Paths.IsDemo ? "Melrotro Prilarex — set up DEMO shop (practice data only)" : "Melrotro Prilarex — first-time setup";
        Width = 720; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var error = Ui.Bound(nameof(vm.Error), 13, true);
        error.Foreground = Ui.ErrorBrush;
        error.TextWrapping = TextWrapping.Wrap;
        var panel = new StackPanel { Margin = new Thickness(16) };
        // A non-null TestBuild text is shown as a red banner above everything else.
        if (vm.TestBuild is { } testBand)
        {
            // The unmistakable top band when this running copy is a test build.
            panel.Children.Add(new Border { Background = Ui.ErrorBrush, Padding = new Thickness(8, 4, 8, 4), Child = Ui.Text(testBand, 14, true, System.Windows.Media.Brushes.White) });
        }
        panel.Children.Add(Ui.Text("Welcome to Melrotro Prilarex", 22, true, Ui.Header));
        var intro = Ui.Text("Fill the shop details printed on your bills. Next, bring in the items and balances from Utilities › Data Import / Export.", 12, false, Ui.Muted);
        intro.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(intro);
        // The gate text is bound by the literal property name "Gate" and exists only when a
        // licence key is needed; its colour is set later from the lock state.
        var gate = vm.NeedsKey ? Ui.Bound("Gate", 13, true) : null;
        if (gate != null) { gate.TextWrapping = TextWrapping.Wrap; gate.Margin = new Thickness(0, 6, 0, 0); panel.Children.Add(gate); }
        // The passphrase boxes are not data-bound; each change is passed to the view model through
        // these setters.
        var revPin1 = Ui.Pin(v => vm.OwnerPin = v, 220);
        var revPin2 = Ui.Pin(v => vm.OwnerPin2 = v, 220);
        // When the view model rejects the passphrases, both boxes are emptied and focus returns to
        // the first one, so the user retypes the pair.
        vm.PassphrasesRejected += () => { revPin1.Clear(); revPin2.Clear(); revPin1.Focus(); };
        var fields = new List<(string Name, UIElement Input)>();
        // Kept outside the if block so that the initial focus and the Check again button can reach
        // it.
        TextBox? licenceKey = null;
        if (vm.NeedsKey)
        {
            var key = licenceKey = Ui.Box(nameof(vm.LicenceKeyText), 320);
            key.CharacterCasing = CharacterCasing.Upper;
            fields.Add(("Licence key", key));
            fields.Add(("Owner's WhatsApp number", Ui.Box(nameof(vm.OwnerMobile), 160)));
        }
        var nameBox = Ui.Box(nameof(vm.ShopName), 320);
        fields.AddRange(new (string, UIElement)[] {
            ("Shop name", nameBox), ("Address", Ui.Box(nameof(vm.Address), 320)),
            ("Phone", Ui.Box(nameof(vm.Phone), 160)), ("GSTIN (blank if none)", Ui.Box(nameof(vm.Gstin), 200)),
            ("State code (e.g. 27)", Ui.Box(nameof(vm.StateCode), 60)),
            ("GST registration", Ui.Combo(vm.Regimes, nameof(vm.Regime), 180)),
            ("Owner name", Ui.Box(nameof(vm.OwnerName), 220))
        });
        fields.AddRange(new (string, UIElement)[] {
            ("Owner user name", Ui.Box(nameof(vm.OwnerUser), 140)),
            ("Owner passphrase (8+ letters and numbers)", revPin1), ("Passphrase again", revPin2),
            ("Bill layout", Ui.Layouts(nameof(vm.PrintFormat), null, null, 220)),
            ("This computer", Ui.Box(nameof(vm.DeviceName), 200))
        });
        // Rows appear in list order, so the licence key and WhatsApp rows come first when a key is
        // needed.
        var form = Ui.Form(fields.ToArray());
        panel.Children.Add(form);

        var bringOffer = Ui.Check(vm.BringOffer, nameof(vm.BringFromOldSoftware));
        bringOffer.Margin = new Thickness(8, 4, 2, 6);
        panel.Children.Add(bringOffer);

        panel.Children.Add(error);
        var activate = Ui.Btn(vm.NeedsKey ? "Activate" : "Save and start", () => Save(), primary: true);
        Button? restoreShop = null;
        Button restoreBackup;
        var actions = new WrapPanel();
        actions.Children.Add(activate);
        // restoreBackup is held in a variable so the Lock handler can enable or disable it.
        actions.Children.Add(restoreBackup = Ui.Btn("Restore a backup instead…", async () => await RestoreBackupAsync(), primary: false));
        if (Prilarex.Presentation.AppServices.ServerModeOffered)
        {
            // Offered only on explicit opt-in (PRILAREX_SERVER_MODE=1).
            App.Log("Setup: server mode offered (PRILAREX_SERVER_MODE=1): \"This PC is a counter of the shop's Melrotro Prilarex server\" shown");
            // Inserted after the Activate button.
            actions.Children.Insert(1, Ui.Btn("This PC is a counter of the shop's Melrotro Prilarex server…", () => PairAsCounter(), primary: false));
        }
        if (vm.NeedsKey)
        {
            // Also inserted at index 1, so when both options apply the order is Activate, Restore
            // my shop, the server-counter button, then Restore a backup.
            actions.Children.Insert(1, restoreShop = Ui.Btn("Restore my shop (new or repaired computer)…", () => RestoreShop(), primary: false));
        }
        panel.Children.Add(actions);
        // Initial focus goes to the licence key when it is shown, otherwise to the shop name; the
        // locked state overrides this.
        UIElement first = (UIElement?)licenceKey ?? nameBox;
        if (vm.Locked)
        {
            // After a re-check that unlocks the page, focus moves to the licence key; the
            // null-conditional skips this when there is no key box.
            var checkAgain = Ui.Btn("Check again", () => { vm.CheckAgain(); if (!vm.Locked) (licenceKey as UIElement)?.Focus(); }, primary: true);
            actions.Children.Insert(0, checkAgain);
            first = checkAgain;
            void Lock(object? _, System.ComponentModel.PropertyChangedEventArgs e)
            {
                // The handler ignores every property change except Locked.
                if (e.PropertyName != nameof(vm.Locked)) return;
                if (gate != null) gate.Foreground = vm.Locked ? Ui.ErrorBrush : Ui.Header;
                bool released = !vm.Locked;
                // A chained assignment that enables or disables all three together.
                form.IsEnabled = activate.IsEnabled = restoreBackup.IsEnabled = released;
                if (restoreShop != null) restoreShop.IsEnabled = released;
                checkAgain.Visibility = vm.Locked ? Visibility.Visible : Visibility.Collapsed;
            }
            ((ObservableObject)vm).PropertyChanged += Lock;
            // The handler runs once straight away because it only reacts to later changes; without
            // this call the page would open enabled while locked.
            Lock(null, new System.ComponentModel.PropertyChangedEventArgs(nameof(vm.Locked)));
            App.Log("Setup: the page is locked: the data folder is not locked to the shop's Windows account (F9a)");
        }
        else if (gate != null) gate.Foreground = Ui.Header;
        var copyright = Ui.Text(vm.Copyright, 11, false, Ui.Muted);
        copyright.Margin = new Thickness(2, 10, 2, 0);
        panel.Children.Add(copyright);
        // Past 760 pixels of height the page scrolls instead of growing.
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 760 };
        Content = scroll;
        Ui.FitScreen(this, true);
        Loaded += (_, _) => first.Focus();
    }

    private async void Save()
    {
        // A null Session means nothing was saved.
        Session = await vm.SaveAsync();
        // HeldText appears when the key is tied to an earlier shop on this computer, so the user
        // chooses between restoring that shop and starting a new one.
        if (Session is null && vm.HeldText is { } held)
            switch (ChoiceDialog.Ask(this, held, "Restore my shop", "Start a new, empty shop"))
            {
                case 1:
                    App.Log("Setup: the key is kept with the earlier shop on this computer; Restore my shop opened with it");
                    // The typed licence key is passed on, and the method returns without closing
                    // the setup window.
                    new RestoreShopWindow(app, false, vm.LicenceKeyText) { Owner = this }.ShowDialog();
                    return;
                // A second confirmation puts "No" first, and the first button is the dialog's
                // default, so Enter declines. Only an explicit "Yes, start new" (answer 2)
                // proceeds; anything else falls to default and returns.
                case 2 when vm.StartFreshQuestion is { } question && ChoiceDialog.Ask(this, question, "No", "Yes, start new") == 2:
                    App.Log("Setup: a new, empty shop chosen (Yes) over the earlier shop's online backup on this computer");
                    // StartFreshAsync can also yield null, which the next check turns into an
                    // early return.
                    Session = await vm.StartFreshAsync();
                    break;
                default:
                    return;
            }
        if (Session is null) return;
        // An optional completion message is shown before the window closes.
        if (vm.Finish is { } ready)
        {
            MessageBox.Show(this, ready, "Melrotro Prilarex");
        }
        Then = vm.Then;
        // DialogResult true closes the window and tells the caller that setup finished with a
        // signed-in Session.
        DialogResult = true;
    }

    /// <summary>This PC pairs as a counter of the shop's existing Melrotro Prilarex server.</summary>
    private void PairAsCounter()
    {
        // The application shuts down only after a successful pairing, so the next start uses the
        // counter configuration.
        if (new PairWindow(app, false) { Owner = this }.ShowDialog() == true)
        {
            MessageBox.Show("This PC is now a counter of the Melrotro Prilarex server. Melrotro Prilarex will close; start it again and sign in.", "Paired");
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// No key is passed here; the restore window starts empty.
    /// </summary>
    private void RestoreShop()
        => new RestoreShopWindow(app, false, null) { Owner = this }.ShowDialog();

    private async System.Threading.Tasks.Task RestoreBackupAsync()
    {
        // Only *.setubak files are offered.
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Melrotro Prilarex encrypted backup (*.setubak)|*.setubak" };
        if (dialog.ShowDialog() != true) return;
        var key = RecoveryKeyPrompt.Ask(this);
        // Cancelling the recovery-key prompt ends the restore before any file is read.
        if (key is null) return;
        // On success the application shuts down, and the user then signs in with the restored
        // shop's users.
        if (await vm.RestoreEncryptedAsync(dialog.FileName, key))
        {
            MessageBox.Show(vm.Error + "\n\nMelrotro Prilarex will now close. Start it again and sign in with the shop's existing users.", "Restore complete");
            Application.Current.Shutdown();
        }
    }
}
