/*
 * Lists party lines from PartyGstViewModel in a grid and edits the selected line through three
 * boxes bound to Selected. The view model owns the current row: Select writes vm.Index, and the
 * PropertyChanged handler moves the grid to match. All keys go through one handler. While a box
 * has focus, Enter steps from GSTIN to state code to GST type and then to the next row, and other
 * keys go to the box. Otherwise the arrow and page keys move the row, Enter starts editing, F6 and
 * F8 call the view model, and Esc closes after confirming unsaved changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Party GST numbers and states: the parties listed with their GSTIN, state code
/// and GST type and what needs fixing, corrected one line at a time. F6 moves to
/// the next kind of party, F8 toggles the list of problems, Ctrl+W saves.
/// </summary>
public sealed class PartyGstScreen : Screen
{
    public PartyGstScreen(AppServices app, Data.Session s)
    {
        var vm = new PartyGstViewModel(app, s);
        DataContext = vm;

        var grid = Ui.Grid(vm.Lines,
            ("Party", nameof(PartyGstLine.Name), 0.0, null),
            ("Kind", nameof(PartyGstLine.KindName), 75.0, null),
            ("Mobile", nameof(PartyGstLine.Phone), 100.0, null),
            ("GSTIN", nameof(PartyGstLine.Gstin), 150.0, null),
            ("State", nameof(PartyGstLine.StateCode), 45.0, null),
            ("Type", nameof(PartyGstLine.Type), 105.0, null),
            ("Supply", nameof(PartyGstLine.Supply), 60.0, null),
            ("Typed", nameof(PartyGstLine.Edited), 50.0, null),
            ("What to fix", nameof(PartyGstLine.Problem), 0.0, null));
        // The grid never takes keyboard focus, so rows move only through the Keys handler and
        // Select, not through the grid's own key handling.
        grid.Focusable = false;

        var gstin = Ui.Box("Selected.Gstin", 180);
        gstin.CharacterCasing = CharacterCasing.Upper;
        // Typing is capped at a full 15-character GSTIN, a two-character state code and a
        // one-letter GST type, and letters are forced to upper case.
        gstin.MaxLength = 15;
        var state = Ui.Box("Selected.StateCode", 50);
        state.MaxLength = 2;
        var type = Ui.Box("Selected.GstType", 30);
        type.CharacterCasing = CharacterCasing.Upper;
        type.MaxLength = 1;
        var heading = Ui.Bound("Selected.Name", 13, bold: true);

        // Keeps the grid selection and scroll in step whenever the row changes, whether the change
        // comes from Select or from inside the view model.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(vm.Index) or nameof(vm.Selected))
            {
                grid.SelectedIndex = vm.Index;
                if (grid.SelectedItem is not null) grid.ScrollIntoView(grid.SelectedItem);
            }
        };

        // Clamps the index into the list, so moves past either end stop on the first or last line.
        // For example, with 5 lines at index 3, PageDown asks for 23 and lands on 4. An empty list
        // leaves Index unchanged.
        void Select(int i)
        {
            if (vm.Lines.Count == 0) return;
            vm.Index = Math.Clamp(i, 0, vm.Lines.Count - 1);
        }

        // Clicking a row only moves the selection.
        Ui.OnRowClick(grid, Select);

        Keys = async k =>
        {
            // Ctrl+W saves from any row: what is typed stays, and if it is refused
            // the cursor goes straight to that field.
            if (k.Key == K.Char && k.Ctrl && k.Ch == 'W')
            {
                // On a refused save, the reported field name picks the box: "StateCode" and
                // "RegType" go to their own boxes, and any other name goes to the GSTIN box.
                // Otherwise focus returns to the screen, so the next keys move rows.
                if (!await vm.SaveAsync() && vm.Field is not null)
                {
                    var box = vm.Field switch
                    {
                        "StateCode" => state, "RegType" => type, _ => gstin,
                    };
                    box.Focus();
                }
                else Keyboard.Focus(this);
                return true;
            }

            // True while any of the three edit boxes has focus; it decides whether a key belongs
            // to the box or to row navigation.
            var editing = gstin.IsKeyboardFocused || state.IsKeyboardFocused || type.IsKeyboardFocused;

            // Enter moves from the GSTIN to the state code, to the GST type where the
            // party needs one, and then on to the next row.
            if (k.Key == K.Enter && gstin.IsKeyboardFocused)
            {
                state.Focus();
                return true;
            }
            // This test must come before the next block; otherwise Enter in the state code would
            // jump to the next row and skip the GST type.
            if (k.Key == K.Enter && state.IsKeyboardFocused && vm.Selected is { NeedsType: true })
            {
                type.Focus();
                return true;
            }
            // Reached from the state code only when the party needs no GST type, and from the GST
            // type always; either way the line is finished and the next row is selected.
            if (k.Key == K.Enter && editing)
            {
                if (state.IsKeyboardFocused || type.IsKeyboardFocused)
                {
                    Select(vm.Index + 1);
                    Keyboard.Focus(this);
                    return true;
                }
            }
            if (k.Key == K.Esc && editing)
            {
                Keyboard.Focus(this);
                return true;
            }
            // Any other key, such as letters or arrows, is left for the focused box.
            if (editing) return false;

            switch (k.Key)
            {
                // Enter on a row starts editing at its GSTIN; with no selected line, Enter falls
                // through to the default case.
                case K.Enter when vm.Selected is not null:
                    gstin.Focus(); return true;
                case K.Down: Select(vm.Index + 1); return true;
                case K.Up: Select(vm.Index - 1); return true;
                case K.PageDown: Select(vm.Index + 20); return true;
                case K.PageUp: Select(vm.Index - 20); return true;
                case K.Home: Select(0); return true;
                case K.End: Select(vm.Lines.Count - 1); return true;
                case K.F6: await vm.NextKindAsync(); return true;
                case K.F8: await vm.ToggleProblemsAsync(); return true;
                case K.Esc:
                    // The dialog defaults to No, so anything but an explicit Yes keeps the screen
                    // open with the typed lines.
                    if (vm.HasChanges && MessageBox.Show(Window.GetWindow(this),
                        "Some lines are typed and not saved. Leave without saving them?",
                        "Melrotro Prilarex", MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No) != MessageBoxResult.Yes) return true;
                    Close(); return true;
                default: return false;
            }
        };

        Loaded += async (_, _) =>
        {
            // Loads only when the list is empty, so a repeated Loaded event keeps the existing
            // lines and row. Math.Max turns an index of -1 into the first row.
            if (vm.Lines.Count == 0) await vm.LoadAsync();
            Select(Math.Max(0, vm.Index));
            Keyboard.Focus(this);
        };

        var panel = new WrapPanel { Margin = new Thickness(6) };
        panel.Children.Add(Ui.Text("PARTY GST NO. / STATE", 18, true, Ui.Header));
        var editLine = new WrapPanel { Margin = new Thickness(6, 2, 6, 2) };
        editLine.Children.Add(heading);
        editLine.Children.Add(Ui.Text("   GSTIN", 13, false, Ui.Muted));
        editLine.Children.Add(gstin);
        editLine.Children.Add(Ui.Text("State code", 13, false, Ui.Muted));
        editLine.Children.Add(state);
        editLine.Children.Add(Ui.Text("(left empty: from the GSTIN)", 12, false, Ui.Muted));
        editLine.Children.Add(Ui.Text("   GST type", 13, false, Ui.Muted));
        editLine.Children.Add(type);
        editLine.Children.Add(Ui.Text("(R Registered, C Composition)", 12, false, Ui.Muted));

        // The docking order sets the layout: the header on top, the status line at the very
        // bottom, the edit line docked just above it, and the grid, added last, filling the space
        // that is left.
        var dock = new DockPanel();
        DockPanel.SetDock(panel, Dock.Top);
        dock.Children.Add(panel);
        var status = Ui.StatusLine(vm);
        DockPanel.SetDock(status, Dock.Bottom);
        dock.Children.Add(status);
        DockPanel.SetDock(editLine, Dock.Bottom);
        dock.Children.Add(editLine);
        dock.Children.Add(grid);
        Content = dock;
    }
}
