/*
 * Builds the Tally import XML by hand through an XmlWriter. WriteMasters streams every master into
 * one "All Masters" document. WriteVoucher writes one voucher per call through a TallyXml wrapper
 * that the caller supplies. Each master or voucher sits between BeginMessage and EndMessage. The
 * TallyPrime flag from _r.Version switches between two element layouts and orders throughout. What
 * gets written is driven by state filled elsewhere in the class: _items, _itemsUsed, _stockOpen,
 * _stockBefore, _ledgers, _groupMasters, _groupNames and _kinds.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using static Prilarex.Data.Services.Exports.TallyBooks;

namespace Prilarex.Data.Services.Exports;

// Export to Tally: writes units, stock groups, stock items, groups, ledgers,
// voucher types and vouchers as XML for Tally to import.
//
// Opening stock and ledger balances are written when openings are asked for,
// and otherwise only for what was not already carried before the range.
internal sealed partial class TallyExport
{
    /// <summary>
    /// Writes one voucher. Header fields come first, then inventory lines, with the ledger lines
    /// placed before or after them by version. Empty string fields are skipped rather than written
    /// as empty elements.
    /// </summary>
    private void WriteVoucher(TallyXml x, Voucher v)
    {
        var w = x.W;
        // Read once and reused to choose the entry mode, the placement of ledger entries and
        // whether batch allocations are written.
        var prime = _r.Version == TallyVersion.TallyPrime;
        var stockJournal = v.Type == "Stock Journal";
        // A stock journal takes precedence over the invoice flag. The same view string goes into
        // both OBJVIEW and PERSISTEDVIEW.
        var view = stockJournal ? ConsumptionView : v.Invoice ? InvoiceView : AccountingView;
        x.BeginMessage();
        w.WriteStartElement("VOUCHER");
        // The remote id is the voucher's Guid in hyphenated "D" form behind a fixed prefix, so the
        // same voucher always gets the same id.
        w.WriteAttributeString("REMOTEID", "prilarex-" + v.RemoteId.ToString("D"));
        // The mapped type name is used for both VCHTYPE and VOUCHERTYPENAME, while the raw v.Type
        // drives the branching here.
        var type = TallyBooks.VoucherType(v.Type);
        w.WriteAttributeString("VCHTYPE", type);
        w.WriteAttributeString("ACTION", "Create");
        w.WriteAttributeString("OBJVIEW", view);
        w.WriteElementString("DATE", Date(v.Date));
        if (v.Registration != "")
        {
            w.WriteElementString("GSTREGISTRATIONTYPE", v.Registration);
            w.WriteElementString("COUNTRYOFRESIDENCE", "India");
        }

        if (v.ReferenceDate is { } referenceDate)
        {
            w.WriteElementString("REFERENCEDATE", Date(referenceDate));
        }

        if (v.State != "")
        {
            w.WriteElementString("STATENAME", v.State);
            w.WriteElementString("PLACEOFSUPPLY", v.State);
        }

        if (v.Gstin != "")
        {
            w.WriteElementString("PARTYGSTIN", ExportText.Clean(v.Gstin));
        }

        if (v.PartyName != "")
        {
            w.WriteElementString("PARTYNAME", ExportText.Clean(v.PartyName));
        }

        w.WriteElementString("VOUCHERTYPENAME", type);
        if (v.PartyLedger != "")
        {
            w.WriteElementString("PARTYLEDGERNAME", v.PartyLedger);
        }

        w.WriteElementString("VOUCHERNUMBER", ExportText.Clean(v.Number));
        if (v.BuyerName != "")
        {
            w.WriteElementString("BASICBUYERNAME", ExportText.Clean(v.BuyerName));
        }

        // REFERENCE is always written and falls back to the voucher number when no reference was
        // recorded.
        w.WriteElementString("REFERENCE", ExportText.Clean(v.Reference != "" ? v.Reference : v.Number));
        if (v.Narration != "")
        {
            w.WriteElementString("NARRATION", ExportText.Clean(v.Narration));
        }

        w.WriteElementString("PERSISTEDVIEW", view);
        // Only TallyPrime gets an entry mode. Invoices are checked first, so an invoice credit or
        // debit note gets "Item Invoice", not "As Voucher".
        if (prime && v.Invoice)
        {
            w.WriteElementString("VCHENTRYMODE", "Item Invoice");
        }
        else if (prime && v.Type is "Credit Note" or "Debit Note")
        {
            w.WriteElementString("VCHENTRYMODE", "As Voucher");
        }

        // Stock journals carry no ISINVOICE element at all.
        if (!stockJournal)
        {
            w.WriteElementString("ISINVOICE", v.Invoice ? "Yes" : "No");
        }

        if (v.GstAccepted)
        {
            w.WriteElementString("ISGSTOVERRIDDEN", "Yes");
            w.WriteElementString("VCHGSTSTATUSISINCLUDED", "Yes");
            w.WriteElementString("VCHGSTSTATUSISUNCERTAIN", "No");
        }

        if (v.Cancelled)
        {
            w.WriteElementString("ISCANCELLED", "Yes");
        }

        if (!prime)
        {
            WriteLedgerEntries(w, v);
        }

        foreach (var item in v.Items)
        {
            // One deemed-positive value is shared by the inventory line and its accounting
            // allocation, so the two always agree.
            var positive = YesNo(item.Dr, item.Debit);
            // Stock journal lines are split into IN and OUT lists by item.Debit; every other
            // voucher uses the single combined inventory list.
            w.WriteStartElement(!stockJournal ? "ALLINVENTORYENTRIES.LIST"
                : item.Debit ? "INVENTORYENTRIESIN.LIST" : "INVENTORYENTRIESOUT.LIST");
            w.WriteElementString("STOCKITEMNAME", item.Name);
            w.WriteElementString("ISDEEMEDPOSITIVE", positive);
            // The rate element is optional and is omitted when Rate returns null.
            var rate = Rate(item);
            if (rate != null)
            {
                w.WriteElementString("RATE", rate);
            }

            w.WriteElementString("AMOUNT", Amount(item.Dr));
            w.WriteElementString("ACTUALQTY", Qty(item.Actual, item.Unit));
            w.WriteElementString("BILLEDQTY", Qty(item.Billed, item.Unit));
            // On TallyPrime the same amount and quantities are repeated inside a batch allocation
            // against the fixed location and batch names.
            if (prime)
            {
                w.WriteStartElement("BATCHALLOCATIONS.LIST");
                w.WriteElementString("GODOWNNAME", MainLocation);
                w.WriteElementString("BATCHNAME", PrimaryBatch);
                w.WriteElementString("AMOUNT", Amount(item.Dr));
                w.WriteElementString("ACTUALQTY", Qty(item.Actual, item.Unit));
                w.WriteElementString("BILLEDQTY", Qty(item.Billed, item.Unit));
                w.WriteEndElement();
            }

            // Accounting allocations tie each inventory line to its ledger. Stock journals have no
            // ledger side, so they skip this.
            if (!stockJournal)
            {
                w.WriteStartElement("ACCOUNTINGALLOCATIONS.LIST");
                w.WriteElementString("LEDGERNAME", item.Ledger);
                w.WriteElementString("ISDEEMEDPOSITIVE", positive);
                w.WriteElementString("AMOUNT", Amount(item.Dr));
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        if (prime)
        {
            WriteLedgerEntries(w, v);
        }
        w.WriteEndElement();
        x.EndMessage();
    }

    /// <summary>
    /// Writes every ledger line of the voucher. The list element name depends only on v.Invoice,
    /// and deemed-positive comes from the Dr amount with a false flag.
    /// </summary>
    private static void WriteLedgerEntries(XmlWriter w, Voucher v)
    {
        foreach (var entry in v.Ledgers)
        {
            w.WriteStartElement(v.Invoice ? "LEDGERENTRIES.LIST" : "ALLLEDGERENTRIES.LIST");
            w.WriteElementString("LEDGERNAME", entry.Ledger);
            w.WriteElementString("ISDEEMEDPOSITIVE", YesNo(entry.Dr, false));
            if (entry.Party)
            {
                w.WriteElementString("ISPARTYLEDGER", "Yes");
            }

            w.WriteElementString("AMOUNT", Amount(entry.Dr));
            w.WriteEndElement();
        }
    }

    /// <summary>
    /// An item is exported if it is active, appears in a voucher, or has a non-zero opening
    /// quantity or taxable value. An inactive, unused item with a zero opening is dropped.
    /// </summary>
    private bool Emitted(ItemInfo i) => i.Active || _itemsUsed.Contains(i.Id)
        || (_stockOpen.TryGetValue(i.Id, out var o) && (o.Qty != 0 || o.TaxableValue != 0));

    /// <summary>
    /// Keeps ledgers that are used, carry an opening, are owned or belong to an active party.
    /// Non-party ledgers come first, then party ledgers, each sorted by name ignoring case.
    /// </summary>
    private IEnumerable<LedgerUse> EmittedLedgers() => _ledgers.Values
        .Where(l => l.InVouchers || l.Opening != 0 || l.Owned || l.Party is { Active: true })
        .OrderBy(l => l.Party is not null ? 1 : 0).ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Masters are written in dependency order: units, stock groups, stock items, account groups,
    /// ledgers, then voucher types. Each is named before anything that refers to it.
    /// </summary>
    private void WriteMasters(Stream output, bool openings)
    {
        using var xml = new TallyXml(output, "All Masters");
        var w = xml.W;
        var prime = _r.Version == TallyVersion.TallyPrime;
        // The profit-brought-forward ledger name is resolved once here, so the ledger filter below
        // can compare against it.
        var profitBroughtForward = Name("profit-bf", TallyBooks.Find("profit-bf").Name);

        // This sorted list drives units, stock groups and stock items, so only emitted items
        // create units or groups.
        var emitted = _items.Values.Where(Emitted).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Units are grouped ignoring case, which makes "Kg" and "kg" one unit. The key kept is the
        // spelling on the first item by name. Groups are then ordered by exact ordinal key.
        foreach (var unit in emitted.GroupBy(i => i.Unit, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            xml.BeginMessage();
            w.WriteStartElement("UNIT");
            w.WriteAttributeString("NAME", unit.Key);
            w.WriteAttributeString("RESERVEDNAME", "");
            w.WriteElementString("NAME", unit.Key);
            w.WriteElementString("ISSIMPLEUNIT", "Yes");
            w.WriteElementString("ORIGINALNAME", TallyBooks.UnitFormalName(unit.Key));
            var uqc = TallyBooks.Uqc(unit.Key);
            if (!prime && uqc != null)
            {
                w.WriteElementString("GSTREPUOM", uqc);
            }

            // One item sold loose is enough to give the whole unit three decimal places; otherwise
            // quantities are whole numbers.
            w.WriteElementString("DECIMALPLACES", unit.Any(i => i.Loose) ? "3" : "0");
            if (prime && uqc != null)
            {
                w.WriteStartElement("REPORTINGUQCDETAILS.LIST");
                w.WriteElementString("APPLICABLEFROM", GstFrom);
                w.WriteElementString("REPORTINGUQCNAME", uqc);
                w.WriteEndElement();
            }
            w.WriteEndElement();
            xml.EndMessage();
        }

        foreach (var category in emitted.Select(i => i.Category).Where(c => c != "")
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(c => _groupNames[c]).OrderBy(c => c, StringComparer.OrdinalIgnoreCase))
        {
            xml.BeginMessage();
            w.WriteStartElement("STOCKGROUP");
            w.WriteAttributeString("NAME", category);
            w.WriteAttributeString("RESERVEDNAME", "");
            w.WriteElementString("PARENT", "");
            Names(w, category);
            w.WriteEndElement();
            xml.EndMessage();
        }

        foreach (var i in emitted)
        {
            xml.BeginMessage();
            w.WriteStartElement("STOCKITEM");
            w.WriteAttributeString("NAME", i.Name);
            w.WriteAttributeString("RESERVEDNAME", "");
            w.WriteElementString("PARENT", i.Category != "" ? _groupNames[i.Category] : "");
            xml.Marked("GSTAPPLICABLE", "Applicable");
            w.WriteElementString("GSTTYPEOFSUPPLY", "Goods");
            w.WriteElementString("BASEUNITS", i.Unit);

            // o is only read when open is true, so a missing or all-zero opening writes no opening
            // elements.
            var open = _stockOpen.TryGetValue(i.Id, out var o) && (o.Qty != 0 || o.TaxableValue != 0);
            // Combined with the test below, an opening is written when openings are asked for or
            // when the item was not already held before the range. For example, with openings off,
            // an item in _stockBefore gets no opening and an item not in it does.
            bool PositionAtStart() => !openings && !_stockBefore.Contains(i.Id);
            if (open && (openings || PositionAtStart()))
            {
                StockOpening(w, o, i.Unit);
            }

            w.WriteStartElement("GSTDETAILS.LIST");
            w.WriteElementString("APPLICABLEFROM", GstFrom);

            if (prime)
            {
                w.WriteElementString("TAXABILITY", Taxability(i));
                w.WriteElementString("SRCOFGSTDETAILS", "Specify Details Here");
                NonGstGoods(w, i);
            }
            else
            {
                w.WriteElementString("CALCULATIONTYPE", "On Value");
                if (i.Hsn != "")
                {
                    w.WriteElementString("HSNCODE", i.Hsn);
                }

                w.WriteElementString("TAXABILITY", Taxability(i));
                NonGstGoods(w, i);
            }

            w.WriteStartElement("STATEWISEDETAILS.LIST");
            xml.Marked("STATENAME", "Any");
            if (prime)
            {
                PrimeRates(xml, i.TaxRate, i.CessRate);
            }
            else
            {
                // ERP 9 splits the rate evenly between central and state heads and gives the full
                // rate to integrated tax. For example, 18 gives 9, 9, 18, and 5 gives 2.5, 2.5, 5,
                // since "0.###" drops trailing zeros.
                foreach (var (head, r) in (ReadOnlySpan<(string, decimal)>)[
                    ("Central Tax", i.TaxRate / 2),
                    ("State Tax", i.TaxRate / 2),
                    ("Integrated Tax", i.TaxRate),
                    ("Cess", i.CessRate),
                ])
                {
                    w.WriteStartElement("RATEDETAILS.LIST");
                    w.WriteElementString("GSTRATEDUTYHEAD", head);
                    w.WriteElementString("GSTRATEVALUATIONTYPE", "Based on Value");
                    w.WriteElementString("GSTRATE", r.ToString("0.###", CultureInfo.InvariantCulture));
                    w.WriteEndElement();
                }
            }
            // The first close ends STATEWISEDETAILS and the second ends GSTDETAILS.
            w.WriteEndElement();
            w.WriteEndElement();

            if (prime && i.Hsn != "")
            {
                w.WriteStartElement("HSNDETAILS.LIST");
                w.WriteElementString("APPLICABLEFROM", GstFrom);
                w.WriteElementString("HSNCODE", i.Hsn);
                w.WriteElementString("SRCOFHSNDETAILS", "Specify Details Here");
                w.WriteEndElement();
            }

            // MRP is written rounded to money with two decimals and a per-unit suffix, such as
            // "120.00/" plus the unit. A zero or negative MRP is left out.
            if (i.Mrp > 0)
            {
                w.WriteStartElement("MRPDETAILS.LIST");
                w.WriteElementString("FROMDATE", GstFrom);
                w.WriteStartElement("MRPRATEDETAILS.LIST");
                xml.Marked("STATENAME", "Any");
                w.WriteElementString("MRPRATE", Rounding.Money(i.Mrp).ToString("0.00", CultureInfo.InvariantCulture) + "/" + i.Unit);
                w.WriteEndElement();
                w.WriteEndElement();
            }

            // TallyPrime also needs the opening inside a batch allocation, so the same quantity,
            // value and rate are written a second time under the fixed location and batch.
            if (prime && open && (openings || PositionAtStart()))
            {
                w.WriteStartElement("BATCHALLOCATIONS.LIST");
                w.WriteElementString("GODOWNNAME", MainLocation);
                w.WriteElementString("BATCHNAME", PrimaryBatch);
                StockOpening(w, o, i.Unit);
                w.WriteEndElement();
            }

            // Standard cost and sale prices are only written when positive, each as a one-entry
            // list dated at the start of the range.
            if (i.Cost > 0)
            {
                PriceList(w, "STANDARDCOSTLIST.LIST", i.Cost, i.Unit);
            }

            if (i.Sale > 0)
            {
                PriceList(w, "STANDARDPRICELIST.LIST", i.Sale, i.Unit);
            }

            Names(w, i.Name);
            w.WriteEndElement();
            xml.EndMessage();
        }

        foreach (var (name, parent) in _groupMasters)
        {
            xml.BeginMessage();
            w.WriteStartElement("GROUP");
            w.WriteAttributeString("NAME", name);
            w.WriteAttributeString("RESERVEDNAME", "");
            w.WriteElementString("PARENT", parent);
            Names(w, name);
            w.WriteEndElement();
            xml.EndMessage();
        }

        // Outside opening exports, the profit-brought-forward ledger is dropped unless a voucher
        // uses it; every other emitted ledger always passes this filter.
        foreach (var l in EmittedLedgers().Where(l => openings || l.InVouchers
            || !string.Equals(l.Name, profitBroughtForward, StringComparison.OrdinalIgnoreCase)))
        {
            xml.BeginMessage();
            w.WriteStartElement("LEDGER");
            w.WriteAttributeString("NAME", l.Name);
            w.WriteAttributeString("RESERVEDNAME", "");

            var p = l.Party;
            // The party address is split into one line per CR or LF, with blank lines removed and
            // each line trimmed. Ledgers without a party get an empty array.
            var addr = p is null ? [] : ExportText.Clean(p.Address).Split(['\r', '\n'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (p is not null && !prime)
            {
                Address(w, addr);
                w.WriteStartElement("MAILINGNAME.LIST");
                w.WriteAttributeString("TYPE", "String");
                w.WriteElementString("MAILINGNAME", ExportText.Clean(p.Name).Trim());
                w.WriteEndElement();
            }

            w.WriteElementString("PARENT", l.Group);
            if (l.TaxType != null)
            {
                w.WriteElementString("TAXTYPE", l.TaxType);
            }

            if (l.DutyHead != null)
            {
                w.WriteElementString("GSTDUTYHEAD", TallyBooks.DutyHead(l.DutyHead, _r.Version));
            }

            if (prime && l.CostOfStock)
            {
                w.WriteElementString("LEDADDLALLOCTYPE", "Appropriate by Value");
                w.WriteElementString("AFFECTSSTOCK", "Yes");
            }

            // These defaults apply to non-party ledgers and to parties whose state cannot be
            // resolved.
            var gstin = "";
            var place = _shopState;
            if (p is not null)
            {
                gstin = ExportText.Clean(p.Gstin).Trim().ToUpperInvariant();
                // The recorded state code wins. Without one, the first two characters of the GSTIN
                // are looked up, and an empty lookup result leaves the shop's own state in place.
                var state = TallyBooks.StateName(p.StateCode != "" ? p.StateCode : gstin.Length >= 2 ? gstin[..2] : "");
                if (state != "")
                {
                    place = state;
                }

                if (!prime)
                {
                    w.WriteElementString("COUNTRYNAME", "India");
                    w.WriteElementString("LEDSTATENAME", place);
                    w.WriteElementString("GSTREGISTRATIONTYPE", Registration(p, gstin, p.Kind == PartyKind.Customer));
                    if (gstin != "")
                    {
                        w.WriteElementString("PARTYGSTIN", gstin);
                    }
                }

                if (p.Phone != "")
                {
                    w.WriteElementString("LEDGERMOBILE", ExportText.Clean(p.Phone).Trim());
                }

                // Every party ledger is written with bill-wise tracking off.
                w.WriteElementString("ISBILLWISEON", "No");
            }

            // A ledger's opening balance follows the same rule as stock. It is written when
            // openings are asked for or when the ledger had no balance before the range, and a
            // zero balance is never written.
            if (openings || !l.HadBefore)
            {
                if (l.Opening != 0)
                {
                    w.WriteElementString("OPENINGBALANCE", Amount(l.Opening));
                }
            }

            Names(w, l.Name);
            // TallyPrime keeps registration, place of supply and GSTIN in a dated registration
            // list instead of flat elements.
            if (p is not null && prime)
            {
                w.WriteStartElement("LEDGSTREGDETAILS.LIST");
                w.WriteElementString("APPLICABLEFROM", GstFrom);
                w.WriteElementString("GSTREGISTRATIONTYPE", Registration(p, gstin, p.Kind == PartyKind.Customer));
                w.WriteElementString("PLACEOFSUPPLY", place);
                if (gstin != "")
                {
                    w.WriteElementString("GSTIN", gstin);
                }
                w.WriteEndElement();

                w.WriteStartElement("LEDMAILINGDETAILS.LIST");
                w.WriteElementString("APPLICABLEFROM", GstFrom);
                Address(w, addr);
                w.WriteElementString("MAILINGNAME", ExportText.Clean(p.Name).Trim());
                w.WriteElementString("STATE", place);
                w.WriteElementString("COUNTRY", "India");
                w.WriteEndElement();
            }

            w.WriteEndElement();
            xml.EndMessage();
        }

        // Voucher types come last, one per entry in _kinds.
        foreach (var kind in _kinds)
        {
            VoucherTypeMaster(xml, kind, prime);
        }
        xml.Finish();
    }

    /// <summary>
    /// The master name is the mapped voucher type, and its parent is the raw kind. This matches the
    /// VCHTYPE that WriteVoucher writes for the same kind.
    /// </summary>
    private static void VoucherTypeMaster(TallyXml x, string kind, bool prime)
    {
        var w = x.W;
        var name = TallyBooks.VoucherType(kind);
        x.BeginMessage();
        w.WriteStartElement("VOUCHERTYPE");
        w.WriteAttributeString("NAME", name);
        w.WriteAttributeString("RESERVEDNAME", "");
        w.WriteElementString("PARENT", kind);
        // Both layouts use manual numbering: ERP 9 as a flat element, TallyPrime inside a
        // "Default" number series that allows duplicate numbers.
        if (!prime)
        {
            w.WriteElementString("NUMBERINGMETHOD", "Manual");
        }
        w.WriteElementString("ISACTIVE", "Yes");
        Names(w, name);
        if (prime)
        {
            w.WriteStartElement("VOUCHERNUMBERSERIES.LIST");
            w.WriteElementString("NAME", "Default");
            w.WriteElementString("NUMBERINGMETHOD", "Manual");
            w.WriteElementString("PREVENTDUPLICATES", "No");
            w.WriteEndElement();
        }
        w.WriteEndElement();
        x.EndMessage();
    }

    // Writes the five duty heads of an item's rate. A zero cess is marked
    // "Not Applicable", and a zero rate is left out.
    private static void PrimeRates(TallyXml x, decimal taxRate, decimal cessRate)
    {
        var w = x.W;
        // For example, a tax rate of 5 with no cess writes CGST 2.5, SGST/UTGST 2.5 and IGST 5,
        // then Cess marked and without a rate. State Cess is always zero, so it is based on value
        // with no rate.
        foreach ((string head, decimal rate) in (ReadOnlySpan<(string, decimal)>)[
            ("CGST", taxRate / 2), ("SGST/UTGST", taxRate / 2), ("IGST", taxRate),
            ("Cess", cessRate), ("State Cess", 0)])
        {
            w.WriteStartElement("RATEDETAILS.LIST");
            w.WriteElementString("GSTRATEDUTYHEAD", head);
            if (head == "Cess" && rate == 0)
            {
                x.Marked("GSTRATEVALUATIONTYPE", "Not Applicable");
            }
            else
            {
                w.WriteElementString("GSTRATEVALUATIONTYPE", "Based on Value");
            }
            // This covers zero CGST, SGST and IGST as well as cess, so a nil-rated item writes
            // heads with no GSTRATE.
            if (rate != 0)
            {
                w.WriteElementString("GSTRATE", rate.ToString("0.###", CultureInfo.InvariantCulture));
            }
            w.WriteEndElement();
        }
    }

    /// <summary>
    /// Writes nothing when there are no lines, so a party with a blank address gets no empty
    /// ADDRESS.LIST.
    /// </summary>
    private static void Address(XmlWriter w, string[] lines)
    {
        if (lines.Length == 0)
        {
            return;
        }
        w.WriteStartElement("ADDRESS.LIST");
        w.WriteAttributeString("TYPE", "String");
        foreach (var l in lines)
        {
            w.WriteElementString("ADDRESS", l);
        }
        w.WriteEndElement();
    }

    /// <summary>
    /// The tuple's second component is the value, which for items is their taxable opening value.
    /// </summary>
    private static void StockOpening(XmlWriter w, (decimal Qty, decimal Value) open, string unit)
    {
        w.WriteElementString("OPENINGBALANCE", Qty(open.Qty, unit));
        w.WriteElementString("OPENINGVALUE", Amount(open.Value));
        // The rate is only derived for positive quantities, which avoids dividing by zero. For
        // example, 3 units worth 100 give 33.33 per unit, rounded away from zero at the midpoint.
        if (open.Qty > 0)
        {
            w.WriteElementString("OPENINGRATE", Math.Round(open.Value / open.Qty, 2, MidpointRounding.AwayFromZero)
                .ToString("0.00", CultureInfo.InvariantCulture) + "/" + unit);
        }
    }

    private void PriceList(XmlWriter w, string list, decimal rate, string unit)
    {
        w.WriteStartElement(list);
        w.WriteElementString("DATE", Date(_r.From));
        // At least two and at most four decimals are written: 12.5 becomes "12.50" and 12.34567
        // becomes "12.3457".
        w.WriteElementString("RATE", rate.ToString("0.00##", CultureInfo.InvariantCulture) + "/" + unit);
        w.WriteEndElement();
    }

    private static void NonGstGoods(XmlWriter w, ItemInfo i)
    {
        if (i.Supply == GstSupply.NonGst)
        {
            w.WriteElementString("ISNONGSTGOODS", "Yes");
        }
    }

    /// <summary>
    /// A taxable item with both tax and cess at zero counts as nil rated, and so does any supply
    /// kind not listed here.
    /// </summary>
    private static string Taxability(ItemInfo i) => i.Supply switch
    {
        GstSupply.Exempt => "Exempt",
        GstSupply.NonGst => "Non-GST",
        GstSupply.Taxable when i.TaxRate != 0 || i.CessRate != 0 => "Taxable",
        _ => "Nil Rated",
    };

    // With a GSTIN the party is regular unless it is on composition. Without
    // one, the recorded registration decides; failing that, a customer counts
    // as a consumer and a supplier as unregistered.
    private string Registration(PartyInfo? p, string gstin, bool customer)
    {
        // The GSTIN is trimmed again here, so a GSTIN made only of whitespace counts as absent.
        if (gstin.Trim() != "")
        {
            return p?.RegType == GstRegistration.Composition ? "Composition" : "Regular";
        }

        // ERP 9 takes a single combined value for every party without a GSTIN, so the recorded
        // registration and customer flag are ignored there.
        if (_r.Version == TallyVersion.TallyErp9)
        {
            return "Unregistered/Consumer";
        }

        return p?.RegType switch
        {
            GstRegistration.Unregistered => "Unregistered",
            GstRegistration.Consumer => "Consumer",
            _ => customer ? "Consumer" : "Unregistered",
        };
    }

    /// <summary>
    /// Wraps one name in the language list that every master above carries. The language id is
    /// written with its leading space as it stands.
    /// </summary>
    private static void Names(XmlWriter w, string name)
    {
        w.WriteStartElement("LANGUAGENAME.LIST");
        w.WriteStartElement("NAME.LIST");
        w.WriteAttributeString("TYPE", "String");
        w.WriteElementString("NAME", name);
        w.WriteEndElement();
        w.WriteElementString("LANGUAGEID", " 1033");
        w.WriteEndElement();
    }

    /// <summary>
    /// Formats a signed amount as an absolute value with a Dr or Cr suffix, returning "" for zero.
    /// For example, -250.5 gives "250.50 Cr".
    /// </summary>
    private static string DrCr(decimal dr) => dr == 0
        ? "" : $"{Math.Abs(dr).ToString("0.00", CultureInfo.InvariantCulture)} {(dr > 0 ? "Dr" : "Cr")}";
}
