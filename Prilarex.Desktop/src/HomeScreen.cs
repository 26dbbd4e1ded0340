using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// The home screen: the six main jobs and a quick list of every other screen.
///
/// It acts by going to screens the menu bar also reaches, so there is nothing here the bar
/// does not offer.
/// </summary>
public sealed class HomeScreen : Screen
{
    private readonly ListBox _quick;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Half of long.MinValue means "no key yet" while keeping TickCount64 - _lastKeyAt from
    /// overflowing. The first gap is then about 4.6e18 ms, far longer than any real pause.
    /// </summary>
    private long _lastKeyAt = long.MinValue / 2;      // No key yet.

    public HomeScreen(ShellViewModel shell)
    {
        _shell = shell;

        var jobs = new StackPanel { Margin = new Thickness(12, 16, 8, 12) };
        foreach (var job in HomeJobs.All)
        {
            jobs.Children.Add(JobButton(job));
        }

        // The second column: the shop, its panel of entries, and the shortcuts.
        var right = new StackPanel { Margin = new Thickness(16, 16, 16, 12) };
        // With no store loaded, the product name stands in for the shop name.
        var shop = Ui.Text(shell.Store?.Name ?? "Melrotro Prilarex", 28, true, Ui.Header);
        shop.TextWrapping = TextWrapping.Wrap;       // Long shop names wrap.
        right.Children.Add(shop);
        var address = shell.Store?.Address;
        var gstin = shell.Store?.Gstin;
        // An empty or null GSTIN adds no "GSTIN" label. A null address joins as empty text.
        var shopDetail = Ui.Text(address + "   " + (gstin is { Length: > 0 } ? "GSTIN " + gstin
                                                                                 : ""), 13, false, Ui.Muted);
        shopDetail.TextWrapping = TextWrapping.Wrap;                                    // so does the address
        right.Children.Add(shopDetail);
        // The store's time zone takes precedence over the app's, so the date shown is the shop's
        // local day.
        right.Children.Add(Ui.Text($"{FinancialYear.Today(shell.App.Clock, shell.Store?.TimeZone
                                                           ?? shell.App.TimeZone):dd MMM yyyy, dddd}",
                                    15, true));
        var whatsAppLine = Ui.Text("", 13, true);                             // Filled in once the panel is read.
        whatsAppLine.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(whatsAppLine, "HomeWhatsApp");
        var syncedLine = Ui.Text("", 12, false, Ui.Muted);
        syncedLine.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(syncedLine, "HomeSync");
        var entries = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var entry in HomePanel.Entries)
        {
            entries.Children.Add(PanelButton(entry));
        }
        var panel = new Border
        {
            BorderBrush = Ui.Header,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 2),
            Margin = new Thickness(0, 10, 0, 10),
            Child = new StackPanel { Children = { whatsAppLine, syncedLine, entries } },
        };
        right.Children.Add(panel);
        // Not awaited, so the screen shows at once. ShowPanelAsync catches and logs its own
        // failures.
        _ = ShowPanelAsync(whatsAppLine, syncedLine);
        right.Children.Add(Ui.Text("Shortcuts", 16, true));
        var shortcuts = Ui.Text(
            "Press 1 to 6 for the jobs on the left. In the list on the right, ↑ ↓ and Enter, "
            + "or type the first letters of an entry to jump to it. "
            + "The hot keys are shown beside the entries; the menu bar above (Alt or the mouse) "
            + "has everything else. Billing works without internet.",
            12, false, Ui.Muted);
        shortcuts.TextWrapping = TextWrapping.Wrap;
        right.Children.Add(shortcuts);

        _quick = Ui.NameItems(new ListBox
        {
            FontSize = 15,
            BorderThickness = new Thickness(0),
            Background = Ui.Paper,                    // The list inside the box: not the grey behind it.
            ItemContainerStyle = LookResources.ListRow(),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        }, new System.Windows.Data.Binding("Tag.Label")
        {
            RelativeSource = System.Windows.Data.RelativeSource.Self,
            Mode = System.Windows.Data.BindingMode.OneWay
        });
        // With no horizontal scrolling, rows are held to the list's width, so the docked hot key
        // stays in view.
        ScrollViewer.SetHorizontalScrollBarVisibility(_quick, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(_quick, ScrollBarVisibility.Auto);

        foreach (var entry in ShellViewModel.QuickMenu)
        {
            var row = new DockPanel { LastChildFill = true };
            var hot = new TextBlock
            {
                Text = entry.HotKey,
                FontSize = 12,
                Foreground = Ui.Muted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)    // A gap so the hot key never sits against the entry.
            };
            // The hot key is docked right and added before the label, so LastChildFill gives the
            // label all the remaining width.
            DockPanel.SetDock(hot, Dock.Right);
            row.Children.Add(hot);
            row.Children.Add(Bilingual.Line(entry.Label, CaptionSlot.Title, 15));
            _quick.Items.Add(new ListBoxItem
            {
                Content = row,
                Tag = entry,
                IsEnabled = shell.Can(entry),
                Padding = new Thickness(8, 3, 8, 3)
            });
        }
        // Back to Home, the quick list stands on what was last chosen.
        _quick.SelectedIndex = Math.Clamp(shell.QuickIndex, 0, _quick.Items.Count - 1);

        _quick.PreviewKeyDown += OpenOnEnter;
        _quick.MouseDoubleClick += (_, _) => Open();
        // One tap opens an entry; Open() still refuses one the session has not granted.
        _quick.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Only a release over a row opens an entry. Releases on the scrollbar or on empty
            // space below the rows do nothing.
            if (e.OriginalSource is FrameworkElement d
                && ItemsControl.ContainerFromElement(_quick, d) is ListBoxItem)
                Open();
        };

        void OpenOnEnter(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marked handled so the ListBox does not also act on Enter.
                e.Handled = true;
                Open();
            }
        }

        void Open()
        {
            // A disabled row is refused here, so a tap, double-click or Enter on a greyed entry
            // never navigates.
            if (_quick.SelectedItem is ListBoxItem { Tag: MenuEntry entry, IsEnabled: true })
            {
                // The index is saved only when an entry actually opens. The list is built again on
                // returning Home and starts on it.
                _shell.QuickIndex = _quick.SelectedIndex;
                (Window.GetWindow(this) as ShellWindow)?.Go(entry.Screen);
            }
        }

        // The quick list goes into a box so it can be picked out from the shop panel.
        var find = FindLine.Attach(_quick, new ListFind("Type to find:", FindMode.Seek),
                                   static item => item is ListBoxItem { Tag: MenuEntry e, IsEnabled: true }
                                       ? e.Label : null);
        var list = new DockPanel();
        DockPanel.SetDock(find, Dock.Bottom);
        list.Children.Add(find);
        list.Children.Add(_quick);
        var bar = new Border
        {
            BorderBrush = Ui.Header,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 16, 12, 12),
        };
        bar.Child = list;
        bar.VerticalAlignment = VerticalAlignment.Top;     // Only as tall as its contents.

        var jobsScroll = new ScrollViewer { Content = jobs, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                            Focusable = false };
        Grid.SetColumn(jobsScroll, 0);
        var rightScroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                             HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                             Focusable = false };
        Grid.SetColumn(rightScroll, 1);
        Grid.SetColumn(bar, 2);

        Content = new Grid
        {
            ColumnDefinitions =
            {
                // Three columns share the window in proportion: the jobs, the shop, the quick list.
                new ColumnDefinition { Width = new GridLength(14, GridUnitType.Star), MinWidth = 150 },
                new ColumnDefinition { Width = new GridLength(30, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(31, GridUnitType.Star), MinWidth = 280 },   // Wide enough to be legible.
            },
            Children =
            {
                jobsScroll,
                rightScroll,
                bar,
            }
        };

        // Every choice open to the session can be made by a key: 1-6 for the jobs, and up,
        // down and Enter in the list for the rest (OpenOnEnter above).
        Keys = k =>
        {
            // The gap passed in is the milliseconds since the previous key went down, as recorded
            // by the handler below. A null result means the key is not a job key, so false is
            // returned and the key is left for others.
            if (HomeJobs.ForKey(k, Environment.TickCount64 - _lastKeyAt) is not { } job)
                return Task.FromResult(false);
            Run(job);
            return Task.FromResult(true);
        };
        // When the last key went down, for the gap HomeJobs.ForKey is given.
        AddHandler(PreviewKeyDownEvent, (KeyEventHandler)((_, _) =>
                                 _lastKeyAt = Environment.TickCount64), true);

        // A click on a greyed entry or job still asks for its screen; one elsewhere does nothing.
        PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Disabled buttons and rows raise no Click of their own, so clicks on them are caught
            // here at screen level. Enabled ones fall through to the default case and are left to
            // their own handlers.
            if (Greyed(e.GetPosition(this)) is { } screen)
            {
                // Handled, so nothing beneath acts on the same click.
                e.Handled = true;
                (Window.GetWindow(this) as ShellWindow)?.Go(screen);
            }
        };

        // The context panel is created and filled only when the session may see today's takings.
        // Otherwise Context is never set.
        if (TodayTakings.Shows(shell.Session))
        {
            var today = new ContextPanel("Today", "ContextLabel");
            Context = today;
            // Runs in the background. ShowTodayAsync logs its own errors and shows a message in
            // the panel instead.
            _ = ShowTodayAsync(today);
        }
    }

    /// <summary>
    /// One main-menu job as a full-width button: the job's word and its caption below.
    /// </summary>
    private Button JobButton(HomeJob job)
    {
        var button = new Button
        {
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 0, 8),
            Focusable = false,
            IsEnabled = HomeJobs.Can(_shell.Session, job),   // Only one the session may open.
            Background = LookResources.Brush("PanelBody"),
            BorderBrush = Ui.Header,
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = job.Button, FontSize = 15, FontWeight = FontWeights.Bold },
                    new HindiLine(job.Caption, CaptionSlot.Title)
                    {
                        FontSize = 13, Foreground = Ui.Muted
                    },
                }
            }
        };
        AutomationProperties.SetName(button, job.Button);
        // The id is "Job" followed by the job's number.
        AutomationProperties.SetAutomationId(button, "Job" + job.Number);
        button.Tag = job;
        button.Click += (_, _) => Run(job);
        return button;
    }

    private void Run(HomeJob job) =>
        (Window.GetWindow(this) as ShellWindow)?.Go(job.Screen);

    /// <summary>
    /// One shortcut as its own button, for the home panel's WrapPanel: its label and hot key.
    /// </summary>
    private Button PanelButton(MenuEntry e)
    {
        var shelf = new TextBlock
        {
            Text = e.HotKey,
            FontSize = 12,
            Foreground = Ui.Muted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)    // A gap so the hot key never sits against the entry.
        };
        var button = new Button
        {
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 6, 6),
            Focusable = false,
            IsEnabled = _shell.CanOpen(e.Screen),        // Only one the session may open.
            Background = LookResources.Brush("PanelBody"),
            BorderBrush = Ui.Header,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { Bilingual.Line(e.Label, CaptionSlot.Title, 13), shelf }
            }
        };
        button.Tag = e;
        AutomationProperties.SetName(button, e.Label);
        AutomationProperties.SetAutomationId(button, HomePanel.Id(e));
        button.Click += (_, _) => (Window.GetWindow(this) as ShellWindow)?.Go(e.Screen);
        return button;
    }

    /// <summary>
    /// The shop panel's two status lines. A figure that cannot be read is said, never left blank.
    /// </summary>
    private async Task ShowPanelAsync(TextBlock whatsApp,
                                      TextBlock synced)
    {
        try
        {
            // The continuation resumes on the UI thread, so the TextBlocks can be set directly.
            var (unsent, last) = await HomePanel.LoadAsync(_shell.App);
            whatsApp.Text = unsent;
            synced.Text = last;
        }
        catch (Exception ex)
        {
            App.Log("home: the shop panel not shown: " + ex.GetType().Name + ": " + ex.Message);
            // Only the WhatsApp line carries the failure. The sync line stays as it was created.
            whatsApp.Text = "Melrotro on WhatsApp: not shown now. Exit › About Melrotro Prilarex has it.";
        }
    }

    private string? Greyed(Point at)
    {
        switch (Ui.GreyedTag(this, at))
        {
            // Only entries the session cannot open are taken here.
            case MenuEntry e when !_shell.CanOpen(e.Screen):
                return e.Screen;
            case HomeJob job when !_shell.CanOpen(job.Screen):
                return job.Screen;
            default:
                return null;
        }
    }

    /// <summary>
    /// Today's takings in the context panel.
    /// </summary>
    private async Task ShowTodayAsync(ContextPanel panel)
    {
        try
        {
            // A null result leaves the panel as constructed.
            if (await TodayTakings.LoadAsync(_shell.App, _shell.Session) is { } lines)
            {
                panel.Show(lines.Select(l => (l.Label, l.Value)), "Today");
            }
        }
        catch (Exception ex)
        {
            App.Log("home: today's takings not shown: " + ex.GetType().Name + ": " + ex.Message);
            panel.Show(new (string, string)[] { ("Today's figures cannot be read just now.", "") },
                       "Today");
        }
    }

    public override void FocusDefault()
    {
        // Rows may not have containers until layout has run. Without this, ContainerFromIndex
        // returns null and focus falls back to the list itself.
        _quick.UpdateLayout();                   // The rows are laid out before the focus lands.
        // Max guards a SelectedIndex of -1 when nothing is selected.
        if (_quick.ItemContainerGenerator.ContainerFromIndex(Math.Max(0, _quick.SelectedIndex))
                is ListBoxItem chosen)
            Keyboard.Focus(chosen);
        else
            Keyboard.Focus(_quick);
    }
}
