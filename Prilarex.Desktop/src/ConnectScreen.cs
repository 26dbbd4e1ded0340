/*
 * Walks the shop owner through linking the shop to Melrotro, with a MelrotroConnectViewModel as
 * DataContext. Render empties the body panel and rebuilds it for the view model's current Step. A
 * change to Step, Workspaces or OtherComputer queues a new Render; other property changes are left
 * to controls that read from the view model by property name. One cancellation source, created
 * when Continue is pressed, is shared by the Cancel button, Esc and Unloaded. A 10-second timer
 * reloads the view model, but only while the step is Connected.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// ربط المحل بماتيح: رقم واتساب المالك، ثم تسجيل الدخول في المتصفح، ثم الموافقة، ثم حالة المزامنة.
/// </summary>
public sealed class ConnectScreen : Screen
{
    /// <summary>
    /// Screen for linking the shop to Melrotro. Render rebuilds the whole body from vm.Step, so any
    /// control made in one step is discarded when the step changes.
    /// </summary>
    private readonly MelrotroConnectViewModel _vm;
    /// <summary>
    /// Panel whose children Render throws away and rebuilds on each call; it is the content of the
    /// scroll viewer built in the constructor.
    /// </summary>
    private readonly StackPanel _body;
    /// <summary>
    /// Fires every 10 seconds once Loaded starts it, and stops on Unloaded.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _refresh;
    /// <summary>
    /// Stays null until Continue is first pressed, so every cancel site uses ?. to allow for that.
    /// </summary>
    private CancellationTokenSource? _signIn;

    public ConnectScreen(AppServices app, Session s)
    {
        _body = new StackPanel { Margin = new Thickness(24), MaxWidth = 720, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        _refresh = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        var vm = _vm = new MelrotroConnectViewModel(app, s, new MelrotroBrowserSignIn());
        // The view model is set as DataContext so the bindings Render creates by property name
        // resolve against it.
        DataContext = vm;
        vm.PropertyChanged += (_, e) =>
        {
            // Only these three properties change which controls exist. BeginInvoke queues Render
            // on the UI dispatcher instead of running it inside the handler. Each matching change
            // queues its own Render.
            if (e.PropertyName is nameof(MelrotroConnectViewModel.Step) or nameof(MelrotroConnectViewModel.Workspaces)
                or nameof(MelrotroConnectViewModel.OtherComputer))
                Dispatcher.BeginInvoke(Render);
        };

        var scroller = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroller;

        Keys = k =>
        {
            // Esc cancels any sign-in still running before it closes the screen, and returns true
            // to mark the key as handled. Every other key returns false.
            if (k.Key == K.Esc)
            {
                _signIn?.Cancel();
                Close();
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        };

        // Ticks in any step other than Connected do nothing, so the view model is not reloaded
        // while the user is typing or signing in.
        _refresh.Tick += async (_, _) => { if (vm.Step == MelrotroStep.Connected) await vm.LoadAsync(); };

        // LoadAsync finishes before the first Render, so the first layout uses the loaded Step,
        // and the timer starts only after that.
        Loaded += async (_, _) => { await vm.LoadAsync(); Render(); _refresh.Start(); };
        // Cancelling here signals the token given to ContinueAsync once the screen leaves the
        // visual tree.
        Unloaded += (_, _) => { _refresh.Stop(); _signIn?.Cancel(); };
    }

    /// <summary>
    /// Changes the block in place and returns the same instance, adding wrapping and a 4-pixel top
    /// and bottom margin.
    /// </summary>
    private static TextBlock Wrap(TextBlock t)
    {
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Thickness(0, 4, 0, 4);
        return t;
    }

    private static TextBlock Line(string text, double size = 14, bool bold = false)
        => Wrap(Ui.Text(text, size, bold));

    private static TextBlock Muted(string text)
        => Wrap(Ui.Text(text, 13, false, Ui.Muted));

    /// <summary>
    /// Heading, intro and status line appear in every step. The switch adds the controls for one
    /// step between the intro and the status line. Each call creates a new status block and adds it
    /// once in each case.
    /// </summary>
    private void Render()
    {
        var vm = _vm;
        _body.Children.Clear();

        _body.Children.Add(Ui.Text("Connect your shop to Melrotro", 22, true, Ui.Header));
        _body.Children.Add(Muted("Connect to keep your bills safe online — if this computer breaks or is stolen, your shop's data is not lost. Plus, ask about sales, stock and dues on WhatsApp."));
        var status = Ui.Bound("Status", size: 14, bold: true);
        status.TextWrapping = TextWrapping.Wrap;
        status.Foreground = Ui.Header;
        status.Margin = new Thickness(0, 10, 0, 6);

        // There is no default case, so a Step not listed here shows only the heading and intro.
        switch (vm.Step)
        {
            case MelrotroStep.Number:
                var phone = Ui.Box("Phone", 220);
                phone.FontSize = 18;
                _body.Children.Add(Ui.Form(("Owner's WhatsApp number", phone)));
                var go = Ui.Btn("Continue", async () =>
                {
                    // Each press replaces _signIn with a new source, so Esc, Cancel and Unloaded
                    // act on the latest attempt.
                    _signIn = new CancellationTokenSource();
                    await vm.ContinueAsync(_signIn.Token);
                }, primary: true);
                go.MinWidth = 160;
                go.Margin = new Thickness(6, 10, 0, 0);
                go.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                _body.Children.Add(go);

                // The note only informs the user; the Continue button is still added for a
                // non-owner.
                if (!vm.IsOwner)
                    _body.Children.Add(Muted("Only the shop owner can connect the shop. Sign in as the owner (Ctrl+U)."));

                // While reconnecting, an extra button calls CancelReconnect, so the user can leave
                // the current link as it is.
                if (vm.Reconnecting)
                {
                    var cancel = Ui.Btn("Cancel (stay connected)", () => vm.CancelReconnect(), false);
                    cancel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    cancel.Margin = new Thickness(6, 6, 0, 0);
                    _body.Children.Add(cancel);
                }
                _body.Children.Add(status);
                // Focus is queued at Input priority, below the Render and Loaded priorities, so it
                // runs after the new box is in the tree.
                Dispatcher.BeginInvoke(phone.Focus, System.Windows.Threading.DispatcherPriority.Input);
                break;

            case MelrotroStep.SigningIn:
                _body.Children.Add(Line("Melrotro's sign-in is open in your browser.", 16, true));
                _body.Children.Add(Muted("Sign in there with the owner's WhatsApp number (Melrotro sends a code on WhatsApp, or shows a QR to scan). Then come back here."));
                // This cancels the same token that was passed to ContinueAsync when Continue was
                // pressed.
                _body.Children.Add(Ui.Left(Ui.Btn("Cancel", () => _signIn?.Cancel(), false)));
                _body.Children.Add(status);
                break;

            case MelrotroStep.Approve:
                _body.Children.Add(Line("Approve connecting this shop", 16, true));
                var rows = new List<(string, UIElement)>
                {
                    ("Shop", Ui.Text(vm.ShopName, 14, true)),
                    ("This computer", Ui.Text(vm.ComputerName, 14, true)),
                    ("WhatsApp number", Ui.Text(vm.PhoneShown, 14, true)),
                };
                // With more than one workspace, a combo box shows each Name and writes the
                // selected Id back to WorkspaceId in both directions. With exactly one, its name
                // is shown as plain text. With none, no workspace row is added.
                if (vm.Workspaces.Count > 1)
                {
                    var combo = new ComboBox { ItemsSource = vm.Workspaces, DisplayMemberPath = "Name", SelectedValuePath = "Id", Width = 300, FontSize = 14 };
                    Ui.NameItems(combo);
                    combo.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, new System.Windows.Data.Binding(nameof(MelrotroConnectViewModel.WorkspaceId)) { Mode = System.Windows.Data.BindingMode.TwoWay });
                    rows.Add(("Melrotro workspace", combo));
                }
                else if (vm.Workspaces.Count == 1)
                    rows.Add(("Melrotro workspace", Ui.Text(vm.Workspaces[0].Name, 14, true)));

                // The callback copies each entered value into OwnerSecret.
                var pin = Ui.Pin(p => vm.OwnerSecret = p, 220);
                rows.Add(("Owner passphrase", pin));
                _body.Children.Add(Ui.Form(rows.ToArray()));

                StackPanel act = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                act.Margin = new Thickness(0, 10, 0, 0);
                // A non-null OtherComputer replaces Approve with MoveHereAsync as the main action.
                // A later change to OtherComputer triggers a new Render.
                var other = vm.OtherComputer;
                if (other is not null)
                {
                    _body.Children.Add(Line($"This shop is connected from another computer: {other}.", 14, true));
                    act.Children.Add(Ui.Btn("Move the connection to this computer", async () => await vm.MoveHereAsync(), primary: true));
                }
                else
                {
                    act.Children.Add(Ui.Btn("Approve", async () => await vm.ApproveAsync(false), primary: true));
                }
                act.Children.Add(Ui.Btn("Back", () => vm.Back(), false));
                _body.Children.Add(act);
                _body.Children.Add(status);
                Dispatcher.BeginInvoke(pin.Focus, System.Windows.Threading.DispatcherPriority.Input);
                break;

            case MelrotroStep.Connecting:
                _body.Children.Add(Line("Connecting this computer and preparing your shop's data in Melrotro…", 16, true));
                _body.Children.Add(new System.Windows.Controls.ProgressBar { IsIndeterminate = true, Height = 8, Width = 360, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 8) });
                _body.Children.Add(status);
                break;

            case MelrotroStep.Connected:
                // With no Link, the workspace row shows an empty name.
                _body.Children.Add(Ui.Form(
                    ("Shop", Ui.Text(vm.ShopName, 14, true)),
                    ("Melrotro workspace", Ui.Text(vm.Link?.WorkspaceName ?? "", 14, true)),
                    ("WhatsApp number", Ui.Text(vm.PhoneShown, 14, true))));

                // Each pair is a label and the name of a view-model property. Its line reads ✓ or
                // … by way of the Check converter.
                foreach (var (label, path) in new (string, string)[]
                {
                    ("Phone verified", nameof(MelrotroConnectViewModel.PhoneVerified)),
                    ("This computer connected", nameof(MelrotroConnectViewModel.ComputerConnected)),
                    ("First upload complete", nameof(MelrotroConnectViewModel.FirstUploadDone)),
                    ("WhatsApp answers ready", nameof(MelrotroConnectViewModel.WhatsAppReady))
                })
                {
                    var check = new TextBlock { FontSize = 15, Margin = new Thickness(6, 3, 0, 3) };
                    check.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(path) { Converter = new Check(label) });
                    _body.Children.Add(check);
                }

                var sync = Ui.Bound("SyncLine", size: 15, bold: true);
                sync.TextWrapping = TextWrapping.Wrap;
                sync.Margin = new Thickness(0, 10, 0, 2);
                _body.Children.Add(sync);
                _body.Children.Add(Ui.Bound("LastSync", size: 13, bold: false));

                var syncBtn = Ui.Btn("Sync now", async () => await vm.SyncNowAsync(), primary: true);
                // The third argument, named primary in other calls, is true only when Link exists
                // and DataSourceReady is false. A null Link gives false.
                var again = Ui.Btn("Connect again", () => vm.ConnectAgain(), vm.Link is { DataSourceReady: false });
                StackPanel acts = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                acts.Margin = new Thickness(0, 10, 0, 6);
                acts.Children.Add(syncBtn);
                acts.Children.Add(again);
                _body.Children.Add(acts);

                _body.Children.Add(Line("Ask on WhatsApp", 14, true));
                _body.Children.Add(Muted($"From {vm.PhoneShown}, message Melrotro on WhatsApp, e.g. \"What were yesterday's sales?\", \"Which items are running out?\", \"How much do customers owe me?\". Answers use the data uploaded so far; Melrotro says when it was last updated."));

                // Shown(note) returning different text means the note was rewritten for display,
                // and that text is used as is. Otherwise the raw note gets a "Melrotro:" prefix, plus
                // a hint to press Connect again unless the note already mentions connecting.
                if (vm.Link is { DataSourceReady: false } l && l.DataSourceMessage is { Length: > 0 } note)
                    _body.Children.Add(Muted(MelrotroConnectViewModel.Shown(note) is var shown && shown != note
                        ? shown
                        : $"Melrotro: {note}" + (note.Contains("connect", StringComparison.OrdinalIgnoreCase) ? "" : " Press Connect again to try once more.")));

                // As in every step, the status line comes last.
                _body.Children.Add(status);
                break;
        }
    }

    /// <summary>
    /// One-way converter for the progress lines. Only a boxed true gives "✓"; false, null or any
    /// other value gives "…". Either mark is followed by two spaces and the label.
    /// </summary>
    private sealed class Check : System.Windows.Data.IValueConverter
    {
        private readonly string _label;

        public Check(string label) => _label = label;

        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
            => (value is true ? "✓  " : "…  ") + _label;
        /// <summary>
        /// The lines are TextBlocks, whose Text binding never writes back, so converting back is
        /// not supported.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
            => throw new NotSupportedException();
    }
}
