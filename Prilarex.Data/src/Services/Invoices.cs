using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using static Prilarex.Data.Services.InvoiceText;

namespace Prilarex.Data.Services;

/// <summary>
/// Builds the <see cref="InvoiceModel"/> every invoice layout draws: from the stored document
/// only, so a reprint years later shows the bill exactly as it was posted.
/// </summary>
public static class Invoices
{
    /// <summary>The invoice of one posted document, read with everything its paper names: the
    /// shop, the customer, the cashier, the delivery, the returns set off against it and the
    /// challans it was made from.</summary>
    public static async Task<InvoiceModel> BuildAsync(PrilarexDb db, Guid docId, string layout, bool duplicate)
    {
        var doc = await db.Documents.AsNoTracking().Include(d => d.Lines).Include(d => d.Tenders)
            .SingleAsync(d => d.Id == docId);
        var store = await db.Stores.AsNoTracking().SingleAsync(s => s.Id == doc.StoreId);
        var policy = await SettingsStore.LoadPolicyAsync(db);
        var party = doc.PartyId is { } pid ? await db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == pid) : null;
        var cashier = await db.Users.AsNoTracking().Where(u => u.Id == doc.UserId)
            .Select(u => u.Name != "" ? u.Name : u.Username).FirstOrDefaultAsync() ?? "";
        var delivery = await db.DeliveryOrders.AsNoTracking()
            .FirstOrDefaultAsync(o => o.DocumentId == doc.Id && o.Status != DeliveryStatus.Cancelled);
        // A return prints the bill it reverses by that bill's number, as it stood.
        var against = doc.Type == DocType.SaleReturn && doc.OriginalDocId is { } billId
            ? await db.Documents.AsNoTracking().Where(d => d.Id == billId).Select(d => d.DocNo).FirstOrDefaultAsync()
            : null;
        List<AdjustedReturn> adjusted = [];
        List<string>? challans = null;
        if (doc.Type == DocType.Sale)
        {
            adjusted = [.. (await SalesService.ReturnsTakenAsync(db, doc)).Select(n => new AdjustedReturn(n.DocNo, n.Total))];
            var nos = await SalesService.ChallanNosAsync(db, doc.Id);
            if (nos.Count > 0) challans = nos;
        }
        // The Melrotro QR rides on every real shop's paper; a practice shop prints without it.
        return Compose(new InvoiceSource(store, doc, party, cashier, policy, delivery, adjusted, against, null,
            store.IsDemo ? null : MelrotroQr.Link(store.Code, store.Id),
            store.IsDemo ? null : MelrotroQr.Caption,
            layout, duplicate, challans));
    }

    /// <summary>The invoice a source makes, with no reading: pure, so the test sheet and a
    /// stored bill go through the same rules.</summary>
    public static InvoiceModel Compose(InvoiceSource src)
    {
        var doc = src.Doc;
        var gst = doc.Regime == TaxRegime.Regular;
        var inter = doc.Supply == SupplyType.InterState || doc.Igst != 0;
        var lines = doc.Lines.OrderBy(l => l.LineNo).ToList();
        var rows = lines.Select((l, i) => new InvoiceRow(i + 1, l.ProductName, l.Hsn, l.BatchNo,
            l.Expiry is { } e ? e.ToString("MM/yy") : "", l.Qty, l.Unit, l.Mrp, l.UnitPrice, l.DiscountPercent,
            l.ItemDiscount + l.SchemeDiscount + l.BillDiscount, l.Taxable, l.TaxRate, l.Cgst, l.Sgst, l.Igst,
            l.CessRate, l.Cess, l.LineTotal)).ToList();
        // Serial number 0 marks the total row: Cell leaves its rate and GST % blank.
        var total = new InvoiceRow(0, "Total", "", "", "", rows.Sum(r => r.Qty), "", 0m, 0m, 0m,
            rows.Sum(r => r.Discount), rows.Sum(r => r.Taxable), 0m, rows.Sum(r => r.Cgst), rows.Sum(r => r.Sgst),
            rows.Sum(r => r.Igst), 0m, rows.Sum(r => r.Cess), rows.Sum(r => r.Amount));

        // The HSN summary is a GST invoice's; a bill of supply carries no tax to sum.
        var hsn = gst
            ? lines.GroupBy(l => (l.Hsn, l.TaxRate, l.CessRate))
                .Select(g => new HsnRow(g.Key.Hsn, g.Key.TaxRate, g.Key.CessRate, g.Sum(l => l.Taxable),
                    g.Sum(l => l.Cgst), g.Sum(l => l.Sgst), g.Sum(l => l.Igst), g.Sum(l => l.Cess)))
                .Where(h => GstSummary.Prints(h.Taxable, h.Tax))
                .OrderBy(h => h.Hsn, StringComparer.Ordinal).ThenBy(h => h.GstRate).ToList()
            : [];
        var hsnTotal = new HsnRow("", 0m, 0m, hsn.Sum(h => h.Taxable), hsn.Sum(h => h.Cgst), hsn.Sum(h => h.Sgst),
            hsn.Sum(h => h.Igst), hsn.Sum(h => h.Cess));

        var (title, numberLabel) = Heading(doc.Type, gst);
        var terms = BillLayout.Terms(src.Policy).ToList();
        if (src.Policy.Jurisdiction.Trim() is { Length: > 0 } court)
            terms.Add($"Subject to {court} jurisdiction.");

        return new InvoiceModel(
            src.Layout, title,
            src.Duplicate ? ["DUPLICATE COPY"] : ["Original for recipient"],
            Supplier(src), Facts(src, numberLabel),
            Receiver(src),
            // Null leaves the consignee box off: the goods go where the bill goes.
            src.Delivery is { } d ? new InvoiceBox("Shipped to", Present(d.Address, Labelled("Phone", d.Phone), d.Notes)) : null!,
            Columns(rows, gst, inter), rows, total, inter,
            inter || !gst ? null : "SGST",
            hsn, hsnTotal,
            Totals(src, total),
            AmountInWords.Rupees(doc.Total + (src.EarlierTotal ?? 0m)),
            terms, BillLayout.Eoe,
            new InvoiceBox("For " + src.Store.Name, ["", "Authorised signatory"]),
            src.Policy.ReceiptFooter.Trim(),
            src.Qr, src.QrCaption);
    }

    /// <summary>The title and the number's label a document prints under: a GST sale is a tax
    /// invoice, a sale without GST a bill of supply.</summary>
    private static (string Title, string NumberLabel) Heading(DocType type, bool gst) => type switch
    {
        DocType.SaleReturn or DocType.CreditNote => ("Credit Note", "Credit note No."),
        DocType.SaleChallan or DocType.CounterChallan => ("Delivery Challan", "Challan No."),
        _ => (gst ? "Tax Invoice" : "Bill of Supply", "Invoice No."),
    };

    private static InvoiceBox Supplier(InvoiceSource src)
    {
        var s = src.Store;
        var p = src.Policy;
        return new InvoiceBox(s.Name, Present(
            s.Address,
            Labelled("Phone", s.Phone),
            Labelled("Email", p.ShopEmail),
            Labelled("GSTIN", s.Gstin),
            s.StateCode != "" ? "State: " + GstStates.WithCode(s.StateCode) : "",
            Labelled("Drug licence", p.DrugLicenceNo),
            Labelled("FSSAI", p.FoodLicenceNo)));
    }

    private static InvoiceBox Receiver(InvoiceSource src)
    {
        // A party's master is read as it stands; a walk-in prints what the bill recorded.
        if (src.Party is { } party)
            return new InvoiceBox("Billed to", Present(party.Name, party.Address, Labelled("Phone", party.Phone),
                Labelled("GSTIN", party.Gstin),
                party.StateCode != "" ? "State: " + GstStates.WithCode(party.StateCode) : ""));
        var buyer = BillBuyer.Of(src.Doc);
        return new InvoiceBox("Billed to", Present(buyer.Name != "" ? buyer.Name : src.Doc.PartyName, buyer.Address,
            Labelled("GSTIN", src.Doc.PartyGstin),
            buyer.StateCode != "" ? "State: " + GstStates.WithCode(buyer.StateCode) : ""));
    }

    private static IReadOnlyList<InvoiceFact> Facts(InvoiceSource src, string numberLabel)
    {
        var doc = src.Doc;
        var facts = new List<InvoiceFact>
        {
            new(numberLabel, doc.DocNo),
            new("Date", doc.BusinessDate.ToString("dd-MM-yyyy")),
        };
        // Place of supply is the buyer's state when the bill knows it, else the shop's own.
        var place = src.Party?.StateCode is { Length: > 0 } ps ? ps
            : BillBuyer.Of(doc).StateCode is { Length: > 0 } ws ? ws : src.Store.StateCode;
        if (place != "") facts.Add(new("Place of supply", GstStates.WithCode(place)));
        if (src.AgainstBill is { Length: > 0 } against) facts.Add(new("Against bill", against));
        if (src.ReplacesBill is { Length: > 0 } replaces) facts.Add(new("Replaces bill", replaces));
        if (src.Challans is { Count: > 0 } challans) facts.Add(new("Challans", string.Join(", ", challans)));
        if (src.AdjustedAgainst is { } aa) facts.Add(new("Adjusted against", aa.No));
        if (src.Cashier != "") facts.Add(new("Billed by", src.Cashier));
        return facts;
    }

    /// <summary>The item table's columns: batch, expiry, MRP, discount and cess only where a
    /// line carries them, and the tax heads only on a GST bill.</summary>
    private static IReadOnlyList<InvoiceColumn> Columns(IReadOnlyList<InvoiceRow> rows, bool gst, bool inter)
    {
        var cols = new List<InvoiceColumn> { new("Sr", "Sr", 0.5, true), new("Item", "Item", 4, false) };
        if (gst) cols.Add(new("Hsn", "HSN", 1.2, false));
        if (rows.Any(r => r.Batch != "")) cols.Add(new("Batch", "Batch", 1.2, false));
        if (rows.Any(r => r.Expiry != "")) cols.Add(new("Exp", "Exp", 0.8, false));
        cols.Add(new("Qty", "Qty", 0.8, true));
        cols.Add(new("Unit", "Unit", 0.7, false));
        if (rows.Any(r => r.Mrp > 0)) cols.Add(new("Mrp", "MRP", 1, true));
        cols.Add(new("Rate", "Rate", 1, true));
        if (rows.Any(r => r.DiscountPercent > 0)) cols.Add(new("DiscPct", "Disc %", 0.7, true));
        if (rows.Any(r => r.Discount != 0)) cols.Add(new("Disc", "Disc", 1, true));
        if (gst)
        {
            cols.Add(new("Taxable", "Taxable", 1.2, true));
            cols.Add(new("Gst", "GST %", 0.7, true));
            if (inter) cols.Add(new("Igst", "IGST", 1, true));
            else
            {
                cols.Add(new("Cgst", "CGST", 1, true));
                cols.Add(new("Sgst", "SGST", 1, true));
            }
            if (rows.Any(r => r.Cess != 0)) cols.Add(new("Cess", "Cess", 1, true));
        }
        cols.Add(new("Amount", "Amount", 1.3, true));
        return cols;
    }

    /// <summary>The summary at the foot: what the tax was charged on, each head, the round-off,
    /// what was set off, and the total in bold.</summary>
    private static IReadOnlyList<InvoiceTotal> Totals(InvoiceSource src, InvoiceRow total)
    {
        var doc = src.Doc;
        var list = new List<InvoiceTotal>();
        if (total.Discount != 0) list.Add(new("Discount", M(total.Discount)));
        list.Add(new("Taxable value", M(doc.Taxable)));
        if (doc.Igst != 0) list.Add(new("IGST", M(doc.Igst)));
        if (doc.Cgst != 0 || doc.Sgst != 0)
        {
            list.Add(new("CGST", M(doc.Cgst)));
            list.Add(new("SGST", M(doc.Sgst)));
        }
        if (doc.Cess != 0) list.Add(new("Cess", M(doc.Cess)));
        if (doc.RoundOff != 0) list.Add(new("Round off", M(doc.RoundOff)));
        if (src.EarlierTotal is { } earlier && earlier != 0) list.Add(new("Earlier total", M(earlier)));
        list.Add(new("Total", M(doc.Total + (src.EarlierTotal ?? 0m)), true));
        // Returns set off against the bill are shown under its total, not taken out of it: the
        // bill's own value is what GST reads.
        foreach (var a in src.Adjusted) list.Add(new("Return " + a.No, M(-a.Amount)));
        if (src.AdjustedAgainst is { } aa) list.Add(new("Adjusted against " + aa.No, M(-aa.Amount)));
        return list;
    }

    /// <summary>"Label: value", or "" when there is no value.</summary>
    private static string Labelled(string label, string? value) =>
        (value ?? "").Trim() is { Length: > 0 } v ? label + ": " + v : "";

    /// <summary>The lines that carry something; an address keeps its own line breaks.</summary>
    private static IReadOnlyList<string> Present(params string?[] lines) =>
        [.. lines.SelectMany(l => (l ?? "").Split('\n')).Select(l => l.Trim()).Where(l => l != "")];
}
