using System.Windows;
using System.Windows.Controls;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Restore my shop: a shop brought back from Melrotro's online backup becomes this computer's
/// when Melrotro gives it the shop's licence. Opened from setup, with the licence key typed
/// there when there is one, to find, download and put back the shop's online backup, and at
/// start when an earlier restore stopped before the licence was taken (<paramref name="unclaimed"/>).
/// The work is <see cref="ShopRestoreViewModel"/>'s. DialogResult is true once this computer
/// holds the shop's licence; the app then starts again. From setup, the app closes once the shop
/// is back, whether or not the licence was taken: the data is no longer the one setup stood on.
/// </summary>
public sealed class RestoreShopWindow : Window
{
    public RestoreShopWindow(AppServices app, bool unclaimed, string? licenceKey = null)
    {
        var vm = new ShopRestoreViewModel(app) { LicenceKeyText = licenceKey ?? "" };
        DataContext = vm;
        Title = "Melrotro Prilarex — Restore my shop";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        var intro = Ui.Text(unclaimed
            ? "This shop was brought back from Melrotro's online backup, but it did not yet take the shop's licence on this computer. Finish it now: the licence moves here from the computer the shop was on before."
            : "Restore my shop brings the shop back on a new or repaired computer and moves the shop's licence to it from the computer it was on before.",
            13);
        intro.TextWrapping = TextWrapping.Wrap;
        var keyNote = Ui.Text(unclaimed
            ? "The shop's licence key, if you have it at hand; it works without it too."
            : "The shop's licence key, or the pairing code the shop was connected with, finds its online backup; the recovery key from the owner's paper copy opens it.",
            12, false, Ui.Muted);
        keyNote.TextWrapping = TextWrapping.Wrap;
        var key = Ui.Box(nameof(ShopRestoreViewModel.LicenceKeyText), 300);
        // Typed letters are upper-cased, as in setup, so the key reads as printed.
        key.CharacterCasing = CharacterCasing.Upper;
        var code = Ui.Box(nameof(ShopRestoreViewModel.PairingCode), 160);
        var recovery = Ui.Box(nameof(ShopRestoreViewModel.RecoveryKeyText), 300);
        recovery.FontFamily = Ui.Mono;
        recovery.CharacterCasing = CharacterCasing.Upper;
        // The shops and the backups to choose from show only once Melrotro has named them.
        var shops = Ui.Form(("Shop", Ui.Combo(vm.Shops, nameof(ShopRestoreViewModel.Shop), 360)));
        var versions = Ui.Form(("Backup", Ui.Combo(vm.Versions, nameof(ShopRestoreViewModel.Version), 360)));
        void ShowChoices()
        {
            shops.Visibility = vm.Shops.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            versions.Visibility = vm.Versions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        vm.Shops.CollectionChanged += (_, _) => ShowChoices();
        vm.Versions.CollectionChanged += (_, _) => ShowChoices();
        ShowChoices();
        var status = Ui.Bound(nameof(ShopRestoreViewModel.Status), 13, true);
        status.TextWrapping = TextWrapping.Wrap;
        var go = Ui.Btn(unclaimed ? "Finish" : "Restore my shop", async () => await (unclaimed ? ClaimAsync() : RestoreAsync()), primary: true);
        var later = Ui.Btn(unclaimed ? "Later" : "Close", () => DialogResult = false);
        // Nothing is pressed twice while the restore or the claim runs.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShopRestoreViewModel.Busy)) go.IsEnabled = later.IsEnabled = !vm.Busy;
        };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Ui.Text(unclaimed ? "Finish Restore my shop" : "Restore my shop", 20, true, Ui.Header));
        panel.Children.Add(intro);
        if (unclaimed) panel.Children.Add(Ui.Form(("Licence key", key)));
        else
        {
            panel.Children.Add(Ui.Form(("Licence key", key), ("Pairing code", code), ("Recovery key", recovery)));
            panel.Children.Add(shops);
            panel.Children.Add(versions);
        }
        panel.Children.Add(keyNote);
        panel.Children.Add(status);
        panel.Children.Add(new WrapPanel { Children = { go, later } });
        Content = panel;
        Ui.FitScreen(this);
        // With the key handed on from setup, the recovery key is what is typed next.
        Loaded += (_, _) => (unclaimed || vm.LicenceKeyText == "" ? key : recovery).Focus();
        // Return ends the set-up before the local function, which the button above captures.
        return;

        async Task ClaimAsync()
        {
            await vm.ClaimAsync();
            // On a refusal the window stays open with the reason, and the claim is kept for the
            // next start.
            if (!vm.Done) return;
            MessageBox.Show(this, vm.Status + "\n\nMelrotro Prilarex will now close. Start it again and sign in with the shop's existing users.", "Melrotro Prilarex");
            DialogResult = true;
        }

        async Task RestoreAsync()
        {
            await vm.RestoreAsync();
            // Until the shop is back the window stays open with what to do next: a choice to
            // make, a key to type, or the reason, with what was downloaded kept.
            if (!vm.Restored) return;
            MessageBox.Show(this, vm.Status + "\n\nMelrotro Prilarex will now close. Start it again and sign in with the shop's existing users.", "Melrotro Prilarex");
            DialogResult = vm.Done;
            // The app closes rather than going on, as after restoring an encrypted backup, so the
            // next start opens on the restored shop (and asks again for a licence not yet taken).
            Application.Current.Shutdown();
        }
    }
}
