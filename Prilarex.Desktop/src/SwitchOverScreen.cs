/*
 * A Screen lets the user move to another area, either from a lettered list or from a menu search,
 * both driven by SwitchOverViewModel. The view model owns the selected indexes, the searching flag
 * and the hit list. The screen mirrors these into two non-focusable ListBoxes through
 * PropertyChanged and Hits.CollectionChanged. Keys and mouse clicks both go through Vm.Key, and Go
 * acts on the returned SwitchChoice by closing the screen, or by closing it and passing the chosen
 * screen to the open callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Threading;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Switching over to another area, by its letter or through a search of the menus.
/// </summary>
public sealed class SwitchOverScreen : Screen
{
    public SwitchOverViewModel Vm { get; }

    public SwitchOverScreen(ShellViewModel shell, Action<string> open)
    {
        // Builds a one-way binding from an element's own Tag to the named member, so each
        // ListBoxItem is read through the item stored in its Tag.
        Binding ReadAs(string member) =>
            new Binding("Tag." + member) { RelativeSource = RelativeSource.Self, Mode = BindingMode.OneWay };

        Vm = new SwitchOverViewModel(shell);
        DataContext = Vm;

        var letters = Ui.NameItems(new ListBox { Focusable = false, MinWidth = 300,
                BorderBrush = Ui.Header, BorderThickness = new Thickness(1),
                Margin = new Thickness(12, 6, 12, 12), HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top },
            ReadAs("Caption"));
        foreach (var item in SwitchOverViewModel.Items)
        {
            // The item's letter is shown in bold within its caption.
            var at = item.Caption.IndexOf(item.Letter);
            var caption = new TextBlock { FontSize = 16, Margin = new Thickness(2) };
            caption.Inlines.Add(new Run(item.Caption[..at]));
            caption.Inlines.Add(new Bold(new Run(item.Letter.ToString())) { Foreground = Ui.Header });
            caption.Inlines.Add(new Run(item.Caption[(at + 1)..]));
            letters.Items.Add(new ListBoxItem
            {
                Content = caption,
                Tag = item, Focusable = false, Padding = new Thickness(8, 3, 8, 3)
            });
        }
        // The initial highlight follows the view model, and later changes arrive through
        // PropertyChanged.
        letters.SelectedIndex = Vm.Index;

        var finder = FindLine.Line(Vm.Finder);
        finder.Margin = new Thickness(0, 0, 0, 4);
        var hits = Ui.NameItems(new ListBox { Focusable = false,
                BorderThickness = new Thickness(0) }, ReadAs("Path"));
        // Stays collapsed until Vm.Searching turns true.
        var search = new DockPanel { Margin = new Thickness(0, 6, 12, 12), Visibility = Visibility.Collapsed };
        var title = Ui.Text("SEARCH MENU", 15, true, Ui.Header);
        DockPanel.SetDock(title, Dock.Top);
        search.Children.Add(title);
        DockPanel.SetDock(finder, Dock.Top);
        search.Children.Add(finder);
        search.Children.Add(hits);

        // Shared by the change handler and the queued draw, so at most one draw waits at a time.
        var pending = false;
        void Draw()
        {
            // Every row is rebuilt from Vm.Hits, which drops the old selection; it is restored
            // below.
            hits.Items.Clear();
            foreach (var h in Vm.Hits)
            {
                var row = new DockPanel { LastChildFill = true, MinWidth = 420 };
                var key = Ui.Text(h.HotKey, 12, false, Ui.Muted);
                key.Margin = new Thickness(16, 2, 2, 2);
                DockPanel.SetDock(key, Dock.Right);
                row.Children.Add(key);
                var text = Ui.Text(h.Path, 14);
                // A non-empty alias is appended in muted text after the path.
                if (h.Alias != "")
                    text.Inlines.Add(new Run("  (" + h.Alias + ")") { Foreground = Ui.Muted });
                row.Children.Add(text);
                hits.Items.Add(new ListBoxItem { Content = row, Tag = h, Focusable = false,
                    Padding = new Thickness(6, 1, 6, 1) });
            }
            hits.SelectedIndex = Vm.HitIndex;
            if (hits.SelectedItem is { } chosen) hits.ScrollIntoView(chosen);
        }
        // One draw for a burst of changes.
        Vm.Hits.CollectionChanged += (_, _) =>
        {
            // The first change queues a Draw at Background priority, and later changes return here
            // until it runs. For example, clearing and adding 20 hits raises 21 events but only
            // one redraw.
            if (pending) return;
            pending = true;
            // The flag is reset before drawing, so a change raised during Draw queues a fresh one.
            Dispatcher.BeginInvoke(new Action(() => { pending = false; Draw(); }), DispatcherPriority.Background);
        };
        Vm.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(Vm.Index): letters.SelectedIndex = Vm.Index; break;
                case nameof(Vm.Searching): search.Visibility = Vm.Searching ? Visibility.Visible : Visibility.Collapsed; break;
                case nameof(Vm.HitIndex):
                    hits.SelectedIndex = Vm.HitIndex;
                    if (hits.SelectedItem is { } chosen) hits.ScrollIntoView(chosen);
                    break;
            }
        };

        void Go(SwitchChoice? c)
        {
            if (c is null) return;
            if (c.Action == SwitchAction.Close) { Close(); return; }
            // Closing and opening are queued on the dispatcher, so they run after the current key
            // or click handler returns.
            if (c.Action == SwitchAction.Open && c.Screen is { } screen)
                Dispatcher.BeginInvoke(new Action(() => { Close(); open(screen); }), DispatcherPriority.Background);
        }

        letters.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // ContainerFromElement maps the clicked visual to its ListBoxItem, and clicks outside
            // any item are ignored.
            if (e.OriginalSource is not DependencyObject d
                || ItemsControl.ContainerFromElement(letters, d) is not ListBoxItem clicked) return;
            // Selecting and then sending Enter makes a click follow the same path as the keyboard.
            Vm.Index = letters.Items.IndexOf(clicked);
            Go(Vm.Key(new KeyInput(K.Enter)));
        };
        // A click on a found menu's row opens that menu, as Enter on its line would.
        hits.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (e.OriginalSource is not DependencyObject d
                || ItemsControl.ContainerFromElement(hits, d) is not ListBoxItem clicked) return;
            Vm.HitIndex = hits.Items.IndexOf(clicked);
            Go(Vm.Key(new KeyInput(K.Enter)));
        };

        // Reports the key as consumed whenever Vm.Key returned a choice, even if Go takes no
        // action on it.
        Keys = k =>
        {
            var c = Vm.Key(k);
            Go(c);
            return Task.FromResult(c is not null);
        };

        // The header on top, the status line at the bottom, the letters on the
        // left and the search beside them.
        var header = Ui.Text("SWITCH OVER", 18, true, Ui.Header);
        header.Margin = new Thickness(12, 6, 12, 0);
        var status = Ui.StatusLine(Vm);
        var center = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        center.Children.Add(header);
        DockPanel.SetDock(status, Dock.Bottom);
        center.Children.Add(status);
        DockPanel.SetDock(letters, Dock.Left);
        center.Children.Add(letters);
        // Added last, the search panel fills the space right of the letters.
        center.Children.Add(search);
        Content = center;
    }
}
