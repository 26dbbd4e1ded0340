/*
 * Turns an already computed GSTR-1 return into indented JSON text for the portal's offline upload.
 * Write checks the GSTIN and the period first. It then streams the header and each non-empty
 * section through one Utf8JsonWriter into a memory buffer, and turns the bytes into a string only
 * after the writer is disposed. Sections come out in a fixed order, and a section with no entries
 * is left out entirely. Grouped sections keep the order in which each GSTIN or place of supply
 * first appears. Amounts and rates are formatted by Money and Rate and written as raw numbers
 * through Num, so this class, not the writer, decides their text. Items and Taxes share the rule
 * that inter-State rows carry IGST only and intra-State rows carry CGST and SGST only.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Prilarex.Data.Services;

/// <summary>
/// Writes the GSTR-1 file for the portal's <i>Offline Tools</i>. The GST arithmetic lives in
/// <c>Gstr1Return.Build</c>; this is layout only:
///
/// <list type="bullet">
///   <item><c>b2b</c>, <c>b2cl</c>, <c>b2cs</c>, <c>nil</c>, <c>cdnr</c>, <c>cdnur</c> and <c>doc_issue</c>;</item>
///   <item>and <c>hsn</c> split into <c>hsn_b2b</c> and <c>hsn_b2c</c>, with <c>uqc</c> in front of <c>qty</c>.</item>
/// </list>
///
/// <para>
/// The file starts <c>{"gstin": &lt;GSTIN&gt;, "fp": &lt;MMYYYY&gt;, "gt": 0, "cur_gt": 0, "version": &lt;schema&gt;,
/// "hash": "hash", …}</c>.
/// </para>
/// </summary>
public static class Gstr1Json
{
    /// <summary>The schema version written into the file.</summary>
    public const string Version = "GST3.2.4";

    /// <summary>The first period written with the split <c>hsn_b2b</c>/<c>hsn_b2c</c> layout.</summary>
    public static readonly DateOnly HsnSplitFrom = new(2025, 5, 1);

    /// <summary>The file's name: return type, period and GSTIN.</summary>
    public static string FileName(Gstr1Return r) => $"GSTR-1 {r.Fp} {r.Gstin}.json";

    /// <summary>
    /// Renders the return as the file the portal reads, written with <see cref="Utf8JsonWriter"/> and indented.
    /// </summary>
    /// <exception cref="PrilarexException">The shop has no (or a malformed) GSTIN, or the period is before <see cref="HsnSplitFrom"/>.</exception>
    public static string Write(Gstr1Return r)
    {
        // The empty-string test only chooses which message is shown; any GSTIN that
        // GstCommon.GstinValid rejects stops the method before anything is written.
        if (!GstCommon.GstinValid(r.Gstin))
            throw new PrilarexException(r.Gstin == ""
                ? "The shop has no GSTIN. Type it in Masters › Shop details & GST, then make the file again."
                : $"The shop's GSTIN {r.Gstin} is not valid. Correct it in Masters › Shop details & GST, then make the file again.");

        // Only periods whose From date is on or after HsnSplitFrom get through, because the hsn
        // section below always uses the split hsn_b2b/hsn_b2c layout.
        if (r.From < HsnSplitFrom)
            throw new PrilarexException("Melrotro Prilarex makes the GSTR-1 file in the layout used from May 2025. For an earlier period, ask your CA.");

        using var ms = new MemoryStream();
        // The inner using block disposes the writer at its closing brace, which flushes the
        // writer's buffered bytes into ms; ms is read only after that.
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteString("gstin", r.Gstin);
            w.WriteString("fp", r.Fp);
            // gt and cur_gt are always written as 0, and hash as the literal text hash; none of
            // them are taken from the return.
            w.WriteNumber("gt", 0);
            w.WriteNumber("cur_gt", 0);
            w.WriteString("version", Version);
            w.WriteString("hash", "hash");

            if (r.B2b.Count > 0)
            {
                w.WriteStartArray("b2b");
                // GroupBy keeps first-seen order, so one ctin object holds every invoice to that
                // buyer. For example, invoices to A, B, A give ctin A with two inv entries, then
                // ctin B with one.
                foreach (var g in r.B2b.GroupBy(i => i.Gstin))
                {
                    w.WriteStartObject();
                    w.WriteString("ctin", g.Key);
                    w.WriteStartArray("inv");
                    foreach (var inv in g)
                    {
                        w.WriteStartObject();
                        w.WriteString("inum", inv.Number);
                        w.WriteString("idt", Day(inv.Date));
                        Num(w, "val", Money(inv.Value));
                        w.WriteString("pos", inv.Pos);
                        w.WriteString("rchrg", "N");
                        w.WriteString("inv_typ", "R");
                        // Inter- or intra-State is decided per invoice from the shop's State and
                        // the invoice's place of supply, and that choice picks the tax heads
                        // written for its items.
                        Items(w, inv.Items, GstCommon.IsInterStatePlace(r.ShopState, inv.Pos));
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }

            if (r.B2cl.Count > 0)
            {
                w.WriteStartArray("b2cl");
                // B2CL invoices are grouped by place of supply, not by buyer. Their items are
                // always written as inter-State, so only IGST appears among the middle heads.
                foreach (var g in r.B2cl.GroupBy(i => i.Pos))
                {
                    w.WriteStartObject();
                    w.WriteString("pos", g.Key);
                    w.WriteStartArray("inv");
                    foreach (var inv in g)
                    {
                        w.WriteStartObject();
                        w.WriteString("inum", inv.Number);
                        w.WriteString("idt", Day(inv.Date));
                        Num(w, "val", Money(inv.Value));
                        Items(w, inv.Items, interState: true);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }

            if (r.B2cs.Count > 0)
            {
                w.WriteStartArray("b2cs");
                // Each B2CS entry becomes one flat object with no grouping. Its InterState flag
                // sets both sply_ty and which heads Taxes writes, and typ is always OE.
                foreach (var rate in r.B2cs)
                {
                    w.WriteStartObject();
                    w.WriteString("sply_ty", rate.InterState ? "INTER" : "INTRA");
                    w.WriteString("pos", rate.Pos);
                    w.WriteString("typ", "OE");
                    Num(w, "rt", Rate(rate.Rate));
                    Taxes(w, rate.Amounts, rate.InterState);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }

            if (r.Nil.Count > 0)
            {
                // Unlike the array sections, nil is an object that wraps an inv array of
                // per-supply-type rows.
                w.WriteStartObject("nil");
                w.WriteStartArray("inv");
                foreach (var n in r.Nil)
                {
                    w.WriteStartObject();
                    w.WriteString("sply_ty", n.SupplyType);
                    Num(w, "expt_amt", Money(n.Exempted));
                    Num(w, "nil_amt", Money(n.NilRated));
                    Num(w, "ngsup_amt", Money(n.NonGst));
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }

            if (r.Cdnr.Count > 0)
            {
                w.WriteStartArray("cdnr");
                foreach (var g in r.Cdnr.GroupBy(i => i.Gstin))
                {
                    w.WriteStartObject();
                    w.WriteString("ctin", g.Key);
                    w.WriteStartArray("nt");
                    foreach (var nt in g)
                    {
                        w.WriteStartObject();
                        // Every note here is written as a credit note with reverse charge N and
                        // invoice type R. As with b2b, the tax heads follow the shop's State
                        // against the note's place of supply.
                        w.WriteString("ntty", "C");
                        w.WriteString("nt_num", nt.Number);
                        w.WriteString("nt_dt", Day(nt.Date));
                        Num(w, "val", Money(nt.Value));
                        w.WriteString("pos", nt.Pos);
                        w.WriteString("rchrg", "N");
                        w.WriteString("inv_typ", "R");
                        Items(w, nt.Items, GstCommon.IsInterStatePlace(r.ShopState, nt.Pos));
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }

            if (r.Cdnur.Count > 0)
            {
                w.WriteStartArray("cdnur");
                foreach (var nt in r.Cdnur)
                {
                    w.WriteStartObject();
                    // Unregistered notes are all typed B2CL and written as inter-State, one object
                    // per note, without grouping.
                    w.WriteString("typ", "B2CL");
                    w.WriteString("ntty", "C");
                    w.WriteString("nt_num", nt.Number);
                    w.WriteString("nt_dt", Day(nt.Date));
                    Num(w, "val", Money(nt.Value));
                    w.WriteString("pos", nt.Pos);
                    Items(w, nt.Items, interState: true);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }

            if (r.Hsn.Count > 0)
            {
                w.WriteStartObject("hsn");
                // Both sub-arrays are filtered from the same r.Hsn list by the B2b flag and
                // written in this order. A side with no rows is skipped, but the hsn object itself
                // is still written whenever r.Hsn is non-empty.
                foreach (var (name, b2b) in new[] { ("hsn_b2b", true), ("hsn_b2c", false) })
                {
                    var rows = r.Hsn.Where(h => h.B2b == b2b).ToList();
                    if (rows.Count == 0) continue;

                    w.WriteStartArray(name);
                    int n = 0;
                    foreach (var h in rows)
                    {
                        w.WriteStartObject();
                        // n restarts at 1 for each sub-array, so hsn_b2b and hsn_b2c are numbered
                        // independently.
                        w.WriteNumber("num", ++n);
                        w.WriteString("hsn_sc", h.Hsn);
                        w.WriteString("uqc", h.Uqc);
                        // Quantity goes through Money, so it always has two decimals: 3 becomes
                        // 3.00 and 2.345 becomes 2.35.
                        Num(w, "qty", Money(h.Qty));
                        Num(w, "rt", Rate(h.Rate));
                        Num(w, "txval", Money(h.Amounts.Taxable));
                        // Unlike Taxes, HSN rows carry all four tax heads whether the supply is
                        // inter- or intra-State.
                        Num(w, "iamt", Money(h.Amounts.Igst));
                        Num(w, "camt", Money(h.Amounts.Cgst));
                        Num(w, "samt", Money(h.Amounts.Sgst));
                        Num(w, "csamt", Money(h.Amounts.Cess));
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                }
                w.WriteEndObject();
            }

            if (r.Docs.Count > 0)
            {
                w.WriteStartObject("doc_issue");
                w.WriteStartArray("doc_det");
                // Document series are grouped by Nature, which becomes doc_num; inside each group
                // num counts again from 1.
                foreach (var g in r.Docs.GroupBy(x => x.Nature))
                {
                    w.WriteStartObject();
                    w.WriteNumber("doc_num", g.Key);
                    w.WriteStartArray("docs");
                    int num = 0;
                    foreach (var d in g)
                    {
                        w.WriteStartObject();
                        w.WriteNumber("num", ++num);
                        w.WriteString("from", d.From);
                        w.WriteString("to", d.To);
                        // Total, Cancelled and NetIssued are copied as they are; none of them is
                        // worked out here from the others.
                        w.WriteNumber("totnum", d.Total);
                        w.WriteNumber("cancel", d.Cancelled);
                        w.WriteNumber("net_issue", d.NetIssued);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }

            w.WriteEndObject();
        }

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// An invoice's items. For an inter-State supply only the IGST is reported.
    /// </summary>
    private static void Items(Utf8JsonWriter w, IReadOnlyList<Gstr1Item> items, bool interState)
    {
        // Item numbers count from 1 within each invoice or note and restart on every call.
        w.WriteStartArray("itms");
        int num = 0;
        foreach (var it in items)
        {
            w.WriteStartObject();
            w.WriteNumber("num", ++num);
            // Each item puts its rate and tax under itm_det inside the numbered object, so two
            // WriteEndObject calls are needed to close it.
            w.WriteStartObject("itm_det");
            Num(w, "rt", Rate(it.Rate));
            Taxes(w, it.Amounts, interState);
            w.WriteEndObject();
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>One rate's tax. An inter-State return carries IGST and nothing else, intra-State CGST and SGST and nothing else.</summary>
    private static void Taxes(Utf8JsonWriter w, Gstr1Amounts a, bool interState)
    {
        // txval and csamt are written on both paths; only the middle heads differ. For example,
        // taxable 1000 at 18% intra-State writes camt and samt, and any Igst value on the amounts
        // is not written.
        Num(w, "txval", Money(a.Taxable));
        if (interState)
            Num(w, "iamt", Money(a.Igst));
        else
        {
            Num(w, "camt", Money(a.Cgst));
            Num(w, "samt", Money(a.Sgst));
        }
        Num(w, "csamt", Money(a.Cess));
    }

    /// <summary>
    /// A <b>raw</b> number: the already formatted string is written through verbatim.
    /// </summary>
    private static void Num(Utf8JsonWriter w, string name, string raw)
    {
        w.WritePropertyName(name);
        // With skipInputValidation false, the writer checks that raw is a single valid JSON value
        // and throws if it is not, instead of copying malformed text into the file.
        w.WriteRawValue(raw, skipInputValidation: false);
    }

    /// <summary>An amount with <b>two</b> decimals, rounding away from zero.</summary>
    internal static string Money(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero)
        .ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>A rate without trailing zeros: <c>"5"</c>, never <c>"5.0"</c>.</summary>
    internal static string Rate(decimal rate) => rate.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>dd-mm-yyyy.</summary>
    private static string Day(DateOnly d) => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
}
