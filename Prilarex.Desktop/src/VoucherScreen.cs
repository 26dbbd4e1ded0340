/*
 * Builds a keyboard-driven voucher entry screen over a VoucherViewModel, with one layout for
 * receipts and payments and simpler forms for expense, journal and contra entries. The constructor
 * creates the controls, stacks the rows the voucher kind needs, and installs a Keys handler that
 * moves focus from party to amount, mode, reference, bills and narration. A local awaitingSave
 * flag is shared by the key handlers and ExecuteAsync: a save key or Enter in the narration raises
 * a Save? prompt, and while that prompt is up every key is swallowed except the answers. For
 * receipts and payments, a second handler wrapped around the first catches the new-party and
 * ledger shortcuts. Ledgers load after the screen is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;
namespace Prilarex.Desktop;

/// <summary>The voucher workspace — one shape for all kinds: for
/// receipts and payments a customer / supplier is chosen first and the
/// cash or bank account is picked only when it is shown. Keys: the
/// arrows move the party suggestions, Space switches Cash and Bank in
/// the mode box.</summary>
public sealed class VoucherScreen : Screen
{
    /// <summary>
    /// Party search box and amount box, both reused by the key handler and FocusDefault.
    /// </summary>
    readonly TextBox _party, _amount;
    readonly VoucherKind _kind;
    /// <summary>
    /// Assigned in the constructor for every kind, so FocusDefault can dereference it for journals.
    /// </summary>
    readonly ComboBox? _debit;

    /// <summary>The ledger-key table for one voucher kind.</summary>
    public static KeyTable TableFor(VoucherKind kind) =>
        kind is VoucherKind.Receipt or VoucherKind.Payment
            ? ScreenKeys.VoucherParty
            : kind == VoucherKind.Expense ? ScreenKeys.VoucherExpense
            : ScreenKeys.VoucherContra;

    /// <summary>The key hints shown for one voucher kind.</summary>
    public static IReadOnlyList<KeyHint> HintsFor(VoucherKind kind) => TableFor(kind).Hints;

    public VoucherScreen(AppServices app, Session s, VoucherKind kind)
    {
        var vm = new VoucherViewModel(app, s, kind);
        _kind = kind;
        DataContext = vm;
        _party = Ui.Box("PartyText", 260);
        _amount = Ui.Box("Amount", 120, true); _amount.FontSize = 18;
        var narration = Ui.Box("Narration", 300);
        var debit = _debit = Ui.Combo(vm.JournalLedgers, "DebitLedger", 280, null, null);
        var credit = Ui.Combo(vm.JournalLedgers, "CreditLedger", 280, null, null);
        var reference = Ui.Box("Reference", 160);
        var modeName = Ui.Bound("Mode", 16, true);
        // The mode name is shown through the TenderName converter one way, so only the view
        // model's ToggleMode changes it.
        modeName.SetBinding(TextBlock.TextProperty, new Binding("Mode") { Converter = new TenderName(), Mode = BindingMode.OneWay });
        var modeBox = new Border { Child = modeName, Focusable = true, BorderBrush = Ui.Header, BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 2, 6, 2) };
        // Space is marked handled here so it toggles Cash and Bank without reaching any other key
        // handling.
        modeBox.KeyDown += (_, e) => { if (e.Key == Key.Space) { vm.ToggleMode(); e.Handled = true; } };

        var bills = Ui.NameRows(new DataGrid { ItemsSource = vm.Bills, AutoGenerateColumns = false, CanUserAddRows = false, FontSize = 13,
            Margin = new Thickness(4), MaxHeight = 260, SelectionMode = DataGridSelectionMode.Single, IsReadOnly = true });
        // PropertyChanged pushes each tick to the bill row at once rather than when the cell loses
        // focus.
        bills.Columns.Add(new DataGridCheckBoxColumn { Header = "Adjust", Binding = new Binding("Selected") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 60 });
        // An empty format yields no StringFormat; "0.00" becomes "{0:0.00}", so an outstanding of
        // 1250.5 shows as 1250.50.
        foreach (var col in new (string Header, string Path, double Width, string? Format)[]
                 { ("Bill", "Bill.DocNo", 150, ""), ("Date", "Bill.Date", 100, "dd-MM-yyyy"),
                   ("Amount", "Bill.Amount", 100, "0.00"), ("Due", "Bill.Outstanding", 100, "0.00"), ("Days", "Bill.AgeDays", 60, "") })
            bills.Columns.Add(new DataGridTextColumn { Header = col.Header,
                Binding = new Binding(col.Path) { StringFormat = col.Format == "" ? null : "{0:" + col.Format + "}" }, IsReadOnly = true, Width = col.Width });

        var matches = Ui.Grid(vm.PartyMatches,
            ("Name", "Name", 0d, null), ("Mobile", "Phone", 120, null), ("Balance", "BalanceDrCr", 120, null));
        matches.MaxHeight = 180;
        matches.Focusable = false;   // the party box keeps focus; the arrows
        // move the selection. Ledger matches stack beneath.
        var ledgerMatches = Ui.Grid(vm.LedgerMatches, ("Ledger", "Name", 0d, null), ("Group", "Group", 220.0, null));
        ledgerMatches.MaxHeight = 140;
        // Like the party list, the ledger list never takes focus, so typing continues in the party
        // box.
        ledgerMatches.Focusable = false;
        Ui.OnRowClick(matches, i => vm.PartyIndex = i);
        // Party and ledger suggestions share one PartyIndex: parties come first, so with 3 parties
        // the second ledger row (i = 1) sets index 4.
        Ui.OnRowClick(ledgerMatches, i => vm.PartyIndex = vm.PartyMatches.Count + i);
        vm.PartyMatches.CollectionChanged += (_, _) => RefreshMatches();
        vm.LedgerMatches.CollectionChanged += (_, _) => RefreshMatches();
        RefreshMatches();
        // A double-click picks the party through the view model and then moves on to the amount.
        matches.MouseDoubleClick += async (_, _) =>
        {
            if (matches.SelectedItem is Prilarex.Data.Party party)
            {
                await vm.SelectPartyAsync(party);
                _amount.Focus();
            }
        };
        ledgerMatches.MouseDoubleClick += (_, _) =>
        {
            if (ledgerMatches.SelectedItem is LedgerRow ledger)
            {
                vm.SelectLedger(ledger);
                _amount.Focus();
            }
        };
        // Keeps both grids in step with the shared PartyIndex; with 3 parties and 2 ledgers, index
        // 4 clears the party selection and selects ledger row 1, which is scrolled into view.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(vm.PartyIndex)) return;
            matches.SelectedIndex = vm.PartyIndex < vm.PartyMatches.Count ? vm.PartyIndex : -1;
            ledgerMatches.SelectedIndex = vm.PartyIndex >= vm.PartyMatches.Count ? vm.PartyIndex - vm.PartyMatches.Count : -1;
            if (ledgerMatches.SelectedItem != null) ledgerMatches.ScrollIntoView(ledgerMatches.SelectedItem);
        };

        var prompt = Ui.Text("", 15, true, Ui.WarnBrush);
        // The head combo exists only for expenses, and its presence decides the expense branch of
        // the layout below.
        var head = kind == VoucherKind.Expense ? Ui.Combo(vm.Heads, "Head", 200) : null;
        // Shared by both key handlers and ExecuteAsync; true while the Save? prompt is waiting for
        // an answer.
        var awaitingSave = false;
        var content = new StackPanel();
        content.Children.Add(Ui.Text(kind switch { VoucherKind.Receipt => "RECEIPT VOUCHER", VoucherKind.Payment => "PAYMENT VOUCHER",
            VoucherKind.Expense => "EXPENSE", VoucherKind.Journal => "JOURNAL VOUCHER", _ => "CONTRA (CASH / BANK TRANSFER)" }, 18, true, Ui.Header));
        if (kind is VoucherKind.Receipt or VoucherKind.Payment)   // the kind is the direction: no Dr/Cr
        {
            var account = Ui.Combo(vm.MoneyAccounts, "MoneyAccount", 260, null, "Name");
            var show = Ui.Form(("Cash / Bank account", account));   // Cash / Bank only, by design
            // The cash or bank row is collapsed whenever the view model's AccountShown is false.
            show.SetBinding(VisibilityProperty, new Binding("AccountShown") { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
            content.Children.Add(show);
        }
        if (kind is VoucherKind.Receipt or VoucherKind.Payment)
        {
            // Users at Cashier level or above are told they may also search ledgers.
            var who = (kind == VoucherKind.Receipt ? "Customer" : "Supplier")
                + (s.IsAtLeast(UserRole.Cashier) ? " or ledger" : "") + " (type to search)";
            content.Children.Add(Ui.Form((who, _party), ("Amount", _amount), ("Mode (Space changes)", modeBox), ("Cheque / UTR ref.", reference)));
            content.Children.Add(matches);
            content.Children.Add(ledgerMatches);
            content.Children.Add(Ui.Text("Outstanding bills — ↑↓ and Space to choose which bills this amount settles (none = oldest first), Enter when done:", 12, false, Ui.Muted));
            content.Children.Add(bills);
            content.Children.Add(Ui.Form(("Narration", narration)));
        }
        else if (head != null)
        {
            content.Children.Add(Ui.Form(("Expense head", head), ("Amount", _amount), ("Paid by (Space changes)", modeBox), ("Narration", narration)));
        }
        else if (kind == VoucherKind.Journal)
            content.Children.Add(Ui.Form(("Debit (ledger)", debit), ("Credit (ledger)", credit), ("Amount", _amount), ("Narration", narration)));
        else
            content.Children.Add(Ui.Form(("From", Ui.Combo(vm.ContraAccounts, "FromAccount", 120)),
                ("To", Ui.Combo(vm.ContraAccounts, "ToAccount", 120)), ("Amount", _amount), ("Narration", narration)));
        content.Children.Add(prompt);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 4) };
        foreach (var (label, print) in new[] { ("Save (End)", false), ("Save && print", true) })
        {
            // The label "Save && print" is shown as "Save & print"; only the plain save button is
            // styled primary.
            var b = Ui.Btn(label.Replace("&&", "&"), async () => await ExecuteAsync(print), primary: !print);
            // Buttons never take focus, so clicking one leaves the keyboard path through the
            // fields untouched.
            b.Focusable = false;
            buttons.Children.Add(b);
        }
        content.Children.Add(buttons);
        if (kind == VoucherKind.Contra)   // the model's keys, made visible
        {
            var hints = Ui.Bound("ContraHint", 11, false);
            hints.Foreground = Ui.Muted; hints.TextWrapping = System.Windows.TextWrapping.Wrap;
            content.Children.Add(hints);
        }
        content.Children.Add(Ui.StatusLine(vm));
        Content = new ScrollViewer { Content = content, Margin = new Thickness(10) };
        Keys = async k =>
        {
            // Esc with unsaved input asks first; if the user declines, the key is consumed, and if
            // they agree it falls through to the Esc handling below, which closes.
            if (k.Key == K.Esc && !awaitingSave && vm.HasUnsavedInput
                && !LeaveWindow.Ask(this, vm.Leave))
                return true;   // the key never fires while the prompt is up
            if (awaitingSave)
            {
                // Enter, a save key, or S / Y saves; P saves and prints; N or Esc dismisses the
                // prompt.
                if (k.Key == K.Enter || VoucherViewModel.IsSaveKey(k) || (k.Key == K.Char && k.Ch is 'S' or 'Y' or 's' or 'y'))
                {
                    await ExecuteAsync(false);
                    return true;
                }
                if (k.Key == K.Char && k.Ch is 'P' or 'p')
                {
                    await ExecuteAsync(true);
                    return true;
                }
                if (k.Key == K.Esc || (k.Key == K.Char && k.Ch is 'N' or 'n'))
                {
                    awaitingSave = false;
                    prompt.Text = "";
                    return true;
                }
                // Any other key is swallowed so nothing is edited while the prompt is up.
                return true;
            }
            // True only when the party box has focus and shows suggestions on a receipt or
            // payment; it is handed to Ui.IsSaveKey and gates the paging keys.
            var partyKey = _party.IsKeyboardFocused && vm.MatchCount > 0 && kind is VoucherKind.Receipt or VoucherKind.Payment;
            if (Ui.IsSaveKey(k, partyKey)) { awaitingSave = true; prompt.Text = "Save?   Enter = Save     P = Save & Print     N or Esc = No"; return true; }
            if (k.Key == K.Esc) { Close(); return true; }
            if (_party.IsKeyboardFocused && kind is VoucherKind.Receipt or VoucherKind.Payment)
            {
                // Arrows move the shared index and clamp to its ends; with 10 matches at index 9,
                // Down stays at 9.
                if (k.Key == K.Down && vm.MatchCount > 0) { vm.PartyIndex = Math.Min(vm.MatchCount - 1, vm.PartyIndex + 1); return true; }
                if (k.Key == K.Up && vm.MatchCount > 0) { vm.PartyIndex = Math.Max(0, vm.PartyIndex - 1); return true; }
                // Paging moves ten rows and clamps the same way: from index 3 with 8 matches,
                // PageDown lands on 7.
                if (k.Key == K.PageDown && k.Mods == Mods.None && partyKey) { vm.PartyIndex = Math.Min(vm.MatchCount - 1, vm.PartyIndex + 10); return true; }
                if (k.Key == K.PageUp && k.Mods == Mods.None && partyKey) { vm.PartyIndex = Math.Max(0, vm.PartyIndex - 10); return true; }
                // Enter or Tab resolves the typed text; the suggestions are cleared and focus
                // moves on only if a party or a ledger was found, otherwise focus stays in the
                // search box.
                if (k.Key is K.Enter or K.Tab)
                {
                    await vm.FindPartyAsync();
                    if (vm.Party != null || vm.Ledger != null)
                    {
                        vm.PartyMatches.Clear(); vm.LedgerMatches.Clear();
                        _amount.Focus();
                    }
                    return true;
                }
            }
            // Only receipts and payments lead from the amount to the mode box; other kinds keep
            // the default Enter behaviour.
            if (k.Key == K.Enter && !k.Shift && _amount.IsKeyboardFocused && kind is VoucherKind.Receipt or VoucherKind.Payment)
            {
                modeBox.Focus();     // the mode box shows Cash or Bank; Space toggles
                return true;
            }
            if (k.Key == K.Enter && modeBox.IsKeyboardFocused)
            {
                // Shift+Enter steps back to the amount; plain Enter goes to the reference for
                // receipts and payments, otherwise to the narration.
                if (k.Shift) _amount.Focus();
                else (kind is VoucherKind.Receipt or VoucherKind.Payment ? reference : narration).Focus();
                return true;
            }
            if (k.Key == K.Enter && !k.Shift && reference.IsKeyboardFocused)
            {
                // With no outstanding bills the grid is skipped; otherwise the first row is
                // selected and, if its row container exists, focused too.
                if (vm.Bills.Count == 0) { narration.Focus(); return true; }
                bills.Focus(); bills.SelectedIndex = 0;
                if (bills.ItemContainerGenerator.ContainerFromIndex(0) is DataGridRow firstRow) firstRow.Focus();
                return true;
            }
            if (bills.IsKeyboardFocusWithin)
            {
                // Space ticks or unticks the selected bill, and the narration is rebuilt from the
                // new selection.
                if (k.Key == K.Space && bills.SelectedItem is SelectableBill bill) { bill.Selected = !bill.Selected; vm.UpdateNarration(); return true; }
                if (k.Key == K.Down) { bills.SelectedIndex = Math.Min(vm.Bills.Count - 1, bills.SelectedIndex + 1); return true; }
                if (k.Key == K.Up) { bills.SelectedIndex = Math.Max(0, bills.SelectedIndex - 1); return true; }
                if (k.Key == K.PageDown && k.Mods == Mods.None) { bills.SelectedIndex = Math.Min(vm.Bills.Count - 1, bills.SelectedIndex + 10); return true; }
                if (k.Key == K.PageUp && k.Mods == Mods.None) { bills.SelectedIndex = Math.Max(0, bills.SelectedIndex - 10); return true; }
                // Enter leaves the grid, rebuilding the narration once more before the cursor
                // moves there.
                if (k.Key == K.Enter) { vm.UpdateNarration(); narration.Focus(); return true; }
            }
            // Enter in the narration ends the entry by raising the Save? prompt.
            if (narration.IsKeyboardFocused && k.Key == K.Enter) { awaitingSave = true; prompt.Text = "Save?   Enter = Save     P = Save & Print     N or Esc = No"; return true; }
            // Other keys in the narration go to the view model's narration picker; elsewhere they
            // are left unhandled.
            return narration.IsKeyboardFocused && await vm.PickNarrationAsync(k, app);
        };
        Table = TableFor(kind);
        if (kind is VoucherKind.Receipt or VoucherKind.Payment)
        {
            // Keeps the earlier handler so every key not taken by the party shortcuts is passed on
            // to it.
            var voucherKeys = Keys;
            Keys = async k =>
            {
                // While the Save? prompt is up the switch sees null, so every key goes to the
                // inner handler that answers the prompt.
                switch (awaitingSave ? null : VoucherViewModel.PartyKey(k, narration.IsKeyboardFocused))
                {
                    case "new-party":
                        // Opens the party editor of the matching kind, prefilled with the typed
                        // search text.
                        var edit = new PartyEditWindow(app, s, kind == VoucherKind.Receipt ? PartyKind.Customer : PartyKind.Supplier,
                            null, vm.PartyText, "", "") { Owner = Window.GetWindow(this) };
                        if (edit.ShowDialog() == true)
                        {
                            // The saved name replaces the search text and is looked up again; if
                            // no party results, focus returns to the search box.
                            vm.PartyText = edit.SavedName ?? vm.PartyText;
                            await vm.FindPartyAsync();
                            if (vm.Party != null)
                            {
                                vm.PartyMatches.Clear();
                                _amount.Focus();
                                return true;
                            }
                        }
                        _party.Focus();
                        return true;
                    case "ledger":
                        // Outside a ShellWindow the key is consumed and nothing opens.
                        if (Window.GetWindow(this) is not ShellWindow shell) return true;
                        if (vm.Party is { } chosen)
                            shell.Push(new ReportScreen(shell, app, s, "ledger", chosen), ReportScreen.Hints);
                        else if (vm.Ledger is { } ledger)
                        {
                            var today = FinancialYear.Today(app.Clock, await app.TimeZoneAsync());
                            shell.Push(new ReportScreen(shell, app, s, "account",
                                new LedgerBook(ledger.Code, new DateOnly(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1), today)), ReportScreen.Hints);
                        }
                        else
                            vm.Status = "Choose the party first (type the name, then Enter), then F4 opens its ledger.";
                        return true;
                    default:
                        return await voucherKeys(k);
                }
            };
        }
        // Focus is set before ledgers load; only PrilarexException and IOException are caught and
        // shown in the status line.
        Loaded += async (_, _) =>
        {
            FocusDefault();
            try { await vm.LoadLedgersAsync(); }
            catch (Exception ex) when (ex is PrilarexException or IOException) { vm.Status = ex.Message; }
        };

        async Task ExecuteAsync(bool print)
        {
            // The prompt is cleared before the save, so a second Enter does not save again.
            awaitingSave = false;
            prompt.Text = "";
            // The status becomes the view model's own status plus a Saved note when a result came
            // back, plus any confirmation text from MoneyFlow.
            var result = await vm.SaveAsync();
            vm.Status = vm.Status
                + (result == null ? "" : $"      {Edited.Actioned("Saved", app.LanguageOf(s))}")
                + (MoneyFlow.Confirmation(result, print, await app.SavedMessageAsync(s.StoreId)) ?? "");
        }

        // Each list is collapsed while it is empty; called once at setup and again on every change
        // to either collection.
        void RefreshMatches()
        {
            matches.Visibility = vm.PartyMatches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ledgerMatches.Visibility = vm.LedgerMatches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Receipts and payments start at the party search box, journals at the debit ledger, and all
    /// other kinds at the amount.
    /// </summary>
    public override void FocusDefault()
    {
        if (_kind is VoucherKind.Receipt or VoucherKind.Payment) _party.Focus();
        else if (_kind == VoucherKind.Journal) _debit!.Focus();
        else _amount.Focus();
    }
}
