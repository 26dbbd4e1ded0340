using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// The receipt: paper layouts (thermal 58/80mm &amp; A4), plain text for
/// WhatsApp, and the printer's copies — all built from the document as posted.
/// </summary>
public partial class ReceiptService(DbFactory dbs)
{
    /// The software line — stands in for the QR line in plain text.
    public const string SoftwareLine = "Billing software: Melrotro Prilarex";

    /// MRP saving of one line set — Σ(money-rounded MRP × qty − selling) over
    /// the positive-MRP lines, never below zero. Pure.
    public static decimal MrpSaving(System.Collections.Generic.IEnumerable<(decimal Mrp, decimal Qty, decimal Selling)> lines) =>
        Math.Max(0m, lines.Where(l => l.Mrp > 0).Sum(l => Rounding.Money(l.Mrp * l.Qty) - l.Selling));

    /// Catalog-MRP total of the same lines: positive-MRP lines at Mrp × qty
    /// (money-rounded), MRP-less lines at their selling total.
    public static decimal TotalMrp(System.Collections.Generic.IEnumerable<(decimal Mrp, decimal Qty, decimal Selling)> lines) =>
        lines.Sum(l => l.Mrp > 0 ? Rounding.Money(l.Mrp * l.Qty) : l.Selling);

    /// Print width (monospace columns) per paper size; 58mm = 32, A4 = 96,
    /// anything else 48.
    public static int Columns(string format) => format switch
    {
        "58mm" => 32,
        "A4" => 96,
        _ => 48,
    };

    /// Plain-text rendering — WhatsApp. The QR line is kept when qr is set,
    /// otherwise it becomes the centred software line; ₹ is monospace-unsafe,
    /// drawn as "Rs." — and a line that then overflows the width is re-fitted
    /// by shrinking its widest inter-word run rather than re-wrapping it (a
    /// plain re-wrap warps every column beneath); where that would leave less
    /// than one space the line is word-wrapped instead.
    public static IReadOnlyList<ReceiptLine> PlainText(IReadOnlyList<ReceiptLine> lines, int width, bool qr) =>
        [.. lines.SelectMany(l => l.Qr != null
            ? [qr ? l : new ReceiptLine(SoftwareLine, false, true, false, null, null)]
            : RupeeAsRs(l.Text, width).Select(t => l with { Text = t }))];

    private static IEnumerable<string> RupeeAsRs(string text, int width)
    {
        string t = text.Replace("₹", "Rs.", StringComparison.Ordinal);
        // Only a line that actually had ₹ replaced is re-fitted; a line already wider than the
        // width without ₹ passes through untouched.
        if (t == text || t.Length <= width)
            return [t];
        // Each ₹ adds two characters, so excess is what the replacement pushed past the width,
        // e.g. 34 chars at width 32 gives 2.
        int excess = t.Length - width;
        // Ties keep the first widest run, since only a strictly longer run replaces it.
        int at = -1, run = 0;
        for (int i = 0; i < t.Length; ) // the widest inter-word run
            if (t[i] != ' ') i++;
            else
            {
                int j = i;
                while (j < t.Length && t[j] == ' ')
                    j++;
                if (j - i > run)
                {
                    run = j - i;
                    at = i;
                }
                i = j;
            }
        // Needs the run to exceed excess by at least one: a run of 5 with excess 2 leaves 3
        // spaces, a run of 2 with excess 2 would leave none. With no spaces at all, run is 0 and
        // the line wraps.
        return run - excess < 1 // would collapse below one space — soft-wrap instead
            ? Wrap(t, width).ToList()
            : [t.Remove(at, excess)];
    }

    /// Word-wrap that caps at the width — a word that does not fit the
    /// remaining room starts a new line, and a single word longer than the
    /// whole width is cut to it.
    public static IEnumerable<string> Wrap(string text, int width)
    {
        // Null or empty text yields no lines at all, not one blank line.
        if (string.IsNullOrEmpty(text)) yield break;
        var line = new StringBuilder();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The +1 counts the joining space; the line.Length check keeps a first word from
            // emitting an empty line.
            if (line.Length + word.Length + 1 > width && line.Length > 0)
            {
                yield return line.ToString();
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            // A word longer than the width is cut, so its tail is dropped, not carried to the next
            // line.
            line.Append(word.Length > width ? word[..width] : word);
        }
        if (line.Length > 0) yield return line.ToString();
    }

    /// The shareable text version — the current bill in the
    /// 58mm layout, one text line per receipt line.
    public virtual async Task<string> ShareTextAsync(Guid docId)
    {
        var lines = await BuildAsync(docId, "58mm", false);
        // Trailing pad spaces are trimmed so the shared text carries no column padding.
        return string.Join("\n", lines.Select(l => l.Text.TrimEnd()));
    }

    /// Share-text → WhatsApp: a 10-digit mobile gets the 91 prefix, then the
    /// wa.me deep link with the whole text escaped — the user picks the chat.
    public static string WhatsAppLink(string phone, string text)
    {
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        // Only exactly ten digits get the prefix; other lengths, including empty, go through as
        // typed.
        if (digits.Length == 10) digits = "91" + digits;
        return "https://wa.me/" + digits + "?text=" + Uri.EscapeDataString(text);
    }

    /// Print model: an invoice layout on a drawn document
    /// type yields the tax invoice model; every other layout yields the
    /// receipt lines in its text format.
    public virtual async Task<BillPrint> ForPrinterAsync(Guid docId, string layout, bool b2bOnA4, bool duplicate)
    {
        string effective;
        await using (var db = dbs.Create())
        {
            var t = await db.Documents.AsNoTracking().Where(x => x.Id == docId)
                .Select(x => new { x.Type, x.PartyGstin }).SingleAsync();
            // The requested layout may be swapped here depending on document type and party GSTIN,
            // so the effective value drives everything below.
            effective = BillLayout.For(layout, b2bOnA4, t.Type, t.PartyGstin);
            // The tax invoice model is built inside this context and returned before it is
            // disposed; text layouts open their own.
            if (BillLayout.IsInvoice(effective) && BillLayout.Drawn(t.Type))
                return new(effective, effective, [], await Invoices.BuildAsync(db, docId, effective, duplicate));
        }
        string fmt = BillLayout.TextFormat(effective);
        return new(effective, fmt, await LinesAsync(docId, fmt, duplicate, BillLayout.WithTotals(effective)), null);
    }

    /// A money amount as printed: two decimals, invariant culture.
    internal static string Amount(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    public virtual Task<IReadOnlyList<ReceiptLine>> BuildAsync(Guid docId, string format, bool duplicate) =>
        LinesAsync(docId, format, duplicate, null);
}
