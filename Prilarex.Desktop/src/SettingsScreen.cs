using System.Windows;
using System.Linq;
using System.Reflection;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Settings is a book, not a wizard: a contents page lists every page of the policy and billing settings
/// by letter. Type a heading's letter, or click it, to open that page. Ctrl+W saves. A policy page opened
/// by itself shows just that one page.
/// </summary>
public sealed class SettingsScreen : Screen
{
    private readonly SettingsViewModel _vm;
    public SettingsScreen(AppServices app, Session s, Action saved)
    {
        this.Table = ScreenKeys.Settings; _vm = new SettingsViewModel(app, s);
        var list = new StackPanel { Margin = new(10) };
        var search = new TextBox { Width = 260, FontSize = 14, Margin = new(4) };
        var editors = new Dictionary<string, FrameworkElement>();
        FrameworkElement? firstEditor = null;
        var heading = Ui.Text(_vm.Heading, 18, true, Ui.Header);
        var searchLabel = Ui.Text("   Search in all", 13, false, Ui.Muted);
        var saveButton = Ui.Btn("Save (Ctrl+W)", async () => { await _vm.SaveAsync(); RestoreFocus(); }, true);
        var note = Ui.Text("", 12, false, Ui.Muted);
        note.Margin = new(10, 0, 10, 4);
        note.TextWrapping = TextWrapping.Wrap;
        // The contents: a letter index. Type a heading's letter and that page opens.
        var index = new StackPanel { Margin = new(16, 8, 16, 8), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 340 };
        var pageView = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Ui.EnterMovesNext(list);
        var promptBox = new SaveChangesBox(async a => { await _vm.AnswerAsync(a); RestoreFocus(); });

        void RenderList()
        {
            list.Children.Clear();
            foreach (var (key, caption, help) in _vm.Visible)
            {
                // A key that BillingProfile does not declare is read from the policy; a name
                // present on both is edited on the profile.
                object holder = typeof(BillingProfile).GetProperty(key) == null ? _vm.Policy : _vm.Profile;
                var property = holder.GetType().GetProperty(key)!;
                FrameworkElement editor = key == "PrintFormat" ? Ui.Layouts(key, holder, _vm.Policy.PrintFormat, 220)
                    : key == "CashierBalances" ? Ui.Choices(key, holder, BalanceRule.Choices.Select(v => ((object)v, BalanceRule.Words(v))), 380)
                    : property.PropertyType == typeof(bool) ? Ui.Check("", key, holder)
                    : Ui.Box(key, property.PropertyType != typeof(string) ? 90
                        : key.StartsWith("BillTerms", StringComparison.Ordinal) || key == "ReceiptFooter" ? 420 : 260,
                        property.PropertyType != typeof(string), holder);
                editor.HorizontalAlignment = HorizontalAlignment.Left;
                editor.VerticalAlignment = VerticalAlignment.Center;
                var row = new DockPanel { Margin = new(0, 3, 0, 3), LastChildFill = false };
                var caps = new StackPanel { Width = 380 };
                // The English caption, then its Hindi line.
                caps.Children.Add(Ui.Text(caption, 14, true));
                caps.Children.Add(new HindiLine(caption, CaptionSlot.FieldCaption) { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
                if (help != "")
                {
                    var helpNote = Ui.Text(help, 11, false, Ui.Muted); helpNote.TextWrapping = TextWrapping.Wrap;
                    caps.Children.Add(helpNote);
                }
                DockPanel.SetDock(caps, Dock.Left); row.Children.Add(caps);
                row.Children.Add(editor);
                list.Children.Add(row);
            }
            MapEditors();
        }

        // Records the editor of each field this page shows, in order, so focus can find it.
        void MapEditors()
        {
            editors.Clear(); firstEditor = null;
            var keys = _vm.Visible.Select(v => v.Key).ToList();
            // Rows and keys line up by position; the bound stops at the shorter list, so a field
            // whose row is missing or not a two-child DockPanel gets no editor entry and focus
            // cannot reach it.
            for (int i = 0; i < keys.Count && i < list.Children.Count; i++)
                if (list.Children[i] is DockPanel row && row.Children is { Count: 2 }
                                                      && row.Children[1] is FrameworkElement editor)
                {
                    editors[keys[i]] = editor;
                    firstEditor ??= editor;
                }
            // Entering (or re-rendering) a page starts on its first field.
            if (_vm.Page is { Letter: null } && !list.IsKeyboardFocusWithin) FocusFirstField();
        }

        void RenderIndex()
        {
            index.Children.Clear();
            for (int i = 0; i < _vm.IndexPages.Count; i++)
            {
                var p = _vm.IndexPages[i];
                bool selected = i == _vm.IndexRow;
                var letter = Ui.Text(p.Letter?.ToString() ?? "", 15, true, selected ? Brushes.White : Ui.Header);
                letter.Width = 30; letter.TextAlignment = TextAlignment.Center;
                var row = new DockPanel
                {
                    Background = selected ? Ui.Header : Brushes.Transparent,
                    Margin = new(0, 1, 0, 1)
                };
                row.Children.Add(letter);
                row.Children.Add(new CaptionText(p.Title, CaptionSlot.FieldCaption,
                    Ui.Text(p.Title, 14, selected, selected ? Brushes.White : Brushes.Black), 14));
                AutomationProperties.SetName(row, $"{p.Letter} {p.Title}");
                // Clicking a heading opens that page, the same as typing its letter.
                row.MouseLeftButtonUp += (_, _) => _vm.OpenPage(p);
                index.Children.Add(row);
            }
        }

        void Sync()
        {
            heading.Text = _vm.Heading;
            bool onIndex = _vm.Page is null;
            bool onPage = _vm.Page is { Letter: not null };
            index.Visibility = onIndex ? Visibility.Visible : Visibility.Collapsed;
            pageView.Visibility = onIndex ? Visibility.Collapsed : Visibility.Visible;
            // The label reads "Search in all" only on the page whose Id is "search"; any other
            // lettered page searches just itself.
            searchLabel.Text = _vm.Page?.Id == "search" ? "   Search in all" : "   Find on this page";
            // The search box shows only on lettered pages, so a page opened by itself has none.
            searchLabel.Visibility = search.Visibility = onPage ? Visibility.Visible : Visibility.Collapsed;
            saveButton.Visibility = onIndex ? Visibility.Collapsed : Visibility.Visible;
            note.Text = _vm.Page?.Note ?? "Choose a page: its letter, or ↑ ↓ and Enter. Esc goes back.";
            RenderIndex();
            promptBox.Show(_vm.Prompt);
        }

        // On a page, the first field gets keyboard focus, so Tab and the arrows work at once.
        void FocusFirstField()
        {
            // Deferred to Loaded priority so the rows rendered just before exist and can take
            // focus.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // An open save prompt keeps focus; moving it to a field would hide the question.
                if (_vm.Prompt is not null) return;
                // A field still needing a value wins over the page's usual starting point.
                if (_vm.Missing != "" && editors.TryGetValue(_vm.Missing, out var target)) { target.Focus(); return; }
                if (_vm.Page is null) { System.Windows.Input.Keyboard.Focus(this); return; }
                // A page with a search box goes to it: finding a heading is faster than scanning the page.
                if (_vm.Page.Letter is { }) { search.Focus(); search.CaretIndex = search.Text.Length; return; }
                firstEditor?.Focus();
            }), DispatcherPriority.Loaded);
        }

        // After saving or answering, focus goes to the field that still needs a value.
        void RestoreFocus()
        {
            if (_vm.Missing != "" && editors.TryGetValue(_vm.Missing, out var target)) target.Focus();
        }

        search.TextChanged += (_, _) => { _vm.Search = search.Text; RenderList(); };
        search.PreviewKeyDown += (_, e) =>
        {
            // Enter in the search box goes down to the first field.
            if (e.Key == Key.Enter && firstEditor is not null) { firstEditor.Focus(); e.Handled = true; }
        };

        var status = Ui.StatusLine(_vm, "Status");
        var top = new WrapPanel { Margin = new(6), Children = { heading, searchLabel, search, saveButton } };
        var layout = new DockPanel();
        DockPanel.SetDock(top, Dock.Top); layout.Children.Add(top);
        DockPanel.SetDock(status, Dock.Bottom); layout.Children.Add(status);
        DockPanel.SetDock(note, Dock.Top); layout.Children.Add(note);
        layout.Children.Add(new Grid { Children = { pageView, index, promptBox } });

        _vm.PropertyChanged += (_, e) =>
        {
            // Setting the search text raises TextChanged, which renders the list, so the list is
            // rendered directly only when the text already matches; otherwise it would render
            // twice.
            if (e.PropertyName == "Page") { if (search.Text != _vm.Search) search.Text = _vm.Search; else RenderList(); Sync(); FocusFirstField(); }
            else if (e.PropertyName == "IndexRow") RenderIndex();
            else if (e.PropertyName == nameof(SettingsViewModel.Prompt))
            {
                promptBox.Show(_vm.Prompt);
                if (_vm.Prompt is null) FocusFirstField();
            }
        };
        _vm.Done += Close;
        _vm.Open += screen => (Window.GetWindow(this) as ShellWindow)?.Go(screen);
        _vm.SettingsSaved += saved;
        Sync();

        Content = layout;
        DataContext = _vm;
        Keys = async k =>
        {
            // Enter picks from an open picker list first; only when none is open does the page act on it.
            if (k.Key == K.Enter && IsPickerOpen()) return false;
            bool handled = await _vm.KeyAsync(k);
            // Focus is restored after every key, handled or not, so a save that reports a missing
            // field lands on it.
            RestoreFocus();
            return handled;
        };
        // Rendering waits for the load, since Visible and the bound holders are filled by it.
        Loaded += async (_, _) => { await _vm.LoadAsync(); RenderList(); search.Focus(); };
    }

    /// <summary>Opens Settings restricted to the given page.</summary>
    public SettingsScreen(AppServices app, Session s, Action saved, string page) : this(app, s, saved) => _vm.Only = page;

    // True while a picker's list is open or one of its items has focus.
    internal static bool IsPickerOpen()
        => Keyboard.FocusedElement is ComboBoxItem
           || Keyboard.FocusedElement is ComboBox { IsDropDownOpen: true };
}

/// <summary>Users: add a user, change a selected user's PIN or passphrase, remove a user who has left,
/// or change your own passphrase.</summary>
public sealed class UsersScreen : Screen
{
    public static System.Windows.Controls.DataGrid UserList(System.Collections.IEnumerable users)
        => Ui.ShowAs(Ui.Grid(users, ("Name", "Name", 0), ("User", "Username", 140), ("Role", "Role", 100),
            ("Active", "Active", 70)), "Active", Ui.YesNo);

    public UsersScreen(ShellWindow win, AppServices app, Session s)
    {
        var vm = new UsersViewModel(app, s);
        DataContext = vm;
        Table = ScreenKeys.Users;
        var grid = UserList(vm.Users);
        var newPin = new PasswordBox { Width = 200, Margin = new(2) };
        var username = Ui.Box("Username", 140);
        var pin = Ui.Pin(p => vm.Pin = p);
        // When the view model clears the PIN, the password box follows, so a typed passphrase does not linger.
        vm.PropertyChanged += (_, e) =>
        {
            // Only an empty view model PIN clears the box, and only when it holds text, so
            // clearing does not echo back through the setter.
            if (e.PropertyName == nameof(UsersViewModel.Pin) && vm.Pin == "" && pin.Password != "") pin.Clear();
        };

        async Task Add()
        {
            await vm.AddAsync();
            // Missing names the first field the add rejected; focus goes there so it can be
            // corrected at once.
            if (vm.Missing == "Username") username.Focus();
            else if (vm.Missing == "Pin") pin.Focus();
        }

        async Task ChangeSelected()
        {
            // The new-PIN box is cleared even with no selection, so a typed secret never stays
            // behind.
            if (grid.SelectedItem is UserInfo u) await vm.ChangePinAsync(u.Id, newPin.Password);
            newPin.Clear();
        }

        var content = new StackPanel { Margin = new(10) };
        content.Children.Add(Ui.Text("USERS, PINs & PASSPHRASES", 18, true, Ui.Header));
        content.Children.Add(Ui.Form(("Name", Ui.Box("Name", 200)), ("User name", username),
            ("Role", Ui.Combo(vm.Roles, "Role", 120)),
            ("PIN / passphrase", pin),
            ("", Ui.Bound(nameof(UsersViewModel.PinHint), 12))));
        content.Children.Add(Ui.Left(Ui.Btn("Add user", async () => await Add(), true)));
        content.Children.Add(grid);
        content.Children.Add(new WrapPanel
        {
            Children =
            {
                Ui.Text("New PIN / passphrase for selected user", 13),
                newPin,
                Ui.Btn("Change", async () => await ChangeSelected()),
                Ui.Btn("Remove selected user (staff left)", async () =>
                {
                    if (grid.SelectedItem is not UserInfo u) { vm.Status = "Select a user."; return; }
                    // The message says the user's bills stay; removal needs an explicit Yes.
                    if (MessageBox.Show($"Remove {u.Name} ({u.Username})? They can no longer sign in or approve. Their bills stay.",
                            "Remove user", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        await vm.RemoveAsync(u.Id);
                }),
                Ui.Btn("Change MY passphrase", () => new ChangeSecretWindow(app, s) { Owner = Window.GetWindow(this) }.ShowDialog()),
            }
        });
        content.Children.Add(Ui.StatusLine(vm));
        Content = new ScrollViewer { Content = content };
        // Esc closes; a key that opens the selected user goes there; a save key adds, or changes the PIN
        // when the new-PIN box has focus.
        Keys = async k =>
        {
            if (k.Key == K.Esc) { Close(); return true; }
            // Opening a route is checked before the save keys, so a key that both opens and saves
            // opens.
            if (UsersViewModel.Opens(k, grid.SelectedItem as UserInfo) is { } route)
            {
                win.Go(route.Screen, route.Arg);
                return true;
            }
            if (!Ui.SavesForm(k)) return false;
            // Which action a save key runs depends on keyboard focus: the new-PIN box changes the
            // selected user's PIN, anywhere else adds a user.
            if (newPin.IsKeyboardFocused) await ChangeSelected();
            else await Add();
            return true;
        };
        Loaded += async (_, _) => await vm.LoadAsync();
    }
}
