using System.Windows;
using System.Windows.Controls;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// One of the report menus (outstandings, entry books, analytics, collections, auditor): its
/// lines in the manual's order, ↑ ↓ and Enter or a line's letter to open it. The keys are
/// <see cref="ReportMenuViewModel"/>'s; a line the role is not offered stays greyed.
/// </summary>
public sealed class ReportMenuScreen : Screen
{
    public ReportMenuScreen(ShellWindow win, ReportMenu menu, Session? s)
    {
        var vm = new ReportMenuViewModel(menu, s);
        DataContext = vm;
        Title = menu.Title;
        Table = ScreenKeys.SubMenu;
        IsList = true;
        var lines = new ListBox
        {
            FontSize = 15, Focusable = false, MinWidth = 360, BorderBrush = Ui.Header, BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left, ItemContainerStyle = LookResources.ListRow(),
        };
        foreach (var item in menu.Items)
            lines.Items.Add(new ListBoxItem { Content = $"{item.Keys,-4} {item.Label}", Tag = item, IsEnabled = vm.Can(item) });
        lines.SelectedIndex = vm.Index;
        // The highlight is the view model's Index; the list only follows it.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ReportMenuViewModel.Index)) lines.SelectedIndex = vm.Index; };
        // A line is opened only when it is on offer to this user.
        void Open(string? screen)
        {
            if (screen is null || menu.Items.FirstOrDefault(i => i.Screen == screen) is not { } item || !vm.Can(item)) return;
            win.Go(screen);
        }
        lines.MouseDoubleClick += (_, _) => { if (lines.SelectedItem is ListBoxItem { Tag: ReportMenuItem item }) Open(item.Screen); };

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Ui.Text(menu.Title.ToUpperInvariant(), 18, true, Ui.Header));
        panel.Children.Add(lines);
        Content = panel;
        Keys = k =>
        {
            if (k.Key == K.Esc) { Close(); return Task.FromResult(true); }
            var before = vm.Index;
            var screen = vm.Key(k);
            Open(screen);
            // A key that moved the highlight or named a line is the menu's; any other goes on to the shell.
            return Task.FromResult(screen is not null || vm.Index != before);
        };
    }
}
