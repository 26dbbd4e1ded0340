/*
 * Builds the party list screen: a header with the search box, a grid over the view-model's Items,
 * and a status panel bound to StatusPanel, with every key going through the Keys handler. The
 * view-model's Index drives the grid's selection, and mouse clicks write it back. With no kind
 * given, Enter and double-click open the party's ledger through Ledgers; otherwise they open
 * PartyEditWindow, and the list reloads only when that dialog returns true. Ledgers turns a party
 * or a balance-sheet row into a party or account ledger, falling back to the trial balance report.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Party master, the in-window way. F2 adds; Enter or F3 edits the selected row (Enter opens its
/// ledger when kind-agnostic), F5 opens its ledger. Del (with the caret at the end of the search)
/// removes; F9 shows removed ones. <paramref name="how"/> paints a line above the list.
/// </summary>
public sealed class PartiesScreen : Screen
{
    /// <summary>The how-to line shown above the list.</summary>
    internal static TextBlock HowLine(string how)
    {
        var t = Ui.Text(how, 14, true, Ui.Header);
        t.Margin = new Thickness(10, 2, 8, 4);
        DockPanel.SetDock(t, Dock.Top);
        return t;
    }

    public static readonly KeyHint[] LedgerHints =
    [
        new("Enter", "Ledger"),
        new("F3", "Edit party"), new("F2", "New customer"),
        new("Esc", "Back"),
    ];

    public PartiesScreen(ShellWindow win, AppServices app, Session s, PartyKind? kind, string? how = null)
    {
        var vm = new PartiesViewModel(app, kind, s);
        DataContext = vm;
        // A null kind lists both customers and suppliers, and Enter or double-click then opens the
        // ledger instead of the edit dialog.
        bool ledgerMode = kind is null;
        var search = Ui.Box("Search", 280);
        var grid = Ui.Grid(vm.Items,
            ("Name", nameof(Party.Name), 0, null), ("Type", nameof(Party.Kind), 90, null), ("Mobile", nameof(Party.Phone), 130, null), ("GSTIN", nameof(Party.Gstin), 150, null),
            ("Balance", nameof(Party.BalanceDrCr), 130, null), ("Credit limit", nameof(Party.CreditLimit), 100, "0.00"), ("Points", nameof(Party.LoyaltyPoints), 70, "0"));
        // An unfocusable grid leaves keyboard focus in the search box, which is why Del is judged
        // by the search box's caret.
        grid.Focusable = false;
        // Index is the one source of selection: arrow keys change it and this mirrors it onto the
        // grid.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Index)) grid.SelectedIndex = vm.Index; };
        grid.PreviewMouseLeftButtonUp += (_, _) => { if (grid.SelectedIndex >= 0) vm.Index = grid.SelectedIndex; };
        grid.MouseDoubleClick += async (_, _) =>
        {
            if (grid.SelectedItem is not Party p) return;
            if (ledgerMode) Ledgers.Open(win, app, s, p);
            else await Edit(p.Id, p.Kind);
        };
        async Task Edit(Guid? id, PartyKind k)
        {
            // A new party starts with whatever is typed in the search box as its name; editing an
            // existing party passes no name.
            var name = id is null ? vm.Search : null;
            if (new PartyEditWindow(app, s, k, id, name) { Owner = Window.GetWindow(this) }.ShowDialog() == true) await vm.RefreshAsync();
            // Focus returns to the search box whether the dialog was saved or cancelled, since the
            // grid cannot take it.
            search.Focus();
        }
        // Handled in Keys (not PreviewKeyDown) so a focused DataGrid can't beat it to the key.
        Keys = async k =>
        {
            // Keys that act on the selection await AnsweredAsync before the switch; Del qualifies
            // only with the caret at the end of the search text, so Del inside the text is not
            // claimed here.
            if (k.Key is K.Enter or K.F3 or K.F5 || k.Key == K.Delete && Ui.CaretAtEnd(search)) await vm.AnsweredAsync();
            switch (k.Key)
            {
                // Clamped to the list: with 5 items and Index 4, Down keeps 4; on an empty list
                // Min(-1, Index + 1) gives -1.
                case K.Down: vm.Index = Math.Min(vm.Items.Count - 1, vm.Index + 1); return true;
                case K.Up: vm.Index = Math.Max(0, vm.Index - 1); return true;
                // In the all-parties mode F2 creates a customer.
                case K.F2: await Edit(null, kind ?? PartyKind.Customer); return true;
                // This case must stay ahead of the Enter/F3 edit cases, or Enter would edit
                // instead of opening the ledger.
                case K.Enter when ledgerMode && vm.Selected is not null: Ledgers.Open(win, app, s, vm.Selected); return true;
                // Returning false leaves the key unhandled when nothing is selected.
                case K.Enter or K.F3 when vm.Selected is null: return false;
                case K.Enter or K.F3: await Edit(vm.Selected.Id, vm.Selected.Kind); return true;
                case K.F5 when vm.Selected is null: return false;
                case K.F5: Ledgers.Open(win, app, s, vm.Selected); return true;
                case K.F9: vm.ShowRemoved = !vm.ShowRemoved; return true;
                case K.Delete when vm.Selected is not null && Ui.CaretAtEnd(search):
                    // Del reports whatever the confirmation returns.
                    return await Ui.ConfirmRemoveAsync(this, vm.RemoveQuestion(), () => vm.RemoveOrRestoreAsync(s));
                case K.Esc: Close(); return true;
                default: return false;
            }
        };
        var head = new WrapPanel { Margin = new Thickness(6) };
        head.Children.Add(Ui.Text(kind switch { PartyKind.Customer => "CUSTOMERS", PartyKind.Supplier => "SUPPLIERS", _ => "PARTY KHATA" }, 18, true, Ui.Header));
        head.Children.Add(Ui.Text("   Search name / mobile", 13, false, Ui.Muted));
        head.Children.Add(search);
        head.Children.Add(Ui.Check("Removed (F9)   Del = remove", nameof(vm.ShowRemoved)));
        var status = new TextBlock { FontFamily = Ui.Mono, FontSize = 13, Margin = new Thickness(8), Padding = new Thickness(8), Width = 380, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF6, 0xF8, 0xF9)) };
        status.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(PartiesViewModel.StatusPanel)));
        var page = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        page.Children.Add(head);
        // Added after the header, so the how-to line docks directly under it.
        if (how is not null) page.Children.Add(HowLine(how));
        DockPanel.SetDock(status, Dock.Right);
        page.Children.Add(status);
        // The grid is added last, so it fills the space left beside the status panel.
        page.Children.Add(grid);
        Content = page;
        // The list loads before the status panel, and focus goes to the search box last.
        Loaded += async (_, _) => { await vm.RefreshAsync(); await vm.LoadStatusAsync(); search.Focus(); };
    }
}

/// <summary>The ledger drilldown shared by the parties and balance-sheet screens.</summary>
public static class Ledgers
{
    /// <summary>A balance-sheet leaf row opens the ledger it came from — or falls back to the trial balance.</summary>
    public static void Open(ShellWindow win, AppServices app, Session s, PartyListRow row)
    {
        // A party id wins; otherwise an account code opens its account ledger only for an
        // Account-group row or a user at least Manager. For example, the cash row (code "1000",
        // group Cash) opens for a manager, but sends a lower role to the trial balance.
        if (row.PartyId is { } id) ReportScreen.OpenLedger(win, app, s, LedgerRef.Party(id));
        else if (row.AccountCode != "" && (row.Group is LedgerGroup.Account || s.IsAtLeast(UserRole.Manager)))
            ReportScreen.OpenLedger(win, app, s, LedgerRef.Account(row.AccountCode));
        else win.Go("report:tb");
    }

    /// <summary>The customer/supplier master rows open the same khata.</summary>
    public static void Open(ShellWindow win, AppServices app, Session s, Party p)
        => Open(win, app, s, new PartyListRow(p.Name, p.Kind == PartyKind.Customer ? LedgerGroup.Customer : LedgerGroup.Supplier,
            p.Kind == PartyKind.Customer ? p.Balance : -p.Balance) { PartyId = p.Id });

    /// <summary>Opens the cash-in-hand ledger.</summary>
    public static void OpenCash(ShellWindow win, AppServices app, Session s)
        => Open(win, app, s, new PartyListRow("Cash in hand", LedgerGroup.Cash, 0) { AccountCode = "1000" });
}
