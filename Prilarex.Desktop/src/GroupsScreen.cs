/*
 * Builds the account-groups list: a grid over the view model's items, with a read-only Marked
 * checkbox column first, under a header that holds the search box. Each key goes to the view model
 * first, which returns an action name; the screen then adds or edits a group in a dialog, opens
 * the group's ledgers, asks before deleting, or closes. The list is refreshed when the screen
 * loads and after a dialog that reports success. Loading, the edit dialog and the question key
 * each end by returning focus to the search box.
 */
namespace Prilarex.Desktop;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Prilarex.Data;
using Prilarex.Presentation;

/// <summary>Account groups: Enter lists the ledgers in a group.</summary>
public sealed class GroupsScreen : Screen
{
    private readonly TextBox _search;

    public GroupsScreen(ShellWindow win, AppServices app, Prilarex.Data.Session s)
    {
        var vm = new GroupsViewModel(app);
        DataContext = vm;

        _search = Ui.Box("Search", 240);
        var search = _search;
        search.Name = "GroupSearch";

        var grid = Ui.Grid(vm.Items,
            ("Group", "Indented", 0d, null!),
            ("Under", "Group.Under", 220d, null!),
            ("Kind", "Kind", 120d, null!),
            ("Ledgers", "Group.Ledgers", 80d, "0"));
        // "Marked", the way every Books list shows it.
        grid.Columns.Insert(0, new DataGridCheckBoxColumn
        {
            Header = "Marked",
            Binding = new Binding(nameof(Prilarex.Presentation.GroupItem.Marked)) { Mode = BindingMode.OneWay },
            Width = new DataGridLength(70),
        });
        // The grid cannot take keyboard focus, so typing stays in the search box; its selected row
        // follows vm.Index through BookUi.Follow.
        grid.Focusable = false;
        BookUi.Follow(grid, vm, nameof(GroupsViewModel.Index), () => vm.Index);
        Ui.OnRowClick(grid, i => vm.Index = i);
        grid.MouseDoubleClick += (_, _) =>
        {
            if (vm.Selected != null)
            {
                Open();
            }
        };

        // Returns true when the key was used. It returns false for a key with no action, for
        // Delete while the caret is not at the end of the search text, or when the removal is not
        // confirmed, so the key is passed on instead.
        async Task<bool> KeyAsync(KeyInput k)
        {
            var action = await vm.KeyAsync(k);
            switch (action)
            {
                case "new":
                    // A group is made UNDER the group selected.
                    await EditGroup(null, vm.Selected?.Group.Id);
                    break;
                case "edit":
                    // A system group is the tree the accounts are built from,
                    // so it is not changed.
                    if (vm.Selected!.Group.IsSystem)
                    {
                        MessageBox.Show(Window.GetWindow(this),
                            vm.Selected.Group.Name
                            + " is a system group: the Balance Sheet and the Profit & Loss are built on it, so it is not changed. F2 adds your own sub-group under it.",
                            "Melrotro Prilarex", MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    }
                    // An id with no parent means the existing group is modified in place.
                    await EditGroup(vm.Selected.Group.Id, null);
                    break;
                case "open": Open(); break;
                case "search": _search.Focus(); break;
                case "delete":
                    if (!Ui.CaretAtEnd(_search)) { return false; }
                    if (!await Ui.ConfirmRemoveAsync(this, vm.DeleteQuestion(), () => vm.DeleteAsync(s))) { return false; }
                    break;
                case "back": Close(); break;
                case null: return false;
            }

            return true;
        }

        Keys = KeyAsync;
        // The question key is sent to the view model as an ordinary '?' key, then focus returns to
        // the search box.
        BookUi.OnQuestion(this, () => true, async () =>
        {
            await vm.KeyAsync(KeyInput.Of('?'));
            _search.Focus();
        });

        async Task EditGroup(Guid? id, Guid? parentId)
        {
            // The list is reloaded only when the dialog returns true; a cancelled dialog leaves it
            // as it was.
            if (new GroupEditWindow(app, s, id, parentId) { Owner = Window.GetWindow(this) }
                .ShowDialog() == true)
            {
                await vm.RefreshAsync();
            }

            _search.Focus();
        }

        void Open()
        {
            // The ledgers screen is given vm.Chosen, and its footer hints come from the ledger
            // screen's own key table.
            win.Push(new LedgersScreen(win, app, s, vm.Chosen), BookKeys.Hints(LedgersViewModel.Keys));
        }

        async void BookLoaded(object? sender, RoutedEventArgs e)
        {
            await vm.RefreshAsync();
            _search.Focus();
        }

        var header = new WrapPanel { Margin = new Thickness(6) };
        header.Children.Add(Ui.Text("ACCOUNT GROUPS", 18, bold: true,
            fg: Ui.Header));
        header.Children.Add(Ui.Text("   Search", 13, fg: Ui.Muted));
        header.Children.Add(search);

        var panel = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        panel.Children.Add(BookUi.Foot(GroupsViewModel.Keys));
        var status = Ui.StatusLine(vm);
        DockPanel.SetDock(status, Dock.Bottom);
        panel.Children.Add(status);
        // The grid is added last because a DockPanel stretches its last child over the remaining
        // space, between the header and the footer.
        panel.Children.Add(grid);
        Content = panel;

        Loaded += BookLoaded;
    }

    public override void FocusDefault() => _search.Focus();
}
