using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Read a bill (sale, return, or purchase) and act on it: print, change, return,
/// print in another layout, share with the customer, or cancel. The buttons sit in
/// a row; ←/→ move between them and wrap, Enter runs the focused one. Opening the
/// print-as panel closes the cancel form and opening the cancel form closes the
/// print-as panel, so the two never show together. The printed bill is shown beside
/// the buttons, in the printer's monospace 48-column layout.
/// </summary>
public sealed class DocumentScreen : Screen
{
    public static IReadOnlyList<KeyHint> Hints => ScreenKeys.Document.Hints;

    // One button per offered action, so ←/→ can move from one to the next.
    private readonly List<Button> _actions = new();
    private IReadOnlyList<DocAction> _offered = Array.Empty<DocAction>();

    public DocumentScreen(ShellWindow win, AppServices app, Session s, Guid docId, bool startOnModify = false,
        DocAction? startOn = null)
    {
        var vm = _vm = new DocumentViewModel(app, s);
        _docId = docId;
        // An explicit startOn wins; otherwise startOnModify picks Modify over the default Print.
        _startOn = startOn ?? (startOnModify ? DocAction.Modify : DocAction.Print);
        DataContext = vm;
        Table = ScreenKeys.Document;
        // Marks the screen as a list, so keys reach it directly rather than going through a field.
        IsList = true;   // the keys reach it directly, not through a field

        // The printed bill, same monospace and column layout as the printer.
        var preview = new TextBlock { FontFamily = Ui.Mono, FontSize = 13, Margin = new Thickness(10), Background = new SolidColorBrush(Color.FromRgb(255, 254, 246)), Padding = new Thickness(10) };

        // Cancel: takes a reason and a PIN or passphrase, a manager's where needed.
        var cancelPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(10) };
        var reason = Ui.Box("CancelReason", 320);
        cancelPanel.Children.Add(Ui.Text("CANCEL BILL — the bill stays in records and a reversal entry is posted. Be careful.", 13, true, Ui.ErrorBrush));
        var managerUser = Ui.Box("ApproverUser", 140);
        var pin = Ui.Pin(p => vm.ApproverPin = p);
        cancelPanel.Children.Add(vm.NeedsManager
            ? Ui.Form(("Reason (required)", reason), ("Manager user", managerUser), ("Manager PIN or passphrase", pin))
            : Ui.Form(("Reason (required)", reason), ("PIN or passphrase", pin)));
        async Task ConfirmCancelAsync()
        {
            // The form stays open after a failed cancel so the reason can be corrected and the PIN
            // retyped; the preview is redrawn either way.
            if (await vm.CancelAsync())
            {
                cancelPanel.Visibility = Visibility.Collapsed;
                FocusDefault();
            }
            RenderPreview();
        }
        // Enter moves reason → manager user (if any) → PIN → confirm.
        cancelPanel.PreviewKeyDown += async (_, e) =>
        {
            // Enter with any modifier is left alone.
            if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
            // Without a manager field, Enter in the reason box goes straight to the PIN.
            if (ReferenceEquals(e.OriginalSource, reason)) { e.Handled = true; (vm.NeedsManager ? (UIElement)managerUser : pin).Focus(); }
            else if (ReferenceEquals(e.OriginalSource, managerUser)) { e.Handled = true; pin.Focus(); }
            else if (ReferenceEquals(e.OriginalSource, pin)) { e.Handled = true; await ConfirmCancelAsync(); }
        };
        cancelPanel.Children.Add(Ui.Left(Ui.Btn("Cancel this bill", async () => await ConfirmCancelAsync(), danger: true)));

        async Task OpenCancelAsync()
        {
            // Opening the cancel form first closes the print-as panel, so the two never show
            // together.
            vm.ClosePrintAs();
            // When the view model refuses, the form is hidden rather than left showing from an
            // earlier open.
            if (!await vm.OpenCancelAsync())
            {
                cancelPanel.Visibility = Visibility.Collapsed;
                return;
            }
            cancelPanel.Visibility = Visibility.Visible;
            reason.Focus();
        }

        // Print as: one button per layout for this bill's reprint.
        var printAs = new WrapPanel { Margin = new Thickness(10, 0, 10, 6), Visibility = Visibility.Collapsed };
        for (var i = 0; i < vm.PrintAsChoices.Count; i++)
        {
            // The choice is copied into a variable declared inside the loop so each button's
            // closure keeps its own layout.
            var choice = vm.PrintAsChoices[i]; // the loop variable would be shared across the closures
            var pb = Ui.Btn($"{i + 1}  {choice.Name}", () => _ = PrintAsAsync(choice.Value));
            // The layout buttons take no focus, so ←/→ keep moving only through the action bar;
            // they are picked with number keys or the mouse.
            pb.Focusable = false;
            printAs.Children.Add(pb);
        }

        async Task PrintAsAsync(string layoutName)
        {
            await vm.PrintAsAsync(layoutName);
            RenderPreview();
            FocusDefault();
        }

        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DocumentViewModel.ChoosingLayout))
                printAs.Visibility = vm.ChoosingLayout ? Visibility.Visible : Visibility.Collapsed;
        };

        bool OpenPrintAsForm()
        {
            if (!vm.OpenPrintAs()) return false;
            cancelPanel.Visibility = Visibility.Collapsed; // opening print-as closes the cancel form
            FocusDefault();
            return true;
        }

        // Share with customer: open WhatsApp with the bill, or copy its text for
        // pasting anywhere.
        var share = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10) };
        share.Children.Add(Ui.Text("WhatsApp mobile", 13, false, Ui.Muted));
        share.Children.Add(Ui.Box("SharePhone", 140));
        share.Children.Add(Ui.Btn("Open WhatsApp with bill", async () =>
        {
            var url = await vm.WhatsAppLinkAsync();
            // Nothing opens when the view model gives no link; otherwise the link goes to the
            // shell so the system's handler opens it.
            if (url is not null) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }));
        share.Children.Add(Ui.Btn("Copy bill text", async () =>
        {
            // Copying does nothing when no bill is loaded.
            if (vm.Doc is not null) Clipboard.SetText(await app.Receipts.ShareTextAsync(vm.Doc.Id));
        }));

        // A centred line gets padding that puts its middle at column 24 of 48: a 10-character line
        // is padded to (48 + 10) / 2 = 29 characters, 19 spaces on the left. A line of 48 or more
        // characters is left as it is.
        void RenderPreview() => preview.Text = string.Join("\n", vm.Preview.Select(l =>
            l.Center ? l.Text.PadLeft((48 + l.Text.Length) / 2) : l.Text));

        async Task OpenNewBillAsync() { await vm.OpenNewBillAsync(); RenderPreview(); }

        _render = RenderPreview;

        void OpenReturnFrom()
        {
            if (vm.Doc is { } doc && vm.Actions.Contains(DocAction.Return))
                win.Push(new ReturnScreen(win, app, s, doc.Id, null, false, null), ReturnViewModel.HintsFor(false));
        }

        async Task StepAsync(bool forward)
        {
            // The cancel form and PIN are cleared only when the step actually lands on another
            // bill, so a step that stays put keeps what was typed.
            var was = vm.Doc?.Id;
            vm.ClosePrintAs();
            await vm.NextAsync(forward);
            // A PIN typed for one bill must never carry over to the next one shown.
            if (vm.Doc?.Id != was)
            {
                cancelPanel.Visibility = Visibility.Collapsed;
                pin.Clear();
            }
            RenderPreview();
        }

        var bar = new WrapPanel { Margin = new Thickness(10, 6, 10, 6) };

        // The actions, as data: the bar wires from this, and the keys read it too.
        var all = new Dictionary<DocAction, Func<Task>>
        {
            [DocAction.Next] = () => StepAsync(true),
            [DocAction.Print] = async () => { await vm.PrintAsync(); RenderPreview(); },
            [DocAction.Modify] = async () =>
            {
                // A bill that has been replaced is not changed in place; Modify opens the newer
                // bill instead.
                if (vm.ReplacedBy is not null) { await OpenNewBillAsync(); return; }
                if (vm.Doc is { Type: DocType.Sale, Status: DocStatus.Posted } sale)
                {
                    // The flag is set only after the view model agrees, so OnShown reloads through
                    // AfterChangeAsync just for a real change.
                    if (await vm.OpenModifyAsync()) { _modifying = true; win.ModifyBill(sale.Id); }
                }
                else if (vm.Doc is { Type: DocType.Purchase, Status: DocStatus.Posted } buy)
                {
                    // A purchase bill can be changed only under a Manager sign-in; anyone else
                    // gets a status message and nothing opens.
                    if (s.IsAtLeast(UserRole.Manager)) win.ModifyPurchase(buy.Id);
                    else vm.Status = "Changing a purchase bill needs Manager sign-in (Ctrl+U).";
                }
                else vm.Status = "Only a saved sale or purchase bill (latest version) can be changed. Use Return for older bills.";
            },
            [DocAction.Cancel] = () => OpenCancelAsync(),
            [DocAction.Detail] = () => vm.DetailAsync(),
            [DocAction.Return] = () => { OpenReturnFrom(); return Task.CompletedTask; },
            [DocAction.Previous] = () => StepAsync(false),
        };
        // Back is added outside the initializer but must still be present before any key or button
        // can look it up.
        all[DocAction.Exit] = () => { Close(); return Task.CompletedTask; };

        Func<DocAction, (string Label, Func<Task> Run)> forDoc = a => (DocumentViewModel.Label(a), all[a]);

        void RefreshBar()
        {
            // The bar is rebuilt only when the offered actions change, so focus and button
            // handlers survive property changes that leave the bar unchanged.
            if (_offered.SequenceEqual(vm.Bar)) return;
            // Read before the children are cleared; once the focused button is removed the bar no
            // longer holds focus, and focus would not come back to the new row.
            var hadFocus = bar.IsKeyboardFocusWithin;
            _offered = vm.Bar;
            _actions.Clear();
            bar.Children.Clear();
            foreach (var (label, act) in _offered.Select(forDoc))
            {
                var b = Ui.Btn(label, () => _ = act());
                b.Margin = new Thickness(0, 0, 6, 0);
                b.MinWidth = 120;
                b.PreviewKeyDown += async (_, e) =>
                {
                    // The index is looked up at key time rather than captured, because the list is
                    // rebuilt on every bar change.
                    var at = _actions.IndexOf(b);
                    // Wrapping uses the count at key time; at + Count − 1 keeps Left from the
                    // first button non-negative, so it lands on the last.
                    if (e.Key == Key.Right) { e.Handled = true; _actions[(at + 1) % _actions.Count].Focus(); }
                    else if (e.Key == Key.Left) { e.Handled = true; _actions[(at + _actions.Count - 1) % _actions.Count].Focus(); }
                    else if (e.Key == Key.Enter) { e.Handled = true; await act(); }
                };
                _actions.Add(b);
                bar.Children.Add(b);
            }
            if (hadFocus) FocusDefault();
        }

        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DocumentViewModel.Actions)) RefreshBar(); };
        Keys = async k =>
        {
            // Number keys and Esc mean something else only while the layout panel is open.
            if (vm.ChoosingLayout)
            {
                // While it shows, number keys take the layout and Esc puts the panel
                // away; anything else falls through to the surface.
                if (k.Key == K.Char && !k.Ctrl && !k.Alt && DocumentViewModel.PrintAsChoice(k.Ch) is { } pick)
                { await PrintAsAsync(pick); return true; }
                if (k.Key == K.Esc) { vm.ClosePrintAs(); return true; }
            }
            if (DocumentViewModel.ActionOf(k) is { } a)
            {
                // The Return key is ignored unless the bill offers Return, and returning false
                // lets the key reach the surface instead.
                if (a == DocAction.Return && !vm.Actions.Contains(DocAction.Return)) return false;
                await all[a](); return true;
            }
            if (ScreenKeys.Document.Find(k) == "print-as") { OpenPrintAsForm(); return true; }
            // Alt+S jumps to the phone box, the second child of the share row.
            if (k.Key == K.Char && k.Alt && k.Ch == 'S') { share.Children[1].Focus(); return true; }
            return false;
        };

        // Preview beside the buttons; the detail lines appear only when the view
        // has something to say.
        var detail = Ui.Lines(nameof(DocumentViewModel.DetailLines), null, 13);
        detail.Margin = new Thickness(10, 4, 10, 4);
        detail.SetBinding(VisibilityProperty, new Binding(nameof(DocumentViewModel.ShowDetail))
        {
            Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
        });
        var stack = new StackPanel();
        stack.Children.Add(bar);
        stack.Children.Add(printAs);
        stack.Children.Add(Ui.StatusLine(vm));
        stack.Children.Add(detail);
        stack.Children.Add(share);
        stack.Children.Add(cancelPanel);
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        layout.Children.Add(new ScrollViewer { Content = preview, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(stack, 1);
        layout.Children.Add(stack);
        Content = layout;

        var loaded = false;
        // Loaded can fire again when the screen is shown once more; the bill is loaded only the
        // first time, and later loads only restore focus.
        Loaded += async (_, _) =>
        {
            if (loaded) { FocusDefault(); return; }
            loaded = true;
            await vm.LoadAsync(_docId);
            RenderPreview();
            FocusDefault();
        };
    }

    private readonly DocumentViewModel _vm;
    private readonly Guid _docId;
    private Action? _render;
    private readonly DocAction _startOn;
    private bool _modifying;

    public override void FocusDefault()
    {
        // One action starts focused: the one asked for, else Print.
        if (_actions.Count == 0) { Keyboard.Focus(this); return; }
        int IndexOf(DocAction a)
        {
            // Bounded by both lists because _offered and _actions are refilled together in
            // RefreshBar, but a check here keeps a mismatch from indexing past _actions.
            for (var i = 0; i < _offered.Count && i < _actions.Count; i++)
                if (_offered[i] == a) return i;
            return -1;
        }
        int at = IndexOf(_startOn);
        // Falls back to Print, then to the first button when neither the requested action nor
        // Print is offered.
        _actions[at >= 0 ? at : Math.Max(0, IndexOf(DocAction.Print))].Focus();
    }

    public override async void OnShown()
    {
        // The flag is cleared before the await so a second OnShown during the reload does not run
        // AfterChangeAsync twice.
        if (_modifying)
        {
            _modifying = false;
            // Back from changing the bill: let the view pick up the change.
            await _vm.AfterChangeAsync(_vm.Doc?.Id ?? _docId);
        } else await _vm.LoadAsync(_vm.Doc?.Id ?? _docId);
        _render?.Invoke();
    }
}
