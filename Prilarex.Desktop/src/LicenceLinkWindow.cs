/*
 * Builds a dialog where the shop's licence key is typed and activated on this computer, with the
 * work done by a LicenceLinkViewModel set as the data context. The key box and status line are
 * built over the view model's LicenceKeyText and Status properties, and Activate awaits the view
 * model before checking whether the key is now linked.
 */
using System.Windows;
using System.Windows.Controls;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
///     Activates the shop's licence key on this computer.
/// </summary>
public sealed class LicenceLinkWindow : Window {
    public LicenceLinkWindow(AppServices app) {
        var vm = new LicenceLinkViewModel(app);
        DataContext = vm;
        Title = "Melrotro Prilarex — shop's licence key";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var intro = Ui.Text("Type the shop's licence key from your distributor or Melrotro. On a " +
                            "new or restored computer, Melrotro support moves the key to it " +
                            "first.", 13);
        intro.TextWrapping = TextWrapping.Wrap;
        var lblStatus = Ui.Bound(nameof(LicenceLinkViewModel.Status), 13, true);
        lblStatus.TextWrapping = TextWrapping.Wrap;
        var key = Ui.Box(nameof(LicenceLinkViewModel.LicenceKeyText), 300);
        // Typed letters arrive upper case, so the view model gets the key in one casing.
        key.CharacterCasing = CharacterCasing.Upper;
        Content = new StackPanel {
            Margin = new(16),
            Children = {
                intro,
                Ui.Form(("Licence key", key)),
                lblStatus,
                new WrapPanel {
                    Children = {
                        Ui.Btn("Activate", async () => {
                            await vm.ActivateAsync();
                            // On failure the window stays open, leaving the Status text to explain
                            // and the key there to retry.
                            if (vm.Linked) {
                                MessageBox.Show(vm.Status, "Melrotro Prilarex");
                                Close();
                            }
                        }, primary: true),
                        Ui.Btn("Close", Close)
                    }
                }
            }
        };
        Ui.FitScreen(this, scroll: true);
        // Focus is set once the window is loaded, so typing goes straight into the key box.
        Loaded += (_, _) => key.Focus();
    }
}
