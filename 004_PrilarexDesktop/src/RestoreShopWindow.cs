using System.Windows;
using System.Windows.Controls;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Restore my shop: a shop brought back from Melrotro's online backup becomes this computer's
/// when Melrotro gives it the shop's licence. Opened from setup, with the licence key typed
/// there when there is one, and at start when an earlier restore stopped before the licence
/// was taken (<paramref name="unclaimed"/>). The work is <see cref="ShopRestoreViewModel"/>'s.
/// DialogResult is true once this computer holds the shop's licence; the app then starts again.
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
        var keyNote = Ui.Text("The shop's licence key, if you have it at hand; it works without it too.", 12, false, Ui.Muted);
        keyNote.TextWrapping = TextWrapping.Wrap;
        var key = Ui.Box(nameof(ShopRestoreViewModel.LicenceKeyText), 300);
        // Typed letters are upper-cased, as in setup, so the key reads as printed.
        key.CharacterCasing = CharacterCasing.Upper;
        var status = Ui.Bound(nameof(ShopRestoreViewModel.Status), 13, true);
        status.TextWrapping = TextWrapping.Wrap;
        var go = Ui.Btn(unclaimed ? "Finish" : "Restore my shop", async () => await ClaimAsync(), primary: true);
        var later = Ui.Btn(unclaimed ? "Later" : "Close", () => DialogResult = false);
        // Nothing is pressed twice while the claim runs.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShopRestoreViewModel.Busy)) go.IsEnabled = later.IsEnabled = !vm.Busy;
        };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Ui.Text(unclaimed ? "Finish Restore my shop" : "Restore my shop", 20, true, Ui.Header));
        panel.Children.Add(intro);
        panel.Children.Add(Ui.Form(("Licence key", key)));
        panel.Children.Add(keyNote);
        panel.Children.Add(status);
        panel.Children.Add(new WrapPanel { Children = { go, later } });
        Content = panel;
        Ui.FitScreen(this);
        Loaded += (_, _) => key.Focus();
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
    }
}
