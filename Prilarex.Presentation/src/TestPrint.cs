/*
 * Produces the printer test output in three forms: plain receipt lines, an invoice composed from a
 * one-line sample document, and the message shown after sending. In each form, a demo store gets
 * no QR link or caption and a note instead, while other stores get a link built from the store's
 * code and id.
 */
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>The printer test sheet. In a demo store the QR is left off and the sheet says so.</summary>
public static class TestPrint
{
    /// <summary>
    /// Printed in place of the QR line in demo stores.
    /// </summary>
    public const string PracticePaper = "Melrotro QR left off in Practice";

    public static IReadOnlyList<ReceiptLine> Lines(Store store) =>
    [
        new ReceiptLine("Melrotro Prilarex test print", true, true),
        new ReceiptLine(new string('-', 32)),
        new ReceiptLine("1234567890ABCDEFGHIJ ₹ 0.00"),
        store.IsDemo
            ? new ReceiptLine(PracticePaper, false, true)
            : new ReceiptLine("[Melrotro QR]", false, true, false, MelrotroQr.Link(store.Code, store.Id),
                "**Dukaan ka hisaab**\n**ab WhatsApp pe**\n\"Aaj kitni bikri hui?\"\n**AI** turant batayega\n\nScan karein · Melrotro Prilarex"),
    ];

    /// <summary>The test sheet as a printed invoice: one sample line of 118, taxed at 18% under
    /// GST. In a demo store the QR panel is left off.</summary>
    public static InvoiceModel Invoice(Store store, StorePolicy policy, string layout)
    {
        // Under the regular regime the 118 total splits into 100 taxable plus CGST 9 and SGST 9,
        // which is 18% of 100 halved; otherwise all 118 is taxable with no tax.
        var gst = store.Regime == TaxRegime.Regular;
        var test = new Document
        {
            Type = DocType.Sale, DocNo = "TEST", BusinessDate = DateOnly.FromDateTime(DateTime.Now),
            PostedAt = DateTime.UtcNow, PartyName = "Cash", Regime = store.Regime,
            Taxable = gst ? 100m : 118m, Cgst = gst ? 9m : 0m, Sgst = gst ? 9m : 0m, Total = 118m,
            Lines = [new DocumentLine
            {
                LineNo = 1, ProductName = "Test print sample", Hsn = "0000", Unit = "PCS", Qty = 1m,
                UnitPrice = 118m, Mrp = 118m, Taxable = gst ? 100m : 118m,
                TaxRate = gst ? 18m : 0m, Cgst = gst ? 9m : 0m, Sgst = gst ? 9m : 0m, LineTotal = 118m,
            }],
        };
        // The QR link and its caption are passed as null for a demo store, which leaves the QR
        // panel off.
        return Invoices.Compose(new InvoiceSource(store, test, null, "", policy, null, [], null, null,
            store.IsDemo ? null : MelrotroQr.Link(store.Code, store.Id),
            store.IsDemo ? null : "**Dukaan ka hisaab**\n**ab WhatsApp pe**\n\"Aaj kitni bikri hui?\"\n**AI** turant batayega\n\nScan karein · Melrotro Prilarex",
            layout, false));
    }

    public static string Sent(Store store) => store.IsDemo
        ? "Sent to printer. The Melrotro QR is left off in Practice mode."
        : "Sent to printer. Scan the QR with a phone: it should open " + MelrotroQr.Link(store.Code, store.Id);
}
