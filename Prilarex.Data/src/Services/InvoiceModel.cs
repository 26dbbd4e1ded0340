using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Prilarex.Data.Services;

/// <summary>
/// One Tax Invoice or Credit Note, built once from the stored bill and then
/// rendered into every paper format a business is known to use. Each layout
/// draws from it what its paper shows.
/// </summary>
public sealed record InvoiceModel(
    string Layout,
    string Title,
    IReadOnlyList<string> Notes,
    InvoiceBox Supplier,
    IReadOnlyList<InvoiceFact> Facts,
    InvoiceBox Receiver,
    InvoiceBox Consignee,
    IReadOnlyList<InvoiceColumn> Columns,
    IReadOnlyList<InvoiceRow> Rows,
    InvoiceRow Total,
    bool InterState,
    string? StateTaxName,
    IReadOnlyList<HsnRow> Hsn,
    HsnRow HsnTotal,
    IReadOnlyList<InvoiceTotal> Totals,
    string AmountInWords,
    IReadOnlyList<string> Terms,
    string Eoe,
    InvoiceBox Signature,
    string? Footer,
    string? Qr,
    string? QrCaption)
{
    /// <summary>The value of a fact, for a renderer that places facts itself.</summary>
    public string? Fact(string label) =>
        Facts.FirstOrDefault(f => f.Label == label)?.Value;

    /// <summary>The number a layout names the invoice by — tax invoice by default.</summary>
    public InvoiceFact NumberFact() =>
        Facts.FirstOrDefault(f => f.Label is "Invoice No." or "Credit note No." or "Challan No.")
        ?? new InvoiceFact("Invoice No.", "");
}

/// <summary>The sales bill, as its layout, the formatter it was prepared with,
/// its receipt lines and its invoice.</summary>
public sealed record BillPrint(
    string Layout,
    string? Format,
    IReadOnlyList<ReceiptLine> Lines,
    InvoiceModel Invoice);

/// <summary>Text helpers shared by every invoice layout.</summary>
public static class InvoiceText
{
    /// <summary>
    /// Money always prints two decimals with a dot, whatever the machine's culture, so 1234.5
    /// becomes "1234.50" and 3 becomes "3.00".
    /// </summary>
    public static string M(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Quantities keep up to three decimals and drop trailing zeros, so 2.500 becomes "2.5" and 4
    /// becomes "4".
    /// </summary>
    public static string Q(decimal v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Percentages keep up to two decimals with no trailing zeros, so 18.00 becomes "18" and 12.5
    /// stays "12.5".
    /// </summary>
    public static string P(decimal v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>A row's cell by column key — how every layout reads the row, so
    /// adding a column is one place to change, not one per format.</summary>
    public static string Cell(InvoiceRow r, string key) => key switch
    {
        "Sr" => r.SrNo > 0 ? r.SrNo.ToString(CultureInfo.InvariantCulture) : "",
        "Item" => r.Description,
        "Batch" => r.Batch,
        "Hsn" => r.Hsn,
        "Exp" => r.Expiry,
        "Qty" => Q(r.Qty),
        "Unit" => r.Unit,
        "Mrp" => r.Mrp > 0 ? M(r.Mrp) : "",
        "Rate" => r.SrNo > 0 ? M(r.Rate) : "",
        "DiscPct" => r.DiscountPercent > 0 ? P(r.DiscountPercent) : "",
        "Disc" => r.Discount != 0 ? M(r.Discount) : "",
        "Taxable" => M(r.Taxable),
        "Gst" => r.SrNo > 0 ? P(r.GstRate) : "",
        "Cgst" => M(r.Cgst),
        "Sgst" => M(r.Sgst),
        "Igst" => M(r.Igst),
        "Cess" => r.Cess != 0 ? M(r.Cess) : "",
        "Amount" => M(r.Amount),
        _ => "",
    };

    /// <summary>The head a continuation page names itself with — the document,
    /// its number and date, and the receiver — so a page torn off the stack
    /// is still an invoice a clerk can file, not a run of item rows.</summary>
    public static string RunningHead(InvoiceModel inv)
    {
        // When no fact carries an invoice, credit note or challan number, this yields "Invoice
        // No." with an empty value, so the head still shows a label.
        var number = inv.NumberFact();
        // Parts are joined with a spaced bar in a fixed order: title, number, date, then the
        // receiver's first line. A missing date fact leaves "Date " with nothing after it, and a
        // receiver with no lines adds an empty last part.
        return string.Join("  |  ", [
            $"{inv.Title} (continued)",
            $"{number.Label} {number.Value}",
            $"Date {inv.Fact("Date")}",
            inv.Receiver.Lines.FirstOrDefault() ?? "",
        ]);
    }

    /// <summary>"Page {page} of {pages}", the every-page close a layout carries
    /// once an invoice can outgrow its paper.</summary>
    public static string PageOf(int page, int pages) => $"Page {page} of {pages}";
}
