using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>GSTR-2 and the GSTR-2B match, and the return preparation: GSTR-3B and the Composition quarterly return CMP-08.
/// Prilarex prepares these from the saved lines; it never files them, and the files are a draft to check with a CA.</summary>
public class Gstr3bService : ServiceBase
{
    public Gstr3bService(DbFactory dbs, IClock clock) : base(dbs, clock)
    {
    }

    /// <summary>GSTR-2, the purchase register of the period, in the order and with the tax split Table 4 wants. Managers
    /// can look at it: it is Prilarex's records in the form the portal asks for.</summary>
    public virtual async Task<Gstr2Register> PurchaseRegisterAsync(Session s, DateOnly from, DateOnly to)
    {
        RequireRole(s, UserRole.Manager, "GSTR-2");
        var problem = GstCommon.PeriodProblem(from, to);
        if (problem != null) throw new PrilarexException(problem, "Date");
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);
        var docs = await PostedAsync(db, from, to, DocType.Purchase, DocType.PurchaseReturn);
        return Gstr2Register.Build(store, docs, from, to);
    }

    /// <summary>What is in the 2B file, what is in Prilarex's purchase register for the period, and what differs: the basis
    /// for the input tax credit.</summary>
    /// <param name="file">The file once read in: JSON from the portal or the offline utility, or Excel.</param>
    public virtual async Task<Gstr2bMatch> Match2bAsync(Session s, Gstr2bFile file)
    {
        RequireRole(s, UserRole.Manager, "GSTR-2B match");
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);
        // Both GSTINs are trimmed and upper-cased before comparing, so spacing or letter case in
        // the shop master or the file never causes a mismatch.
        var own = store.Gstin.Trim().ToUpperInvariant();
        // An empty shop GSTIN is rejected here, before the file's GSTIN is compared with it.
        if (own == "") throw new PrilarexException("Enter the shop's GSTIN in Masters › Shop details & GST first: the GSTR-2B is matched against it.");
        if (file.Gstin.Trim().ToUpperInvariant() != own)
            throw new PrilarexException($"{file.FileName} is the GSTR-2B of GSTIN {file.Gstin}, not of this shop ({own}). Download this shop's GSTR-2B from the GST portal.", "File");
        // The purchases are read from a year before the file's period to two months after it, so a bill entered
        // late or dated outside the period is still found.
        var (from, to) = file.Dates();
        // For a file covering days 1 to 30 of one month, this reads from day 1 of that month a
        // year earlier to day 30 two months later. The matcher is still given the file's own dates
        // to tell the period apart.
        var period = await PostedAsync(db, from.AddYears(-1), to.AddMonths(2), DocType.Purchase, DocType.PurchaseReturn);
        return Gstr2bMatcher.Match(file, period, from, to);
    }

    /// <summary>Prepares GSTR-3B for the period: each row's taxable value and CGST/SGST/IGST/cess, built from the saved
    /// document lines exactly as saved, nothing recomputed. Totals, not bills: built from the register, not filed from here.</summary>
    public virtual async Task<Gstr3bReturn> Gstr3bAsync(Session s, DateOnly from, DateOnly to)
    {
        RequireRole(s, UserRole.Manager, "GSTR-3B");
        var problem = GstCommon.PeriodProblem(from, to);
        if (problem != null) throw new PrilarexException(problem, "Date");
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);
        var shopState = ShopState(store);
        var docs = await PostedAsync(db, from, to, DocType.Sale, DocType.SaleReturn, DocType.Purchase, DocType.PurchaseReturn);
        // The parties of the documents are loaded once and handed to the place-of-supply rules with each sale.
        var partyIds = docs.Where(d => d.PartyId.HasValue).Select(d => d.PartyId!.Value).Distinct().ToList();
        var parties = await db.Parties.AsNoTracking().Where(p => partyIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        var outward = Gstr3bAmounts.Zero;
        var nilExempt = Gstr3bAmounts.Zero;
        var purchaseInward = Gstr3bAmounts.Zero;
        var purchaseReturnInward = Gstr3bAmounts.Zero;
        // Ordinal ordering keeps the 3.2 rows in a stable order by place-of-supply code in both
        // the table and the JSON.
        var unreg = new SortedDictionary<string, (decimal Taxable, decimal Igst)>(StringComparer.Ordinal);
        var problems = new List<string>();
        decimal exemptInter = 0, exemptIntra = 0, nonGst = 0;
        int bills = 0, creditNotes = 0, purchaseBills = 0, purchaseReturns = 0;
        // noGstin counts documents, while nonGst below totals their tax. A document with an
        // invalid GSTIN is counted both as a credit bill and in badGstin.
        int otherRegime = 0; int noGstin = 0; int badGstin = 0;
        foreach (var d in docs)
        {
            // Documents made under another regime carry no GST: they are only counted.
            if (d.Regime != TaxRegime.Regular) { otherRegime++; continue; }
            // Bills and purchase bills add and returns subtract on the sales side. On the purchase
            // side, returns are kept positive in their own total and subtracted only when shown.
            var sign = d.Type is DocType.Sale or DocType.Purchase ? 1 : -1;
            if (d.Type is DocType.Sale or DocType.SaleReturn)
            {
                if (d.Type == DocType.Sale) bills++; else creditNotes++;
                var party = d.PartyId is { } pid ? parties.GetValueOrDefault(pid) : null;
                var pos = GstCommon.PlaceOfSupply(shopState, d, party);
                // Only inter-state sales to unregistered buyers are split by state for 3.2. For
                // every other sale, splitAt stays null and the lines go only to 3.1.
                var interUnreg = !GstCommon.IsRegistered(d) && GstCommon.IsInterState(shopState, d);
                // The sale is still added to the totals; the unknown state is only reported as a
                // note.
                if (interUnreg && !GstCommon.IsKnown(pos)) problems.Add(GstCommon.UnknownStateProblem(shopState, d, party));
                var splitAt = interUnreg ? pos : null;
                foreach (var l in d.Lines)
                {
                    // Signed turns a credit note line into negative amounts, so a credit note of
                    // 100 against a bill of 300 leaves 200.
                    var signed = Signed(Gstr3bAmounts.Of(l), sign);
                    // A nil rated or exempt line gives only its taxable value to 3.1(c); any tax
                    // on it is dropped.
                    if (!GstCommon.Charged(l)) { nilExempt += new Gstr3bAmounts(signed.Taxable); continue; }
                    outward += signed;
                    if (splitAt != null)
                    {
                        var cur = unreg.GetValueOrDefault(splitAt);
                        unreg[splitAt] = (cur.Taxable + signed.Taxable, cur.Igst + signed.Igst);
                    }
                }
            }
            else
            {
                // Only a blank supplier GSTIN counts as "no credit". A GSTIN that is filled in but
                // invalid still gives credit and is only flagged.
                var cred = d.PartyGstin.Trim() != "";
                // Exempt inward lines are split into inter-state and intra-state for Table 5.
                var inter = GstCommon.IsInterState(shopState, d);
                if (!cred) noGstin++;
                else if (d.Type == DocType.Purchase) purchaseBills++;
                else purchaseReturns++;
                if (cred && !GstCommon.GstinValid(d.PartyGstin)) badGstin++;
                foreach (var l in d.Lines)
                {
                    if (!GstCommon.Charged(l))
                    {
                        // Nil rated or exempt inward supplies (Table 5); a purchase return takes them back.
                        if (inter) exemptInter = Gstr3bAmounts.Z(exemptInter + sign * l.Taxable);
                        else exemptIntra = Gstr3bAmounts.Z(exemptIntra + sign * l.Taxable);
                        continue;
                    }
                    if (!cred)
                    {
                        // No supplier GSTIN, so no input tax credit: the tax is only totalled for the note below.
                        nonGst += sign * (l.Igst + l.Cgst + l.Sgst + l.Cess);
                        continue;
                    }
                    // Purchase returns are added positive to their own total. Table and the portal
                    // figures subtract them from the purchases, so a sign applied here too would
                    // double the reduction.
                    if (sign > 0) purchaseInward += Gstr3bAmounts.Of(l);
                    else purchaseReturnInward += Gstr3bAmounts.Of(l);
                }
            }
        }
        var r = new Gstr3bReturn
        {
            Gstin = store.Gstin, ShopState = shopState, Regime = store.Regime, From = from, To = to,
            Outward = outward, NilExempt = nilExempt,
            InterStateUnregistered = unreg.Select(kv => new Gstr3bStateRow(kv.Key, kv.Value.Taxable, kv.Value.Igst)).ToList(),
            ItcPurchases = purchaseInward, ItcReturns = purchaseReturnInward,
            ExemptInwardInter = exemptInter, ExemptInwardIntra = exemptIntra,
            Bills = bills, CreditNotes = creditNotes, PurchaseBills = purchaseBills, PurchaseReturns = purchaseReturns,
        };
        // The return is still built for a shop that is not Regular; it only gets this note.
        if (store.Regime != TaxRegime.Regular) r.Notes.Add($"This shop is set up as {store.Regime} in Masters › Shop details & GST. GSTR-3B is filed under Regular GST registration; " +
            "a Composition shop files CMP-08 every quarter and GSTR-4 every year.");
        if (otherRegime > 0) r.Notes.Add($"{otherRegime} document(s) of the period were made while the shop was not under Regular GST registration (no GST on them): left out.");
        r.Notes.AddRange(problems);
        if (noGstin > 0) r.Notes.Add($"{noGstin} purchase document(s) have no supplier GSTIN: no input tax credit on them (₹{Inv.Inr(nonGst)} of GST left out of Table 4).");
        if (badGstin > 0) r.Notes.Add($"{badGstin} purchase document(s) carry a supplier GSTIN that is not a valid GSTIN: they cannot be in your GSTR-2B. Correct it in Masters › Suppliers.");
        // The check runs on the signed outward total, which goes below zero only when credit notes
        // exceed the bills for that tax head.
        if (outward.Igst < 0 || outward.Cgst < 0 || outward.Sgst < 0 || outward.Cess < 0)
            r.Notes.Add("Credit notes are more than the bills of the period for some tax: the GST portal carries such a negative amount forward to the next period.");
        r.Notes.Add("Input tax credit (Table 4) is as entered in Prilarex. Since 1 Jan 2022 ITC can be taken only for bills in your GSTR-2B (CGST Act s.16(2)(aa)): check them in GST › GSTR-2 (purchases & 2B match).");
        r.Notes.Add("Prilarex records no reverse charge, import, export, SEZ or e-commerce supplies: 3.1(b), 3.1(d), 3.1.1 and 4A(1) to 4A(4) are 0. Add any (for example rent paid to an unregistered landlord, or goods transport) with your CA.");
        r.Notes.Add("4B (ITC reversed) is 0: Prilarex does not work out reversals, for example a supplier not paid within 180 days (CGST Rule 37). Ask your CA.");
        r.Notes.Add("Items saved at 0% GST are shown as nil rated or exempt (3.1(c) and Table 5): Prilarex does not tell exempt goods from non-GST goods (3.1(e)).");
        return r;
    }

    /// <summary>
    /// Subtracting from Zero goes through the operator, so each negated head is passed through Z.
    /// </summary>
    private static Gstr3bAmounts Signed(Gstr3bAmounts a, int sign) => sign < 0 ? Gstr3bAmounts.Zero - a : a;

    /// <summary>
    /// The posted documents of the given types dated in the range, with their lines, in the order
    /// they were made; cancelled ones are in no return.
    /// </summary>
    private static Task<List<Document>> PostedAsync(PrilarexDb db, DateOnly from, DateOnly to, params DocType[] types) =>
        db.Documents.AsNoTracking().Include(d => d.Lines)
            .Where(d => types.Contains(d.Type) && d.Status == DocStatus.Posted && d.BusinessDate >= from && d.BusinessDate <= to)
            .OrderBy(d => d.BusinessDate).ThenBy(d => d.PostedAt)
            .ToListAsync();

    /// <summary>The shop's state code: the one set on the shop, else the first two characters of its GSTIN.</summary>
    internal static string ShopState(Store store) => store.StateCode != "" ? store.StateCode
        : store.Gstin.Length >= 2 ? store.Gstin[..2] : "";

    /// <summary>GSTR-3B as a table for the screen and the PDF, in the order and with the columns of the GST portal's form.</summary>
    public static ReportTable Table(Gstr3bReturn r)
    {
        // The title leaves out the GSTIN part when the shop has none, rather than showing an empty
        // GSTIN.
        var t = new ReportTable
        {
            Title = "GSTR-3B " + GstCommon.PeriodName(r.From, r.To) + (r.Gstin == "" ? "" : " · GSTIN " + r.Gstin),
            Columns = [new ReportColumn("Table"), new ReportColumn("Details"),
                new ReportColumn("Taxable value", ColKind.Money), new ReportColumn("IGST", ColKind.Money), new ReportColumn("CGST", ColKind.Money),
                new ReportColumn("SGST", ColKind.Money), new ReportColumn("Cess", ColKind.Money)],
            Basis = "Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it. Built from the saved lines of the period's bills, credit notes, purchase bills and purchase returns; cancelled documents left out.",
        };
        // All fills every column; Tax leaves the taxable value empty; Value fills only the taxable
        // value. This matches which columns each portal row has.
        void All(string table, string what, Gstr3bAmounts a)
            => t.Rows.Add(new ReportRow([table, what, a.Taxable, a.Igst, a.Cgst, a.Sgst, a.Cess]));
        void Tax(string table, string what, Gstr3bAmounts a)
            => t.Rows.Add(new ReportRow([table, what, null, a.Igst, a.Cgst, a.Sgst, a.Cess]));
        void Value(string table, string what, decimal v)
            => t.Rows.Add(new ReportRow([table, what, v, null, null, null, null]));
        All("3.1(a)", "Outward taxable supplies (other than zero rated, nil rated and exempted)", r.Outward);
        // Zero-rated supplies carry only IGST and cess, so the CGST and SGST cells are left empty.
        t.Rows.Add(new ReportRow(["3.1(b)", "Outward taxable supplies (zero rated)",
            r.ZeroRated.Taxable, r.ZeroRated.Igst, null, null, r.ZeroRated.Cess]));
        Value("3.1(c)", "Other outward supplies (nil rated, exempted)", r.NilExempt.Taxable);
        All("3.1(d)", "Inward supplies (liable to reverse charge)", r.ReverseCharge);
        Value("3.1(e)", "Non-GST outward supplies", r.NonGst.Taxable);
        All("3.1.1(i)", "Supplies on which an e-commerce operator pays tax u/s 9(5)", Gstr3bAmounts.Zero);
        Value("3.1.1(ii)", "Supplies through an e-commerce operator, who pays tax u/s 9(5)", 0m);
        // A "none" row keeps 3.2 visible in the table when there are no unregistered inter-state
        // sales.
        if (r.InterStateUnregistered.Count == 0)
            Value("3.2", "Inter-state supplies to unregistered persons: none", 0m);
        foreach (var st in r.InterStateUnregistered)
            t.Rows.Add(new ReportRow(["3.2", "Inter-state supplies to unregistered persons: " + GstCommon.StateLabel(st.Pos),
                st.Taxable, st.Igst, null, null, null]));
        Value("3.2", "Inter-state supplies to composition taxable persons", r.InterStateComposition.Sum(x => x.Taxable));
        Value("3.2", "Inter-state supplies to UIN holders", r.InterStateUin.Sum(x => x.Taxable));
        Tax("4A(1)", "Import of goods", Gstr3bAmounts.Zero);
        Tax("4A(2)", "Import of services", Gstr3bAmounts.Zero);
        Tax("4A(3)", "Inward supplies liable to reverse charge (other than 1 & 2 above)", Gstr3bAmounts.Zero);
        Tax("4A(4)", "Inward supplies from ISD", Gstr3bAmounts.Zero);
        Tax("4A(5)", "All other ITC", r.ItcAllOther);
        // These two rows break down 4A(5) and have no table number of their own. Returns are shown
        // negated, as a reduction.
        Tax("", $"   of which: {r.PurchaseBills} purchase bill(s) from registered suppliers", r.ItcPurchases);
        Tax("", $"   less: {r.PurchaseReturns} purchase return(s) to registered suppliers", Gstr3bAmounts.Zero - r.ItcReturns);
        Tax("4B(1)", "ITC reversed: as per rules 38, 42 & 43 of CGST Rules and section 17(5)", r.ItcReversedRules);
        Tax("4B(2)", "ITC reversed: others", r.ItcReversedOthers);
        Tax("4C", "Net ITC available (A) − (B)", r.ItcNet);
        Tax("4D(1)", "ITC reclaimed which was reversed under Table 4(B)(2) in an earlier period", Gstr3bAmounts.Zero);
        Tax("4D(2)", "Ineligible ITC under section 16(4) and ITC restricted due to PoS rules", Gstr3bAmounts.Zero);
        Value("5", "Exempt, nil rated and composition supplies received: inter-state", r.ExemptInwardInter);
        Value("5", "Exempt, nil rated and composition supplies received: intra-state", r.ExemptInwardIntra);
        Value("5", "Non-GST supplies received: inter-state", r.NonGstInwardInter);
        Value("5", "Non-GST supplies received: intra-state", r.NonGstInwardIntra);
        var setOff = r.SetOff;
        Tax("6.1", "Tax payable (other than reverse charge)", setOff.Payable);
        Tax("6.1", "   paid with IGST credit", setOff.FromIgst);
        Tax("6.1", "   paid with CGST credit", setOff.FromCgst);
        Tax("6.1", "   paid with SGST credit", setOff.FromSgst);
        Tax("6.1", "   paid with cess credit", setOff.FromCess);
        Tax("6.1", "Tax to pay in cash", setOff.Cash);
        Tax("6.1", "ITC left to carry forward", setOff.CarryForward);
        // The closing reminder repeats the Basis text as the last row, so it also appears at the
        // end of the printed table.
        t.Rows.Add(new ReportRow(["", "Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it.", null, null, null, null, null]));
        return t;
    }

    /// <summary>GSTR-3B in the JSON format of the GST portal's GSTR-3B upload, built from the same totals as the table.</summary>
    public static string ToPortalJson(Gstr3bReturn r)
    {
        // The writer must be disposed, which flushes it, before the stream is read. That is why it
        // sits in its own using block ending before ms.ToArray().
        using var ms = new MemoryStream();
        // Indentation with a fixed "\n" gives the same file on every platform.
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true, NewLine = "\n" }))
        {
            w.WriteStartObject();
            w.WriteString("gstin", r.Gstin);
            w.WriteString("ret_period", r.ReturnPeriod);
            w.WriteStartObject("sup_details");
            Full(w, "osup_det", r.Outward);
            w.WriteStartObject("osup_zero");
            Num(w, "txval", r.ZeroRated.Taxable);
            Num(w, "iamt", r.ZeroRated.Igst);
            Num(w, "csamt", r.ZeroRated.Cess);
            w.WriteEndObject();
            w.WriteStartObject("osup_nil_exmp");
            Num(w, "txval", r.NilExempt.Taxable);
            w.WriteEndObject();
            // 3.1(d): inward supplies liable to reverse charge.
            Full(w, "isup_rev", r.ReverseCharge);
            // 3.1(e): non-GST outward supplies.
            w.WriteStartObject("osup_nongst");
            Num(w, "txval", r.NonGst.Taxable);
            w.WriteEndObject();
            // This closes sup_details, the 3.1 block. The 3.1.1 block that follows is a sibling of
            // it, not inside it.
            w.WriteEndObject();
            // 3.1.1: supplies on which an e-commerce operator pays tax, and supplies made through one; always zero here.
            w.WriteStartObject("eco_dtls");
            Full(w, "eco_sup", Gstr3bAmounts.Zero);
            w.WriteStartObject("eco_reg_sup");
            Num(w, "txval", 0m);
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteStartObject("inter_sup");
            States(w, "unreg_details", r.InterStateUnregistered);
            States(w, "comp_details", r.InterStateComposition);
            States(w, "uin_details", r.InterStateUin);
            w.WriteEndObject();
            w.WriteStartObject("itc_elg");
            // The five itc_avl entries are always written, in the order 4A(1) to 4A(5), with the
            // first four at zero.
            w.WriteStartArray("itc_avl");
            Typed(w, "IMPG", Gstr3bAmounts.Zero);
            Typed(w, "IMPS", Gstr3bAmounts.Zero);
            Typed(w, "ISRC", Gstr3bAmounts.Zero);
            Typed(w, "ISD", Gstr3bAmounts.Zero);
            Typed(w, "OTH", r.ItcAllOther);
            w.WriteEndArray();
            w.WriteStartArray("itc_rev");
            Typed(w, "RUL", r.ItcReversedRules);
            Typed(w, "OTH", r.ItcReversedOthers);
            w.WriteEndArray();
            w.WriteStartObject("itc_net");
            Heads(w, r.ItcNet);
            w.WriteEndObject();
            w.WriteStartArray("itc_inelg");
            Typed(w, "RUL", Gstr3bAmounts.Zero);
            Typed(w, "OTH", Gstr3bAmounts.Zero);
            w.WriteEndArray();
            w.WriteEndObject();
            // Table 5: exempt and nil rated inward supplies, and non-GST inward supplies.
            w.WriteStartObject("inward_sup");
            w.WriteStartArray("isup_details");
            // Table 5 always has both a GST entry and a NONGST entry, even when they are zero.
            w.WriteStartObject();
            w.WriteString("ty", "GST");
            Num(w, "inter", r.ExemptInwardInter);
            Num(w, "intra", r.ExemptInwardIntra);
            w.WriteEndObject();
            w.WriteStartObject();
            w.WriteString("ty", "NONGST");
            Num(w, "inter", r.NonGstInwardInter);
            Num(w, "intra", r.NonGstInwardIntra);
            w.WriteEndObject();
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>The file name for the JSON: return period, GSTIN and a reminder to check it with a CA.</summary>
    public static string JsonFileName(Gstr3bReturn r) =>
        $"GSTR-3B {r.ReturnPeriod} {(r.Gstin == "" ? "no GSTIN" : r.Gstin)} - check with your CA before filing.json";

    /// <summary>
    /// The amount is written as raw text so it always has two decimals, for example 1234.5 becomes
    /// 1234.50. A number written as a value could drop the trailing zero.
    /// </summary>
    private static void Num(Utf8JsonWriter w, string name, decimal v)
    {
        w.WritePropertyName(name);
        // Rounding comes before Z, so a value that rounds to zero is written as 0.00 and never as
        // a signed zero. Passing false keeps the writer's check that the text is valid JSON.
        w.WriteRawValue(Gstr3bAmounts.Z(Rounding.Money(v)).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), false);
    }

    /// <summary>
    /// The heads are always written in the order IGST, CGST, SGST, cess.
    /// </summary>
    private static void Heads(Utf8JsonWriter w, Gstr3bAmounts a)
    {
        Num(w, "iamt", a.Igst);
        Num(w, "camt", a.Cgst);
        Num(w, "samt", a.Sgst);
        Num(w, "csamt", a.Cess);
    }

    private static void Full(Utf8JsonWriter w, string name, Gstr3bAmounts a)
    {
        w.WriteStartObject(name);
        Num(w, "txval", a.Taxable);
        Heads(w, a);
        w.WriteEndObject();
    }

    private static void Typed(Utf8JsonWriter w, string type, Gstr3bAmounts a)
    {
        w.WriteStartObject();
        w.WriteString("ty", type);
        Heads(w, a);
        w.WriteEndObject();
    }

    private static void States(Utf8JsonWriter w, string name, IEnumerable<Gstr3bStateRow> rows)
    {
        w.WriteStartArray(name);
        foreach (var r in rows)
        {
            w.WriteStartObject();
            // The state code is written exactly as stored in the row.
            w.WriteString("pos", r.Pos);
            Num(w, "txval", r.Taxable);
            Num(w, "iamt", r.Igst);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }
}

/// <summary>The amounts of one GSTR-3B table: taxable value and integrated, central, state and cess tax.</summary>
public sealed record Gstr3bAmounts(decimal Taxable = 0m, decimal Igst = 0m, decimal Cgst = 0m, decimal Sgst = 0m, decimal Cess = 0m)
{
    /// <summary>
    /// Zero is the starting point for every running total and the base for negation.
    /// </summary>
    public static readonly Gstr3bAmounts Zero = new(0m, 0m, 0m, 0m, 0m);

    public static Gstr3bAmounts Of(DocumentLine l) => new(l.Taxable, l.Igst, l.Cgst, l.Sgst, l.Cess);

    public decimal Tax => Igst + Cgst + Sgst + Cess;

    /// <summary>
    /// Both operators pass each head through Z, so chained sums and differences never keep a signed
    /// or scaled zero.
    /// </summary>
    public static Gstr3bAmounts operator +(Gstr3bAmounts a, Gstr3bAmounts b) => new(
        Z(a.Taxable + b.Taxable), Z(a.Igst + b.Igst), Z(a.Cgst + b.Cgst), Z(a.Sgst + b.Sgst), Z(a.Cess + b.Cess));

    public static Gstr3bAmounts operator -(Gstr3bAmounts a, Gstr3bAmounts b) => new(
        Z(a.Taxable - b.Taxable), Z(a.Igst - b.Igst), Z(a.Cgst - b.Cgst), Z(a.Sgst - b.Sgst), Z(a.Cess - b.Cess));

    /// <summary>
    /// Decimal zero can carry a sign or a scale; 0m has neither, so it compares, prints and
    /// serializes as a plain zero.
    /// </summary>
    internal static decimal Z(decimal v) => v == 0m ? 0m : v;
}
