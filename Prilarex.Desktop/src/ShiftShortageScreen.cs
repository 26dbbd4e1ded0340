using System.Windows;
using System.Windows.Controls;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Shift in shortage (Cash): count the drawer for a day that is not closed yet; the
/// difference from the cash book goes to Cash short / excess. Count and save again:
/// only the new difference is booked.
/// </summary>
public sealed class ShiftShortageScreen : Screen
{
    /// <summary>The key legend shown for this screen.</summary>
    public static readonly KeyHint[] Hints =
    [
        new("Enter", "Next"), new("Ctrl+W / End / PgDn", "Save"), new("Esc", "Back"),
    ];

    public ShiftShortageScreen(AppServices app, Session s)
    {
        // The screen keeps no field for the view model; the key handler and the buttons hold it
        // through their closures.
        var vm = new ShiftShortageViewModel(app, s);
        DataContext = vm;
        var date = Ui.Box(nameof(vm.DateText), 110);
        var counted = Ui.Box(nameof(vm.Counted), 140, numeric: true);
        counted.FontSize = 18;
        var remark = Ui.Box(nameof(vm.Remark), 360);
        remark.MaxLength = 300;

        var layout = new StackPanel { Margin = new Thickness(10) };
        var panel = layout;
        panel.Children.Add(Ui.Text("SHIFT IN SHORTAGE (CASH)", 18, true, Ui.Header));
        var lede = Ui.Text(
            "Count the drawer for a day that is not closed yet. The difference from the cash book goes to Cash short / " +
            "excess, as Day closing books it. Counted wrong? Count again and save again: only the new difference is booked.",
            12, false, Ui.Muted);
        lede.TextWrapping = TextWrapping.Wrap;
        lede.MaxWidth = 760;
        lede.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(lede);
        panel.Children.Add(Ui.Form(
            ("Date", date),
            ("Cash book", Ui.Bound(nameof(vm.BookText), 15, true)),
            ("Counted cash", counted),
            ("Difference", Ui.Bound(nameof(vm.DifferenceText), 15, true)),
            ("Remark", remark)));
        // The status is announced only when SaveAsync returns a non-null result.
        async System.Threading.Tasks.Task SaveAsync()
        { if (await vm.SaveAsync() != null) ShellWindow.Saved(vm.Status); }
        var save = Ui.Left(Ui.Btn("Save (Ctrl+W)", async () => await SaveAsync()));
        // The button never takes focus, so the caret stays in the box being edited.
        save.Focusable = false;
        panel.Children.Add(save);
        panel.Children.Add(Ui.StatusLine(vm));
        Content = new ScrollViewer { Content = layout };
        var prompt = new LeavePrompt();

        Keys = async k =>
        {
            if (k.Key == K.Esc)
            {
                // nothing typed: leave without asking, otherwise ask first
                if ((vm.Counted.Trim() != "" || vm.Remark.Trim() != "") && !LeaveWindow.Ask(this, prompt)) return true;
                Close();
                return true;
            }
            if (Ui.IsSaveKey(k))
            {
                await SaveAsync();
                return true;
            }
            // Tab from the date loads that day's cash book
            if (k.Key == K.Tab && !k.Shift && date.IsKeyboardFocused)
            {
                // The caret moves to the counted cash only when the book loads; otherwise it stays
                // on the date so it can be corrected.
                if (await vm.LoadBookAsync()) counted.Focus();
                return true;
            }
            return false;
        };
        var loaded = false;
        Loaded += async (_, _) =>
        {
            // Loaded fires again each time the screen is shown, so the data loads only once; a load
            // that failed is tried again on the next showing.
            if (!loaded)
            {
                loaded = true;
                try { await vm.LoadAsync(); }
                catch (Exception ex) when (ex is PrilarexException or IOException) { loaded = false; vm.Status = ex.Message; }
            }
            counted.Focus();
        };
    }
}
