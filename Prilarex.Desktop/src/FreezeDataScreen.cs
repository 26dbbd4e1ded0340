/*
 * Lets the owner set or clear the freeze date, with a FreezeDataViewModel as DataContext. A date
 * box, Save button and status line sit in a scrolling panel. A SaveChangesBox shares the panel's
 * grid cell and is redrawn whenever the view model's Prompt changes. Keys go to the view model's
 * KeyAsync, and its Done event closes the screen.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// «تثبيت البيانات»: المالك يحدّد تاريخاً لا يُدخَل ولا يُعدَّل شيء مؤرَّخ فيه أو قبله.
/// </summary>
public sealed class FreezeDataScreen : Screen
{
    /// <summary>
    /// Kept as a field so FocusDefault can return focus to the date box.
    /// </summary>
    private readonly TextBox _date;

    public FreezeDataScreen(AppServices app, Session s)
    {
        var vm = new FreezeDataViewModel(app, s);
        DataContext = vm;

        var date = _date = Ui.Box("UpTo", 130);

        StackPanel panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 760, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        panel.Children.Add(Ui.Text("FREEZE DATA", 18, true, Ui.Header));
        var help = Ui.Text("Nothing dated on or before this date can be entered, changed or cancelled: no bill, purchase, return, voucher or stock entry, by anyone, the owner too. Only the owner moves the date. Today is never frozen, so the counter always bills. Blank: nothing is frozen.", 12, false, Ui.Muted);
        help.TextWrapping = TextWrapping.Wrap;
        help.Margin = new Thickness(0, 4, 0, 8);
        panel.Children.Add(help);

        panel.Children.Add(Ui.Form(("Freeze up to (dd-mm-yyyy)", date)));

        var save = Ui.Btn("Save (Ctrl+W)", async () => await vm.SaveAsync(), primary: true);
        save.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        save.Margin = new Thickness(6, 10, 0, 6);
        panel.Children.Add(save);
        panel.Children.Add(Ui.StatusLine(vm, "Status"));

        // The overlay sends the chosen answer back to the view model's AnswerAsync.
        var prompt = new SaveChangesBox(vm.AnswerAsync);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(FreezeDataViewModel.Prompt)) return;
            prompt.Show(vm.Prompt);
            // When the prompt is cleared, focus returns to the date box.
            if (vm.Prompt is null) date.Focus();
        };

        // Both children fill the same grid cell. The prompt is added second, so it draws above the
        // form.
        Grid grid = new Grid();
        grid.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        grid.Children.Add(prompt);
        Content = grid;

        vm.Done += Close;
        Keys = vm.KeyAsync;

        // The date box gets focus only after LoadAsync has finished.
        Loaded += async (_, _) => { await vm.LoadAsync(); date.Focus(); };
    }

    public override void FocusDefault() => _date.Focus();
}
