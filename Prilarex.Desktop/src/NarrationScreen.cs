/*
 * Builds a screen that, when first loaded, fetches narration slots from a view model and shows
 * each one as a text box of up to 300 characters. The boxes are read-only when the view model
 * forbids changes. A save key stores the text through the view model, and Esc closes the screen,
 * asking first if input is unsaved.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

// The standard narration screen, the desktop of
// Prilarex.Presentation.NarrationViewModel. One Save stores the text.
public sealed class NarrationScreen : Screen
{
    public static readonly KeyHint[] Hints = [
        new("Enter", "Next"), new("Ctrl+W / End / PgDn", "Save"), new("Esc", "Back") ];

    public NarrationScreen(AppServices app, Session s)
    {
        var vm = new NarrationViewModel(app, s);
        DataContext = vm;

        var panel = new StackPanel { Margin = new Thickness(10) };
        panel.Children.Add(Ui.Text("STANDARD NARRATION", 18, true, Ui.Header));
        var slots = new StackPanel();
        panel.Children.Add(slots);
        panel.Children.Add(Ui.StatusLine(vm, "Status"));

        Content = new ScrollViewer { Content = panel };

        var prompt = new LeavePrompt();     // the keep-typing / leave choice
        Keys = async k =>
        {
            if (k.Key == K.Esc)
            {
                // Declining the prompt keeps the screen open, but the key still counts as handled.
                if (vm.HasUnsavedInput && !LeaveWindow.Ask(this, prompt)) return true;
                Close();
                return true;
            }
            // Returning false passes the key on, including save keys while changes are not
            // allowed.
            if (!vm.CanChange || !Ui.IsSaveKey(k, false)) return false;
            await SaveAsync();
            return true;
        };

        TextBox? first = null;
        Loaded += async (_, _) =>
        {
            // This check stops a repeated Loaded event from loading the slots and adding the form
            // twice, though focus is still restored each time.
            if (slots.Children.Count == 0)
            {
                await vm.LoadAsync();
                slots.Children.Add(Ui.Form(vm.Slots.Select(x =>
                {
                    var box = Ui.Box("Text", 520, numeric: false, source: x);
                    box.MaxLength = 300;
                    box.IsReadOnly = !vm.CanChange;
                    // Only the first slot's box is kept as the focus target.
                    first ??= box;
                    return (x.Key, (UIElement)box);
                }).ToArray()));
            }
            first?.Focus();
        };

        async Task SaveAsync()
        {
            // ShellWindow.Saved is called only when the view model reports a successful save.
            if (await vm.SaveAsync()) ShellWindow.Saved(vm.Status);
        }
    }
}
