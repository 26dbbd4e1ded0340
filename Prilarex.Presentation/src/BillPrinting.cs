using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// Where a bill prints, in which layout, and the words shown when it doesn't. If a print is
/// refused, the sale is still saved and we say so — bills are never worth losing sales over.
/// </summary>
public static class BillPrinting
{
    /// <summary>
    /// The destinations that print to a file or screen rather than a paper: the ones that make
    /// "blank bill printer" mean "no bill gets printed at all".
    /// </summary>
    public static readonly IReadOnlyList<string> Virtual = ["Microsoft Print to PDF", "Microsoft XPS Document Writer", "Fax"];

    /// <summary>
    /// Any printer whose name holds this text counts as virtual, wherever the text falls in the
    /// name; the list above only matches at the start of the name.
    /// </summary>
    public const string VirtualPart = "OneNote";

    /// <summary>The refusal words when a print is abandoned mid-flow.</summary>
    public const string Cancelled = "Print cancelled — nothing was printed. The next print is the original, not a duplicate.";

    /// <summary>
    /// The words that name what to choose when the invoice printer turns out to be a roll.
    /// </summary>
    private const string PagePrinter = "a page printer for invoices";

    /// <summary>Paper narrower than this is a roll.</summary>
    public const double RollUnderMm = 148d;

    /// <summary>
    /// Refused when an invoice printer is set but the bill printer is blank, because a blank bill
    /// printer means Windows' default, and that default can change to the invoice printer.
    /// </summary>
    public const string NeedsBillPrinterWords = "Choose the bill printer too: after an invoice prints, Windows may make the invoice printer its default, and bills would print there.";

    /// <summary>The text-only terminal driver's name.</summary>
    public const string TextOnlyDriverName = "Generic / Text Only";

    /// <summary>The rule both words repeat: owners and managers choose it there, or press the key.</summary>
    public static string ChoosePrinter(Session? viewer, string which) => ChoosePrinter(MayChoosePrinters(viewer), which);

    /// <summary>
    /// An owner or manager is pointed to the key; anyone else is told whom to ask.
    /// </summary>
    public static string ChoosePrinter(bool mayChoose, string which)
        => mayChoose ? $"Press Ctrl+F11 to choose {which}" : $"Ask the owner or a manager to choose {which} in Printer setup";

    /// <summary>May the viewer choose printers themselves — reach the printer setup menu entry.</summary>
    private static bool MayChoosePrinters(Session? viewer)
        => viewer is not null && viewer.IsAtLeast(PrinterSetupRole);

    /// <summary>
    /// Read from the shell's menus so the rule follows the role on the printer setup entry; First
    /// throws if no entry has the "printer" screen.
    /// </summary>
    private static UserRole PrinterSetupRole
        => ShellViewModel.Menus.SelectMany(m => m.Items).First(i => i.Screen == "printer").MinRole;

    /// <summary>
    /// The caller's sentence is expected to end after this text, so the trailing full stop is added
    /// here.
    /// </summary>
    public static string NotPrintedWords(Session? viewer)
        => "No bill printer is set, so nothing was printed. " + ChoosePrinter(viewer, "the shop's printer") + ".";

    /// <summary>A file or screen printer: the bill made nothing you could use.</summary>
    public static bool IsVirtual(string? printer)
        => printer is not null
           && (Virtual.Any(v => printer.Trim().StartsWith(v, StringComparison.OrdinalIgnoreCase))
               || printer.Contains(VirtualPart, StringComparison.OrdinalIgnoreCase));

    /// <summary>No bill printer is set and nothing would print: a blank bill printer takes Windows'
    /// default, and a virtual default puts the bill in a file.</summary>
    public static bool NoPrinterSet(string? chosen, string? windowsDefault)
        => string.IsNullOrWhiteSpace(chosen) && IsVirtual(windowsDefault);

    /// <summary>
    /// An invoice asked for and no destination can print it. When the invoice printer is a roll,
    /// the words name that roll.
    /// </summary>
    public static string NoInvoicePrinterWords(Session? viewer, string? roll = null) => roll is not null
        ? RollNotPrintedWords(roll, MayChoosePrinters(viewer))
        : "No invoice printer is set, so the A4 / A5 GST invoice was not printed. " + ChoosePrinter(viewer, "the invoice printer") + ".";

    /// <summary>The invoice printer named here takes a roll, so the A4 / A5 was not printed.</summary>
    public static string RollNotPrintedWords(string roll, bool mayChoose) => roll + " takes a roll, so the A4 / A5 GST invoice was not printed. " + ChoosePrinter(mayChoose, PagePrinter) + ".";

    /// <summary>The bill printed on the roll because no page printer took the invoice.</summary>
    public static string OnTheRollWords(Session? viewer, string? roll = null) => roll is not null
        ? RollOnTheRollWords(roll, MayChoosePrinters(viewer))
        : "No invoice printer is set, so the bill printed on the roll. " + ChoosePrinter(viewer, "the invoice printer") + "; Alt+P reprints it as an A4/A5 invoice.";

    /// <summary>
    /// Like RollNotPrintedWords, but for a bill that did print on the roll; Alt+P is offered for
    /// the A4/A5 reprint.
    /// </summary>
    public static string RollOnTheRollWords(string roll, bool mayChoose) => roll + " takes a roll, so the bill printed on the roll. " + ChoosePrinter(mayChoose, PagePrinter) + "; Alt+P reprints it as an A4/A5 invoice.";

    /// <summary>A printer's roll width as the printer reports it, or null — a page printer, no name, or no answer.</summary>
    public static double? RollWidthMm(IReceiptPrinter? printer, string? name)
        => printer is not null && !string.IsNullOrWhiteSpace(name) && printer.PaperWidthMm(name.Trim()) is { } mm and > 0 and < RollUnderMm ? mm : null;

    /// <summary>The invoice printer's name when it takes a roll, otherwise null.</summary>
    public static string? RollInvoicePrinter(StorePolicy policy, IReceiptPrinter? printer)
        => RollWidthMm(printer, policy.InvoicePrinterName) is not null ? policy.InvoicePrinterName.Trim() : null;

    /// <summary>
    /// The shop's own invoice printer when one is set and it is not a roll; empty otherwise.
    /// </summary>
    public static string InvoicePrinter(StorePolicy policy, IReceiptPrinter? printer)
        => !string.IsNullOrWhiteSpace(policy.InvoicePrinterName)
           && RollInvoicePrinter(policy, printer) is null
            ? policy.InvoicePrinterName
            : "";

    /// <summary>
    /// A finished sale and a print that came up blank speak the same way everywhere: the sale
    /// stays, with the reason after it.
    /// </summary>
    public static string AfterSave(string saved, string why) => saved.TrimEnd('.', ' ') + ". " + why;

    /// <summary>
    /// The layout a bill will print in: the one-off choice if given, otherwise what the policy
    /// picks. An invoice layout for a document type that isn't drawn prints as its text format.
    /// </summary>
    public static string LayoutFor(StorePolicy policy, string? partyGstin, DocType type = DocType.Sale, string? once = null, IReceiptPrinter? printer = null)
    {
        // A one-off layout is used as given: the B2B and GSTIN rules apply only when once is null.
        // A null GSTIN is passed as an empty string.
        var layout = once ?? BillLayout.For(policy.PrintFormat, B2bOnA4(policy, printer), type, partyGstin ?? "");
        // A document type that isn't drawn can't take the invoice layout, so it falls back to that
        // layout's text format.
        return BillLayout.IsInvoice(layout) && !BillLayout.Drawn(type) ? BillLayout.TextFormat(layout) : layout;
    }

    /// <summary>
    /// B2B bills go on a page only when the policy asks for it and there is a page printer.
    /// </summary>
    public static bool B2bOnA4(StorePolicy policy, IReceiptPrinter? printer = null)
        => policy.PrintB2bOnA4 && HasPagePrinter(policy, printer);

    /// <summary>
    /// An invoice with no page printer to go to comes out on the roll instead.
    /// </summary>
    public static bool OnTheRollInstead(StorePolicy policy, string? partyGstin, DocType type = DocType.Sale, IReceiptPrinter? printer = null)
        => policy.PrintB2bOnA4 && !HasPagePrinter(policy, printer) && BillLayout.IsInvoice(BillLayout.For(policy.PrintFormat, true, type, partyGstin ?? ""));

    /// <summary>
    /// A usable invoice printer is set, or the format itself prints on pages.
    /// </summary>
    private static bool HasPagePrinter(StorePolicy policy, IReceiptPrinter? printer)
        => InvoicePrinter(policy, printer) != "" || PrintsPages(policy.PrintFormat);

    /// <summary>
    /// Why a bill in this layout would not print, or null when it will.
    /// </summary>
    public static string? NotPrintedWhy(StorePolicy policy, string layout, string? windowsDefault, Session? viewer, IReceiptPrinter? printer = null)
        => BillLayout.IsInvoice(layout) && InvoicePrinter(policy, printer) == "" && !PrintsPages(policy.PrintFormat)
            ? NoInvoicePrinterWords(viewer, RollInvoicePrinter(policy, printer))
            : NoPrinterSet(PrinterFor(policy, layout, printer), windowsDefault) ? NotPrintedWords(viewer) : null;

    /// <summary>
    /// Only a format whose text form is "A4" counts as page printing. A5 does not, so an A5 format
    /// still needs an invoice printer.
    /// </summary>
    private static bool PrintsPages(string layout) => BillLayout.TextFormat(layout) == "A4";

    /// <summary>
    /// What a blank invoice printer means for the shop's format.
    /// </summary>
    public static string BlankInvoicePrinterWords(string? layout) => PrintsPages(layout!)
        ? "None: A4 and A5 GST invoices print on the bill printer."
        : "None: the bill printer takes a roll, so bills print on the roll and A4 and A5 GST invoices are not printed. Choose the invoice printer here.";

    /// <summary>
    /// Why the printer setup can't be saved as it stands, or null: an invoice printer that takes
    /// a roll, or an invoice printer set without a bill printer.
    /// </summary>
    public static string? PrinterSetupRefused(string? billPrinter, string? invoicePrinter, IReceiptPrinter? printer = null)
        => RollInvoicePrinterRefused(invoicePrinter, printer)
           is { } roll ? roll
        : string.IsNullOrWhiteSpace(billPrinter) && !string.IsNullOrWhiteSpace(invoicePrinter) ? NeedsBillPrinterWords
        : null;

    /// <summary>
    /// A printer that is a roll is no invoice printer: the words saying so, or null.
    /// </summary>
    public static string? RollInvoicePrinterRefused(string? invoicePrinter, IReceiptPrinter? printer)
        => RollWidthMm(printer, invoicePrinter) is { } mm ? RollInvoicePrinterWords(invoicePrinter!.Trim(), mm) : null;

    /// <summary>
    /// The invariant culture writes the width as digits with no grouping, so 79.5 reads "80 mm" in
    /// any locale.
    /// </summary>
    public static string RollInvoicePrinterWords(string printer, double widthMm)
        => string.Create(CultureInfo.InvariantCulture, $"{printer} takes a roll ({widthMm:0} mm), so it can't print A4 or A5 invoices. Choose a page printer for invoices, or leave it (none).");

    /// <summary>
    /// Saves the printer setup after refusing a roll as invoice printer and an invoice printer
    /// without a bill printer, then tells the printer the names changed.
    /// </summary>
    public static async Task SavePrinterSetupAsync(AppServices app, Session s, StorePolicy p)
    {
        // The roll check runs first, with the real printer, so the error lands on the invoice
        // printer field.
        if (RollInvoicePrinterRefused(p.InvoicePrinterName, app.Printer) is { } no)
            throw new PrilarexException(no, nameof(StorePolicy.InvoicePrinterName));

        // No printer is passed here, so only the missing-bill-printer rule can fire; the roll case
        // was already refused above.
        if (PrinterSetupRefused(p.PrinterName, p.InvoicePrinterName) is { } together)
            throw new PrilarexException(together, nameof(StorePolicy.PrinterName));

        // The policy is saved only when neither refusal fires, so the caches below never outlive a
        // setup that failed to save.
        await app.Setup.SavePolicyAsync(s, p);

        // Printer names may have changed, so any driver or width facts kept for them have to be
        // read again.
        app.Printer.PrintersChanged();
    }

    /// <summary>
    /// How a saved bill prints for the sale a shell is handed: the format the shop's policy
    /// chose, to the invoice printer when there is one, else the bill printer. The words that
    /// come back start with the saved words and say what became of the print.
    /// </summary>
    public static async Task<string> PrintSavedAsync(IReceiptPrinter printer, ReceiptService receipts, StorePolicy policy, Guid docId, string saved, Session? viewer)
    {
        // The default is read once and then used for every check on this sale.
        var windowsDefault = printer.WindowsDefault;
        // The job is first built as the policy wants it, B2B on A4 included; that shows whether an
        // invoice is being asked for at all.
        var job = await receipts.ForPrinterAsync(docId, policy.PrintFormat, policy.PrintB2bOnA4, false);
        // GST invoices need a page printer: when there isn't one, the bill prints on the roll
        // instead, and the words after the save say so.
        var onRoll = job.Invoice is not null && !HasPagePrinter(policy, printer);
        // The job is rebuilt without B2B-on-A4, so it comes out in the roll format rather than as
        // an invoice.
        if (onRoll)
            job = await receipts.ForPrinterAsync(docId, policy.PrintFormat, false, false);

        // An invoice job is checked against its layout; a roll job is checked against its format.
        // The sale is already saved, so a refusal only changes the words.
        if (NotPrintedWhy(policy, job.Invoice is null ? job.Format : job.Layout, windowsDefault, viewer, printer) is { } why)
            return AfterSave(saved, why);

        // Only a cancel is turned into words here; any other print failure goes up to the caller.
        try { await PrintJobAsync(printer, policy, job); }
        catch (PrintCancelledException) { return saved.TrimEnd('.', ' ') + ". " + Cancelled; }

        // A bill that printed on the roll in place of an invoice says so; a normal print returns
        // the saved words unchanged.
        return onRoll ? AfterSave(saved, OnTheRollWords(viewer, RollInvoicePrinter(policy, printer))) : saved;
    }

    /// <summary>
    /// Prints a bill to its proper printer: the invoice printer for GST invoices when the shop
    /// has one, the bill printer otherwise.
    /// <paramref name="once"/> overrides the saved format for the one bill.
    /// </summary>
    /// <returns>What printed, for the shell's one success line.</returns>
    public static async Task<BillPrint> PrintBillAsync(IReceiptPrinter printer, ReceiptService receipts, StorePolicy policy, Guid docId, bool duplicate, string? once = null)
    {
        // A one-off format is printed exactly as named: the B2B-on-A4 rule applies only to the
        // saved format.
        var job = await receipts.ForPrinterAsync(docId, once ?? policy.PrintFormat, once is null && B2bOnA4(policy, printer), duplicate);
        await PrintJobAsync(printer, policy, job);
        return job;
    }

    private static async Task PrintJobAsync(IReceiptPrinter printer, StorePolicy policy, BillPrint job)
    {
        // An invoice goes through as a drawn document; anything else goes through as lines in the
        // job's format.
        if (job.Invoice is { } invoice)
            await printer.PrintInvoiceAsync(invoice);
        else
            await printer.PrintAsync(Fit(job.Lines, job.Format, policy, printer), job.Format);
    }

    /// <summary>
    /// Lines go out as plain text on a text-only printer, and with the rupee signed as Rs. when
    /// the policy asks for it.
    /// </summary>
    public static IReadOnlyList<ReceiptLine> Fit(IReadOnlyList<ReceiptLine> lines, string format, StorePolicy policy, IReceiptPrinter printer)
    {
        // Text-only printers always get plain text. On other printers, plain text is used only
        // when the policy asks for "Rs." for the rupee, and the third argument turns that
        // substitution on.
        bool textOnly = printer.PrintsTextOnly;
        return !textOnly && !policy.PrintRsForRupee
            ? lines
            : ReceiptService.PlainText(lines, ReceiptService.Columns(format), !textOnly);
    }

    /// <summary>
    /// A null driver never matches, so a printer whose driver is unknown is not treated as
    /// text-only.
    /// </summary>
    public static bool TextOnlyDriver(string? driver) => string.Equals(driver?.Trim(), TextOnlyDriverName, StringComparison.OrdinalIgnoreCase);

    /// <summary>What a blank bill printer means out loud: a virtual Windows default makes a file, which prints no bill.</summary>
    public static string BlankPrinterWords(string? windowsDefault)
        => !string.IsNullOrWhiteSpace(windowsDefault)
            ? IsVirtual(windowsDefault)
                ? $"Blank: Windows' default printer is {windowsDefault.Trim()}, which makes a file, so bills are not printed. Choose the bill printer here."
                : $"Blank: bills print on Windows' default printer, {windowsDefault.Trim()}."
            : "Blank: bills print on Windows' default printer.";

    /// <summary>
    /// Cashiers' words for what a bill printed as: "PDF" for a PDF printer, otherwise the paper.
    /// </summary>
    public static string PrintedAs(StorePolicy policy, BillPrint job, IReceiptPrinter? printer = null)
        => PrintedAs(policy, job.Invoice is not null ? job.Layout : job.Format, printer);

    /// <summary>
    /// What a bill in the given layout prints as on the printer the policy sends it to.
    /// </summary>
    public static string PrintedAs(StorePolicy policy, string? printed, IReceiptPrinter? printer = null)
        => PrinterFor(policy, printed, printer) is { } name && name.Contains("PDF", StringComparison.OrdinalIgnoreCase)
            ? "PDF"
            : BillLayout.Paper(printed);

    /// <summary>
    /// Where a bill with that layout prints, by the policy's rules: an invoice goes to the
    /// invoice printer when one is set, else the bill printer does — including Windows' own
    /// default when the bill printer is left blank.
    /// </summary>
    public static string PrinterFor(StorePolicy policy, string layout, IReceiptPrinter? printer = null)
        => BillLayout.IsInvoice(layout) ? InvoicePrinter(policy, printer) is { Length: > 0 } invoice ? invoice : policy.PrinterName : policy.PrinterName;
}
