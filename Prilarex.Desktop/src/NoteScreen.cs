using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// The debit note (debit set) or the credit note, the desktop of <see cref="NoteViewModel"/>: the party,
/// the ledger, the amount, a reference and the narration, with what saving will do shown under them.
/// </summary>
public sealed class NoteScreen : Screen
{
    public static readonly KeyHint[] Hints =
    {
        new("Enter", "Find party / Next"), new("↑ ↓", "Party match / Ledger"),
        new("F2–F9", "Standard narration"), new("End / PgDn / Ctrl+W", "Save"), new("Esc", "Back"),
    };

    readonly TextBox _party;

    /// <summary>The view model is created here and owned by this screen; the layout binds to it by property name.</summary>
    public NoteScreen(AppServices app, Session s, bool debit)
    {
        var vm = new NoteViewModel(app, s, debit);
        DataContext = vm;

        _party = Ui.Box(nameof(NoteViewModel.PartyText), 260);
        AutomationProperties.SetAutomationId(_party, "NoteParty");
        // The ledger is chosen with the arrows, never typed, so it shows as a focusable label.
        var ledger = new Border { Child = Ui.Bound("Ledger.Name", 15), Focusable = true, BorderBrush = Ui.Header,
            BorderThickness = new Thickness(1), Padding = new Thickness(6, 2, 6, 2), MinWidth = 260 };
        AutomationProperties.SetAutomationId(ledger, "NoteLedger");
        var amount = Ui.Box(nameof(NoteViewModel.Amount), 130, numeric: true);
        amount.FontSize = 18;
        var reference = Ui.Box(nameof(NoteViewModel.Reference), 220);
        reference.MaxLength = 40;
        var narration = Ui.Box(nameof(NoteViewModel.Narration), 420);
        narration.MaxLength = 300;

        var matches = Ui.Grid(vm.PartyMatches,
            ("Name", "Name", 0d, null), ("Mobile", "Phone", 120, null), ("Balance", "BalanceDrCr", 120, null));
        matches.MaxHeight = 180;
        // The party box keeps focus while the arrows move the highlighted match.
        matches.Focusable = false;
        Ui.OnRowClick(matches, i => vm.PartyIndex = i);
        Ui.OnRowDoubleClick(matches, async i =>
        {
            await vm.SelectPartyAsync(vm.PartyMatches[i]);
            ledger.Focus();
        });
        // A list with no rows collapses so it takes no space in the form.
        void refreshMatches() => matches.Visibility = vm.PartyMatches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        vm.PartyMatches.CollectionChanged += (_, _) => refreshMatches();
        refreshMatches();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(NoteViewModel.PartyIndex)) matches.SelectedIndex = vm.PartyIndex;
        };

        var prompt = Ui.Text("", 15, bold: true, fg: Ui.WarnBrush);
        // While true, every key goes to the save prompt; see HandleAsync.
        bool awaitingSave = false;

        var panel = new StackPanel();
        var title = Ui.Bound(nameof(NoteViewModel.Title), 18, bold: true);
        title.Foreground = Ui.Header;
        panel.Children.Add(title);
        panel.Children.Add(Ui.Form(("Party (type, then Enter)", _party)));
        panel.Children.Add(matches);
        panel.Children.Add(Ui.Form(("Ledger (↑ ↓)", ledger), ("Amount", amount),
            ("Reference", reference), ("Narration", narration)));
        var effect = Ui.Bound(nameof(NoteViewModel.Effect), 14, bold: true);
        effect.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(effect, "NoteEffect");
        panel.Children.Add(effect);
        panel.Children.Add(prompt);
        var save = Ui.Left(Ui.Btn("Save (End)", async () => await DoSaveAsync(), primary: true));
        // Not focusable so that Enter and End stay on the form fields; a mouse click still saves.
        save.Focusable = false;
        panel.Children.Add(save);
        panel.Children.Add(Ui.StatusLine(vm));

        Content = new ScrollViewer { Content = panel, Margin = new Thickness(10) };
        Keys = HandleAsync;
        Loaded += async (_, _) =>
        {
            // A second opening keeps what was typed; the ledgers are read on the first one only.
            if (vm.Ledgers.Count == 0)
            {
                try { await vm.LoadAsync(); }
                catch (Exception x) when (x is PrilarexException or IOException) { vm.Status = x.Message; }
            }
            FocusDefault();
        };

        async Task DoSaveAsync()
        {
            // The prompt is cleared before the save, so a save that fails does not leave it up.
            awaitingSave = false;
            prompt.Text = "";
            // Null means nothing was saved; the status says why and the form stays as it is.
            if (await vm.SaveAsync() == null) return;
            ShellWindow.Saved(vm.Status);
            _party.Focus();
        }

        async Task<bool> HandleAsync(KeyInput k)
        {
            if (awaitingSave)
            {
                if (k.Key == K.Enter || VoucherViewModel.IsSaveKey(k) || (k.Key == K.Char && k.Ch is 'Y' or 'S' or 'y' or 's'))
                {
                    await DoSaveAsync();
                    return true;
                }
                if (k.Key == K.Esc || (k.Key == K.Char && k.Ch is 'N' or 'n'))
                {
                    awaitingSave = false;
                    prompt.Text = "";
                }
                // Any other key is swallowed while the prompt is open, so typing cannot change the
                // note under it.
                return true;
            }

            if (k.Key == K.Esc)
            {
                if (vm.HasUnsavedInput && !LeaveWindow.Ask(this, vm.Leave)) return true;
                Close();
                return true;
            }

            if (Ui.IsSaveKey(k))
            {
                awaitingSave = true;
                prompt.Text = "Save?   Enter = Save     N / Esc = No";
                return true;
            }

            if (_party.IsKeyboardFocused)
            {
                // The arrows move the highlighted match and stop at the ends.
                if (k.Key == K.Down && vm.PartyMatches.Count > 0) { vm.PartyIndex = Math.Min(vm.PartyMatches.Count - 1, vm.PartyIndex + 1); return true; }
                if (k.Key == K.Up && vm.PartyMatches.Count > 0) { vm.PartyIndex = Math.Max(0, vm.PartyIndex - 1); return true; }
                if (k.Key == K.Enter && !k.Shift)
                {
                    // Without a choice the list stays open for another try.
                    if (await vm.FindPartyAsync()) ledger.Focus();
                    return true;
                }
            }

            if (ledger.IsKeyboardFocused)
            {
                if (k.Key is K.Down or K.Up) { vm.NextLedger(k.Key == K.Down ? 1 : -1); return true; }
                if (k.Key == K.Enter && !k.Shift) { amount.Focus(); return true; }
                if (k.Key == K.Enter && k.Shift) { _party.Focus(); return true; }
            }

            if (k.Key == K.Enter && !k.Shift && amount.IsKeyboardFocused) { reference.Focus(); return true; }
            if (k.Key == K.Enter && !k.Shift && reference.IsKeyboardFocused) { narration.Focus(); return true; }

            // Enter in the last field asks to save instead of moving on.
            if (narration.IsKeyboardFocused && k.Key == K.Enter && !k.Shift)
            {
                awaitingSave = true;
                prompt.Text = "Save?   Enter = Save     N / Esc = No";
                return true;
            }

            // F2–F9 in the narration box put in a standard narration.
            return narration.IsKeyboardFocused && await vm.PickNarrationAsync(k);
        }
    }

    public override void FocusDefault() => _party.Focus();
}
