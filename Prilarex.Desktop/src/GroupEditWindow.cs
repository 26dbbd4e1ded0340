/*
 * Builds a modal dialog that creates or modifies a group, with a name box, an "under group" box
 * that filters a pane of matching groups, an error line and Save and Cancel buttons, all bound to
 * a GroupEditViewModel. Once the window has loaded, the view model is filled from the id and
 * parent id and the name box gets focus. While the under box has focus, Up, Down and Enter go to
 * the matching pane first. Esc closes the dialog, and any key listed in the view model's key table
 * is passed to the view model. After a save attempt, Done either closes the dialog with SavedId
 * set or moves focus to the field the view model names.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>Group masters: create under an existing one, or modify one</summary>
public sealed class GroupEditWindow : Window
{
    /// <summary>
    /// Set only by Done, after the view model reports a saved id with an empty Error; it stays null
    /// when the dialog is cancelled.
    /// </summary>
    public Guid? SavedId { get; private set; }

    public GroupEditWindow(AppServices app, Session s, Guid? id, Guid? parentId)
    {
        var vm = new GroupEditViewModel(app, s);
        DataContext = vm;
        // A null id gives the "new" title; both ids are passed to LoadAsync only when the window
        // loads.
        Title = id is null ? "New group (F2)" : "Modify group (F3)";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var name = Ui.Box("Name", 300);
        name.Name = "GroupName";
        var under = Ui.Box("Text", 300, false, vm.Under);
        under.Name = "UnderGroup";

        var matches = Ui.Grid(vm.Under.Matches,
            ("Group", "Indented", 0, null),
            ("Under", "Under", 170, null));
        matches.Focusable = false;
        matches.Height = 170;
        matches.Width = 440;
        // The pane is shown only while the picker has candidates, so an empty match list collapses
        // it instead of leaving a blank grid.
        vm.Under.Matches.CollectionChanged += (_, _) =>
            matches.Visibility = vm.Under.Matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BookUi.Follow(matches, vm.Under, nameof(GroupPicker.Index), () => vm.Under.Index);

        var error = Ui.Bound(nameof(GroupEditViewModel.Error), 13, true);
        error.Foreground = Ui.ErrorBrush;
        error.TextWrapping = TextWrapping.Wrap;
        error.MaxWidth = 520;

        var panel = new StackPanel { Margin = new Thickness(10) };
        panel.Children.Add(Ui.Form(
            ("Group name", name),
            ("Under group", under),
            ("", matches)));
        panel.Children.Add(error);

        // Maps the view model's FocusField to a control; any other value, including an empty one,
        // leaves focus where it is.
        void Land(string field)
        {
            if (field == nameof(GroupEditViewModel.Name)) name.Focus();
            else if (field == "Group") under.Focus();
        }

        void Done()
        {
            // The dialog stays open unless there is a SavedId and Error is empty; for example, a
            // saved id with a non-empty error still returns focus to the flagged field.
            if (vm.SavedId is not { } saved || vm.Error != "")
            {
                Land(vm.FocusField);
                return;
            }
            SavedId = saved;
            ShellWindow.Saved("Group saved: " + vm.Name.Trim());
            DialogResult = true;
        }

        async Task Key(KeyInput k)
        {
            await vm.KeyAsync(k);
            // Only a key whose action is "save" can close the dialog; every other handled key just
            // moves focus to whatever field the view model now names.
            if (BookKeys.ActionFor(GroupEditViewModel.Keys, k) == "save") Done();
            else Land(vm.FocusField);
        }
        // A click selects the row and picks it in one step, like moving with Up or Down and then
        // pressing Enter.
        Ui.OnRowClick(matches, i => { vm.Under.Index = i; vm.Under.Pick(); });

        var save = Ui.Btn("Save (PgDn / Ctrl+W)", async () =>
        {
            await vm.SaveAsync();
            Done();
        }, true);
        save.Name = "SaveGroup";
        save.MinWidth = 160;
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 4),
            Children =
            {
                save,
                Ui.Btn("Cancel (Esc)", () => DialogResult = false),
            },
        });

        var page = new DockPanel();
        page.Children.Add(BookUi.Foot(GroupEditViewModel.Keys));
        page.Children.Add(panel);
        Content = page;
        Ui.FitScreen(this);
        Loaded += async (_, _) =>
        {
            await vm.LoadAsync(id, parentId);
            // Sets the pane's visibility once after loading, whether or not the load raised a
            // collection change.
            matches.Visibility = vm.Under.Matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            name.Focus();
        };
        PreviewKeyDown += async (_, e) =>
        {
            if (KeyMap.From(e) is not { } k) return;
            // Up/Down walk the matching pane, Enter picks from it
            if (under.IsKeyboardFocusWithin && k.Mods == Mods.None && !k.NumLockOff
                && vm.Under.Matches.Count > 0)
            {
                if (k.Key == K.Down) { e.Handled = true; vm.Under.Move(1); return; }
                if (k.Key == K.Up) { e.Handled = true; vm.Under.Move(-1); return; }
                // Focus moves to Save only when Pick reports success; otherwise it stays in the
                // under box.
                if (k.Key == K.Enter) { e.Handled = true; if (vm.Under.Pick()) save.Focus(); return; }
            }
            if (k.Key == K.Esc && k.Mods == Mods.None)
            {
                e.Handled = true;
                DialogResult = false;
                return;
            }
            // Keys missing from the table are left unhandled, so the text boxes still receive
            // them.
            if (BookKeys.ActionFor(GroupEditViewModel.Keys, k) is null) return;
            e.Handled = true;
            await Key(k);
        };
        // Sends a '?' key through the same Key path as the table keys; the first delegate reports
        // whether the under box holds focus.
        BookUi.OnQuestion(this, () => under.IsKeyboardFocusWithin, () => Key(KeyInput.Of('?')));
    }
}
