/*
 * Shows the accounts book: a search box and a grid of accounts whose selection follows the view
 * model's Index. Each key goes first to the view model, which answers with an action name or null,
 * and the screen carries that action out: opening the editor for a new or selected account,
 * opening the account's report, focusing the search, deleting after a confirmation, or closing. On
 * load the list is filled either for the given groups or in full.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Controls = System.Windows.Controls;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;
/// <summary>
/// The Ledgers/Accounts book: a searchable list of accounts with their
/// balances, and the create/edit/open moments bound to the keyboard.
/// </summary>
public sealed class LedgersScreen : Screen
{
    private readonly TextBox _search;

    public LedgersScreen(ShellWindow win, AppServices app, Session s, IReadOnlyList<Guid>? groups = null)
    {
        // Set as DataContext so the search box, the Balance Only check and the status line bind to
        // it.
        var vm = new LedgersViewModel(app);
        DataContext = vm;
        var search = _search = Ui.Box("Search", 280);
        search.Name = "LedgerSearch";
        var grid = Ui.Grid(vm.Items,
            ("Code", nameof(LedgerRow.Code), 90, null),
            ("Ledger", nameof(LedgerRow.Name), 0, null),
            ("Alias", nameof(LedgerRow.Alias), 130, null),
            ("Group", nameof(LedgerRow.Group), 220, null),
            ("Balance", nameof(LedgerRow.BalanceDrCr), 160, "{0}"));
        // The grid never takes focus, so typed keys keep going to the search box.
        grid.Focusable = false;
        // Whenever Index changes, the grid selects and scrolls to that row, and a row click writes
        // back into Index, keeping the two in step.
        BookUi.Follow(grid, vm, nameof(vm.Index), () => vm.Index);
        Ui.OnRowClick(grid, i => vm.Index = i);

        // Opens the editor for an existing account, or a new one pre-filled with the
        // only shown group and the typed search; returns whether it was saved.
        bool RunEditor(Guid? id, string typed) => new LedgerEditWindow(
            app, s, id,
            !id.HasValue && vm.Groups.Count == 1 ? vm.Groups[0] : null,
            !id.HasValue && typed != "" ? typed : null)
        { Owner = Window.GetWindow(this) }.ShowDialog() == true;

        // Refreshes the list only when the editor reports a save, and puts focus back in the
        // search box either way.
        async Task Open(Guid? id)
        {
            // The search is trimmed before the editor sees it: typing "  Cash " pre-fills a new
            // account with "Cash", while a blank search pre-fills nothing.
            if (RunEditor(id, vm.Search.Trim()))
                await vm.RefreshAsync();
            search.Focus();
        }

        async Task Show()
        {
            // When the view model gives no book, nothing is pushed and the screen stays as it is.
            if (await vm.BookAsync() is { } book)
                win.Push(new ReportScreen(win, app, s, "account", book), ReportScreen.Hints);
        }

        grid.MouseDoubleClick += async (_, _) => await Show();
        Keys = async k =>
        {
            // A null answer means the view model did not take the key, so false is returned; every
            // named action returns true unless it returns early.
            switch (await vm.KeyAsync(k))
            {
                case null:
                    return false;
                case "new":
                    await Open(null);
                    break;
                case "edit":
                    await Open(vm.Selected.Id);
                    break;
                case "open":
                    await Show();
                    break;
                case "search":
                    search.Focus();
                    break;
                // Delete answers only with the caret at the end of the search box.
                case "delete":
                    if (!Ui.CaretAtEnd(search))
                        return false;
                    // This is awaited before the confirmation is shown.
                    await vm.AnsweredAsync();
                    return await Ui.ConfirmRemoveAsync(this, vm.DeleteQuestion(), () => vm.DeleteAsync(s));
                case "back":
                    Close();
                    break;
            }
            return true;
        };
        Loaded += async (_, _) =>
        {
            // Given a non-empty group list, only those groups are shown; a null or empty list
            // loads the whole book.
            if (groups is { Count: > 0 })
                await vm.ShowGroupsAsync(groups);
            else
                await vm.RefreshAsync();
            search.Focus();
        };
        // The ? character is always taken here and passed to the view model as a key, with focus
        // sent back to the search box.
        BookUi.OnQuestion(this,
            when: () => true,
            act: async () => { await vm.KeyAsync(KeyInput.Of('?')); search.Focus(); });
        var strip = new WrapPanel { Margin = new Thickness(6) };
        strip.Children.Add(Ui.Text("LEDGERS / ACCOUNTS", 18, true, Ui.Header));
        strip.Children.Add(Ui.Text("   Search name / alias / code", 13, false, Ui.Muted));
        strip.Children.Add(search);
        strip.Children.Add(Ui.Check("Balance Only (F10)", nameof(vm.BalanceOnly)));
        var wrap = new DockPanel();
        // The foot line is docked at the bottom first and the status line after it, so the status
        // line sits just above the help line and the grid fills what is left.
        DockPanel.SetDock(strip, Dock.Top);
        wrap.Children.Add(strip);
        wrap.Children.Add(BookUi.Foot(LedgersViewModel.Keys));
        var last = Ui.StatusLine(vm, "Status");
        DockPanel.SetDock(last, Dock.Bottom);
        wrap.Children.Add(last);
        wrap.Children.Add(grid);
        Content = wrap;
    }

    public override void FocusDefault() => _search.Focus();
}
