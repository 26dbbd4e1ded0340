/*
 * Edits the printing part of the shell's policy: bill printer, layout, rupee sign, invoice
 * printer, B2B A4 choice and scale port. It also has test buttons for printing, the cash drawer
 * and the scale. Two muted notes beside the printer combos are recomputed on every selection
 * change. One shows when the bill printer is left blank; the other explains a blank or refused
 * invoice printer. SaveAsync checks the invoice printer first, then the whole setup, and only then
 * writes the fields into shell.Policy, persists them and assigns App.Policy.
 */
using System.Windows;
using System.Windows.Controls;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Desktop.Hardware;
using Prilarex.Presentation;
using Session = Prilarex.Data.Session;

namespace Prilarex.Desktop;

// ⦅ Ctrl+F11 ⦆ printer settings: where bills go, paper, and test buttons.
public sealed class PrinterScreen : Screen
{
    private readonly AppServices app;
    private readonly Session s;
    private readonly ShellViewModel shell;
    private readonly ComboBox printers, formats, invoicePrinters;
    private readonly CheckBox rupee, b2b;
    private readonly TextBox port;
    private readonly TextBlock blank, noInvoicePrinter, status;
    public PrinterScreen(AppServices app, Session s, ShellViewModel shell)
    {
        this.app = app;
        this.s = s;
        this.shell = shell;
        // Done before the combos read WindowsReceiptPrinter.Printers().
        app.Printer.PrintersChanged();
        printers = Ui.NameItems(new ComboBox { Width = 360, ItemsSource = WindowsReceiptPrinter.Printers(), SelectedItem = shell.Policy.PrinterName });
        formats = Ui.NameItems(new ComboBox { Width = 220, ItemsSource = BillLayout.Choices(shell.Policy.PrintFormat), DisplayMemberPath = "Name", SelectedValuePath = "Value", SelectedValue = shell.Policy.PrintFormat });
        // "(none)" stands for an empty InvoicePrinterName; SaveAsync maps it back to "".
        invoicePrinters = Ui.NameItems(new ComboBox
        {
            Width = 360,
            ItemsSource = new[] { "(none)" }.Concat(WindowsReceiptPrinter.Printers()).ToList(),
            SelectedItem = shell.Policy.InvoicePrinterName == "" ? "(none)" : shell.Policy.InvoicePrinterName
        });
        noInvoicePrinter = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Foreground = Ui.Muted
        };
        invoicePrinters.SelectionChanged += (_, _) => RefreshInvoicePrinterNote();
        formats.SelectionChanged += (_, _) => RefreshInvoicePrinterNote();
        // Run once here so the note matches the initial selections before any change fires.
        RefreshInvoicePrinterNote();
        var invoiceRow = new StackPanel { Orientation = Orientation.Horizontal };
        invoiceRow.Children.Add(invoicePrinters);
        invoiceRow.Children.Add(noInvoicePrinter);
        rupee = new CheckBox { Content = "Print Rs. in place of ₹ (this printer prints ₹ as a dot)", IsChecked = shell.Policy.PrintRsForRupee, Margin = new Thickness(2, 4, 2, 4) };
        b2b = new CheckBox { Content = "A4 GST invoice for a customer with a GSTIN", IsChecked = shell.Policy.PrintB2bOnA4, Margin = new Thickness(2, 4, 2, 4) };
        blank = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Foreground = Ui.Muted
        };
        printers.SelectionChanged += (_, _) => RefreshPrinterNote();
        RefreshPrinterNote();
        var printerRow = new StackPanel { Orientation = Orientation.Horizontal };
        printerRow.Children.Add(printers);
        printerRow.Children.Add(blank);
        port = new TextBox { Width = 80, Text = shell.Policy.ScalePort };
        status = new TextBlock { Margin = new Thickness(6), FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Margin = new Thickness(10) };
        panel.Children.Add(Ui.Text("PRINTER & DEVICES (Ctrl+F11)", 18, true, Ui.Header));
        panel.Children.Add(Ui.Form(("Bill printer", printerRow), ("Bill layout", formats),
            ("", rupee),
            ("A4 / A5 GST invoice printer", invoiceRow),
            ("", b2b),
            ("Weighing scale port", port)));
        Keys = async k =>
        {
            if (k.Key == K.Esc) { Close(); return true; }
            if (!Ui.SavesForm(k)) return false;
            await SaveAsync();
            return true;
        };
        var buttons = new WrapPanel();
        buttons.Children.Add(Ui.Btn("Save", async () => await SaveAsync(), true));
        buttons.Children.Add(Ui.Btn("Test print", async () =>
            {
                // Store details from the setup context feed the sample bill and the sent message.
                var (store, _) = await app.Setup.ContextAsync();
                try
                {
                    // The test reads App.Policy, so it follows the last saved setup, not unsaved
                    // choices on screen.
                    if (BillLayout.IsInvoice(App.Policy.PrintFormat))
                        await app.Printer.PrintInvoiceAsync(TestPrint.Invoice(store, App.Policy, App.Policy.PrintFormat));
                    else
                    {
                        var printFormat = BillLayout.TextFormat(App.Policy.PrintFormat);
                        await app.Printer.PrintAsync(BillPrinting.Fit(TestPrint.Lines(store), printFormat, App.Policy, app.Printer),
                            printFormat);
                    }
                    // A text layout on a printer the service reports as text-only gets the
                    // Rs./no-QR warning; every other case gets TestPrint.Sent.
                    status.Text = !BillLayout.IsInvoice(App.Policy.PrintFormat) && app.Printer.PrintsTextOnly
                        ? "Sent to printer. Its Windows driver is Generic / Text Only: bills print Rs. for ₹, and no Melrotro QR."
                        : TestPrint.Sent(store);
                }
                catch (IOException x) { status.Text = "Print failed: " + x.Message; }
            }));
        buttons.Children.Add(Ui.Btn("Test cash drawer", async () =>
                status.Text = await app.Drawer.OpenAsync() ? "Drawer command sent." : "Drawer command failed (check printer name/cable)."));
        buttons.Children.Add(Ui.Btn("Read scale", async () =>
            {
                // A null reading means no stable weight.
                if (await app.Scale.ReadKgAsync() is { } kg) status.Text = $"Scale: {kg:0.000} kg";
                else status.Text = "No stable weight from the scale.";
            }));
        panel.Children.Add(buttons);
        panel.Children.Add(status);
        panel.Children.Add(Ui.Text("Barcode scanners need no setup: they type like a keyboard (keyboard-wedge mode) and end with Enter.", 12, false, Ui.Muted));
        Content = panel;
        Loaded += (_, _) => printers.Focus();
    }
    private void RefreshInvoicePrinterNote()
    {
        var chosen = invoicePrinters.SelectedItem as string;
        // With no invoice printer, the note depends on the chosen layout, falling back to the
        // policy's format when none is selected. With a printer chosen, the note is its refusal
        // text, or empty if it is accepted.
        noInvoicePrinter.Text = chosen is null or "(none)"
            ? BillPrinting.BlankInvoicePrinterWords(formats.SelectedValue as string ?? shell.Policy.PrintFormat)
            : BillPrinting.RollInvoicePrinterRefused(chosen, app.Printer) ?? "";
    }
    private void RefreshPrinterNote()
        => blank.Text = IsDefaultPrinter() ? BillPrinting.BlankPrinterWords(app.Printer.WindowsDefault) : "";
    /// <summary>
    /// A null or blank selection means the Windows default printer, which the note then names.
    /// </summary>
    private bool IsDefaultPrinter()
        => string.IsNullOrWhiteSpace(printers.SelectedItem as string);
    private async Task SaveAsync()
    {
        var invoice = invoicePrinters.SelectedItem as string;
        var invoiceName = invoice is null or "(none)" ? "" : invoice;
        // A refused invoice printer stops the save before the bill printer is checked, and focus
        // moves to the invoice combo.
        if (BillPrinting.RollInvoicePrinterRefused(invoiceName, app.Printer) is { } refused)
        {
            status.Text = refused;
            Ui.FocusBox(invoicePrinters);
            return;
        }
        var printer = printers.SelectedItem as string;
        // Bill and invoice printers are checked together; the null third argument is passed as is.
        if (BillPrinting.PrinterSetupRefused(printer, invoiceName, null) is { } problem)
        {
            status.Text = problem;
            Ui.FocusBox(printers);
            return;
        }
        // The shell's policy object is changed in place before the save is attempted, so it holds
        // the new values even if SavePrinterSetupAsync throws.
        var p = shell.Policy;
        p.PrinterName = printer ?? "";
        // With no layout selected, "80mm" is stored.
        p.PrintFormat = formats.SelectedValue as string ?? "80mm";
        p.ScalePort = port.Text.Trim();
        p.InvoicePrinterName = invoiceName;
        p.PrintB2bOnA4 = b2b.IsChecked == true;
        p.PrintRsForRupee = rupee.IsChecked == true;
        try
        {
            await BillPrinting.SavePrinterSetupAsync(app, s, p);
            // App.Policy is reassigned only after a successful save, so test prints then use the
            // new setup.
            App.Policy = p;
            status.Text = "Saved. Bills print as " + BillLayout.Name(p.PrintFormat) + ".";
        }
        catch (PrilarexException x) { status.Text = x.Message; }
    }
}
