namespace Prilarex.Desktop;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Prilarex.Data;
using Prilarex.Presentation;

/// <summary>New ledger (F2) or modify one (F3): a dialog, not a screen.</summary>
public sealed class LedgerEditWindow : Window
{
    /// <summary>
    /// Set only when a save succeeds and the dialog closes with true; stays null on Esc, Cancel or
    /// a failed save.
    /// </summary>
    public Prilarex.Data.Services.LedgerRow? Saved { get; private set; }

    /// <summary>
    /// A null id opens the form for a new ledger, any other id for modifying one. groupId and
    /// prefill go to the ViewModel's LoadAsync when the window loads.
    /// </summary>
    public LedgerEditWindow(AppServices app, Prilarex.Data.Session s, Guid? id, Guid? groupId = null, string? prefill = null)
    {
        var vm = new LedgerEditViewModel(app, s);
        DataContext = vm;
        Title = id is null ? "New ledger (F2)" : "Modify ledger (F3)";
        Width = 620;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var name = Ui.Box("Name", 320);
        name.Name = "LedgerName";
        var alias = Ui.Box("Alias", 220);
        var under = Ui.Box("Text", 300, source: vm.Under);
        under.Name = "UnderGroup";
        var matches = Ui.Grid(vm.Under.Matches,
            ("Group", "Indented", 0d, null!),
            ("Under", "Under", 170d, null!));
        // The grid takes no keyboard focus: Down, Up and Enter reach it through the Under box, so
        // typing never leaves the search text.
        matches.Focusable = false;
        matches.Height = 170;
        matches.Width = 470;
        // An empty DataGrid is a thick bordered box: show it only while there
        // is a match, so the form does not grow a dead rectangle on a fresh
        // screen. The list is bound to the ViewModel and rebuilt as it filters.
        void ShowMatches() => matches.Visibility =
            vm.Under.Matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Matches is rebuilt while the user types, so visibility is worked out again on every
        // change instead of once.
        vm.Under.Matches.CollectionChanged += (_, _) => ShowMatches();
        BookUi.Follow(matches, vm.Under, nameof(GroupPicker.Index),
            () => vm.Under.Index);

        var opening = Ui.Box("Opening", 130, numeric: true);
        opening.Name = "LedgerOpening";
        // A row click sets the index before Pick, so Pick takes the clicked row and not the one
        // highlighted before.
        Ui.OnRowClick(matches, i =>
        {
            vm.Under.Index = i;
            vm.Under.Pick();          // one click fills the box; no Enter needed
            opening.Focus();
        });

        var ifsc = Ui.Box("Ifsc", 130);
        var bankNo = Ui.Box("BankAccountNo", 220);
        var branch = Ui.Box("BankBranch", 220);

        var openingRow = new StackPanel { Orientation = Orientation.Horizontal };
        openingRow.Children.Add(opening);
        openingRow.Children.Add(Ui.Combo(LedgerEditViewModel.Sides, "Side", 60));

        var form = Ui.Form(
            ("Ledger name", name),
            ("Alias", alias),
            ("Under group", under),
            ("", matches),
            ("Opening balance", openingRow));

        // A bank ledger also names its account number, IFSC and branch.
        var bankForm = Ui.Form(
            ("Bank account number", bankNo),
            ("IFSC", ifsc),
            ("Branch", branch));
        // The bank boxes stay in the form but collapse while IsBank is false, so the form keeps
        // its height for other ledgers.
        bankForm.SetBinding(VisibilityProperty, new Binding(nameof(LedgerEditViewModel.IsBank))
            { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
        var error = Ui.Bound(nameof(LedgerEditViewModel.Error), 13, bold: true);
        error.Foreground = Ui.ErrorBrush;
        error.TextWrapping = TextWrapping.Wrap;
        error.MaxWidth = 580;

        // What a system ledger is locked to: it can be neither deleted nor
        // moved outside its own primary group, so the form states that plainly.
        var system = Ui.Text("", 12, fg: Ui.Muted);
        system.TextWrapping = TextWrapping.Wrap;
        system.MaxWidth = 580;

        void FocusName(string field)
        {
            TextBox? box = field switch
            {
                nameof(vm.Name) => name,
                nameof(vm.Alias) => alias,
                "Group" => under,
                nameof(vm.Opening) => opening,
                nameof(vm.Ifsc) => ifsc,
                nameof(vm.BankAccountNo) => bankNo,
                nameof(vm.BankBranch) => branch,
                _ => null,
            };
            box?.Focus();
        }

        // Save closes the dialog after the ViewModel has acted on the key; any other key moves
        // focus to the field the ViewModel names.
        async Task KeyAsync(KeyInput k)
        {
            await vm.KeyAsync(k);
            // The action is looked up again here because KeyAsync on the ViewModel does not say
            // which action it ran.
            if (BookKeys.ActionFor(LedgerEditViewModel.Keys, k) == "save")
            {
                SaveAndClose();
            }
            else
            {
                FocusName(vm.FocusField);
            }
        }

        // async void because it is a button handler; SaveAndClose itself checks whether the save
        // worked.
        async void DoSave()
        {
            await vm.SaveAsync();
            SaveAndClose();
        }

        // Loading waits for Loaded, so the ViewModel fills in after the window is built;
        // ShowMatches runs again because the load may already have filled Matches.
        async void BookLoaded(object sender, RoutedEventArgs e)
        {
            await vm.LoadAsync(id, groupId, prefill);
            ShowMatches();
            // A system ledger cannot be removed and moves only within its own
            // primary group, so its form says so instead of leaving the
            // User free to wonder why Delete does nothing and Group is fixed.
            if (vm.IsSystem)
            {
                system.Text = vm.Name + " is a system ledger: Melrotro Prilarex posts to it, so it is never deleted, and it moves only to a group under its own primary group.";
            }

            name.Focus();
        }

        async void BookKey(object? sender, KeyEventArgs e)
        {
            var k = KeyMap.From(e);
            if (k == null)
            {
                return;
            }

            var key = k.Value;
            // Arrows and Enter are taken from the window only while the Under box has focus, no
            // modifier is held and there is a match. Otherwise they fall through to the ordinary
            // key handling.
            if (under.IsKeyboardFocusWithin && key.Mods == Mods.None && !key.NumLockOff
                && vm.Under.Matches.Count > 0)
            {
                if (key.Key == K.Down)
                {
                    e.Handled = true;
                    vm.Under.Move(1);
                    return;
                }

                if (key.Key == K.Up)
                {
                    e.Handled = true;
                    vm.Under.Move(-1);
                    return;
                }

                if (key.Key == K.Enter)
                {
                    e.Handled = true;
                    // Focus stays on Under when Pick takes nothing, so the user can go on typing.
                    if (vm.Under.Pick())
                    {
                        opening.Focus();  // Enter takes the group and moves to Opening
                    }
                    return;
                }
            }

            if (key.Key == K.Esc && key.Mods == Mods.None)
            {
                e.Handled = true;
                // Setting DialogResult closes the modal dialog, so Saved stays null.
                DialogResult = false;  // Esc drops the whole entry: nothing posts
                return;
            }

            // Keys outside the ledger key table are left unhandled, so text boxes still get
            // ordinary typing.
            if (BookKeys.ActionFor(LedgerEditViewModel.Keys, key) == null)
            {
                return;
            }

            e.Handled = true;
            await KeyAsync(key);
        }

        var body = new StackPanel { Margin = new Thickness(10) };
        body.Children.Add(form);
        body.Children.Add(bankForm);
        body.Children.Add(system);
        body.Children.Add(error);
        var save = Ui.Btn("Save (PgDn / Ctrl+W)", DoSave, primary: true);
        save.Name = "SaveLedger";
        save.MinWidth = 160;
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 4),
            Children = { save, Ui.Btn("Cancel (Esc)", () => DialogResult = false) },
        });
        body.Children.Add(Ui.Text("Enter = next box. Under group: type to find, Down / Up to choose, Enter to take it.",
            12, fg: Ui.Muted));

        var panel = new DockPanel();
        panel.Children.Add(BookUi.Foot(LedgerEditViewModel.Keys));
        panel.Children.Add(body);
        Content = panel;
        Ui.FitScreen(this, scroll: true);

        Loaded += BookLoaded;
        PreviewKeyDown += BookKey;
        // Pressing ? opens help unless the Under box has focus, where ? is typed as search text.
        BookUi.OnQuestion(this, () => under.IsKeyboardFocusWithin, () => KeyAsync(KeyInput.Of('?')));

        void SaveAndClose()
        {
            var saved = vm.Saved;
            // A save that returned no row, or left any error text, keeps the dialog open and moves
            // focus to the field that failed.
            if (saved is null || vm.Error != "")
            {
                FocusName(vm.FocusField);
                return;
            }

            Saved = saved;
            ShellWindow.Saved("Ledger saved: " + saved.Name);
            DialogResult = true;
        }
    }
}
