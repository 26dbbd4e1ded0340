using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// The company list. A choice made on the list is handed to the opener's action.
/// </summary>
public sealed class CompanyListScreen : Screen
{
    /// <summary>The list's view model.</summary>
    public CompanyListViewModel Vm { get; }

    /// <summary>Opened inside the shell; selection becomes the shell's working company.</summary>
    public CompanyListScreen(ShellWindow win, ShellViewModel shell, CompanyListMode mode)
        : this(shell.App, shell.Session, mode, (self, c) => self.InShell(c, win, shell)) { }

    /// <summary>
    /// Acts on a choice made when the list is opened inside the shell window.
    /// </summary>
    void InShell(CompanyChoice c, ShellWindow win, ShellViewModel shell)
    {
        switch (c.Action)
        {
            case CompanyAction.Close:
                Close();
                break;
            case CompanyAction.ViewYear:
                // The window title follows the working year of the chosen company.
                var msg = Vm.Status;
                // Only the working year in the title changes; the rest of the title is kept.
                win.Title = CompanyListViewModel.WithYear(win.Title, shell.App.WorkingYear);
                Close();
                shell.Message = msg; // Close() discards this screen's status line
                break;
            case CompanyAction.SignInTo:
                Close();
                win.Go("logout");
                break;
            case CompanyAction.Open:
                // The list is closed before navigating, so the new screen does not open on top of
                // it.
                Close();
                // For Go, Screen is expected to be set; the null-forgiving operator skips that
                // check.
                win.Go(c.Screen!);
                break;
        }
    }

    /// <summary>Opened with its own action for the choice made on the list.</summary>
    public CompanyListScreen(AppServices app, Data.Session? session, CompanyListMode mode,
        Action<CompanyListScreen, CompanyChoice> act)
    {
        Vm = new CompanyListViewModel(app, session, mode);
        DataContext = Vm;

        var grid = Ui.Grid(Vm.Rows,
            ("CODE", nameof(CompanyRow.Code), 90, null), ("COMPANY NAME", nameof(CompanyRow.Name), 0, null),
            ("FROM", nameof(CompanyRow.From), 120, null), ("TO", nameof(CompanyRow.To), 120, null));
        // Clicks still select rows through OnRowClick.
        grid.Focusable = false; // the search line owns the keyboard

        Keys = async k =>
        {
            // A null choice means the view model handled the key itself or ignored it; only a
            // choice goes on to the opener's action.
            var c = await Vm.KeyAsync(k);
            if (c == null) return false;
            act(this, c);
            return true;
        };

        // The selection is the viewmodel's Index; clicking a row sets it.
        void ShowIndex() { grid.SelectedIndex = Vm.Index; if (Vm.Selected is { } sel) grid.ScrollIntoView(sel); }
        // One-way sync: the view model's Index drives the grid, and the grid never writes it back
        // except through row clicks.
        Vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CompanyListViewModel.Index)) ShowIndex(); };
        Ui.OnRowClick(grid, i => Vm.Index = i);
        // Double-click picks the company, as Enter does.
        grid.MouseDoubleClick += async (_, _) =>
        {
            var c = await Vm.KeyAsync(new KeyInput(K.Enter));
            if (c != null) act(this, c);
        };

        var title = Ui.Text(Vm.Title, 18, bold: true, fg: Ui.Header);
        title.Margin = new Thickness(8, 6, 8, 4);
        var search = FindLine.Line(Vm.Finder);
        search.Margin = new Thickness(8, 4, 8, 0);
        var current = Ui.Bound("Current", 13, bold: false);
        current.Margin = new Thickness(8, 2, 8, 0);
        current.TextWrapping = TextWrapping.Wrap;
        var foot = new StackPanel();
        foot.Children.Add(search); foot.Children.Add(current);
        foot.Children.Add(Ui.StatusLine(Vm));

        var panel = new DockPanel();
        DockPanel.SetDock(title, Dock.Top);
        panel.Children.Add(title);
        DockPanel.SetDock(foot, Dock.Bottom);
        panel.Children.Add(foot);
        panel.Children.Add(grid);
        Content = panel;

        // Loaded can fire more than once; the list must load once.
        bool loaded = false;
        // ShowIndex runs after loading, since Index and Rows are only meaningful once the list is
        // filled.
        Loaded += async (_, _) => { if (loaded) return; loaded = true; await Vm.LoadAsync(); ShowIndex(); };
    }
}

/// <summary>
/// The list in its own window. A pick closes it and the opener acts on the choice; the
/// hint bar is the window's own.
/// </summary>
public sealed class CompanyListWindow : Window
{
    public CompanyChoice? Choice { get; private set; }

    /// <summary>
    /// Modal; returns null when the window is closed with no choice made.
    /// </summary>
    public static CompanyChoice? Open(Window? signIn, AppServices app)
    {
        // With a null owner, CenterOwner has nothing to centre on.
        var w = new CompanyListWindow(app) { Owner = signIn };
        w.ShowDialog();
        return w.Choice;
    }

    CompanyListWindow(AppServices app)
    {
        Title = "Melrotro Prilarex — List of companies";
        (Width, Height) = (760, 440);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Ui.Paper;
        // There is no session yet, so the list runs in Change mode with no working company.
        var list = new CompanyListScreen(app, null, CompanyListMode.Change, (self, c) =>
        {
            // The choice is recorded before any closing, so Open returns it even for Close.
            Choice = c;
            switch (c.Action)
            {
                case CompanyAction.ViewYear:
                    // Every open shell window takes the new working year, because this dialog has
                    // no single shell it belongs to.
                    foreach (var sw in Application.Current.Windows.OfType<ShellWindow>())
                        sw.Title = CompanyListViewModel.WithYear(sw.Title, app.WorkingYear);
                    self.Close();
                    break;
                case CompanyAction.Close:
                case CompanyAction.SignInTo:
                case CompanyAction.Open:
                    self.Close();
                    break;
            }
        });
        // When the list screen closes, this window closes with it.
        list.Closed += Close;

        // The screen has no shell hint bar here, so the window builds its own for Change mode.
        var bar = Ui.KeyBar(CompanyListViewModel.HintsFor(CompanyListMode.Change));
        var panel = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        panel.Children.Add(bar);
        panel.Children.Add(list);
        Content = panel;
        Loaded += (_, _) => list.FocusDefault();
    }
}
