/*
 * Turns a bill's recorded history and its document into display lines. Panel picks the first
 * Created row and the last Modified and Printed rows, showing times in the shop's zone. Detail
 * gives the totals, then one line per item.
 */
using System.Globalization;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// Words about a bill's own record: who touched it and when; the amount behind the one the
/// grid shows.
/// </summary>
public static class BillHistoryWords {
    /// <summary>Who created, last modified and last printed this bill, and when — one line
    /// each.</summary>
    public static IReadOnlyList<string> Panel(BillHistory h, string zone) {
        string When(DateTime at) => ShopTime.Local(at, zone)
            .ToString("dd-MM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // An empty user adds nothing, so the line reads "Created · time" with no "by" part.
        string By(BillHistoryRow r) => r.User == "" ? "" : " by " + r.User;
        var created = h.Rows.FirstOrDefault(r => r.What == BillEvent.Created);
        var changes = h.Rows.Where(r => r.What == BillEvent.Modified).ToList();
        var prints = h.Rows.Where(r => r.What == BillEvent.Printed).ToList();
        // Two counts are used for prints. The print count comes from h.Prints, not from the number
        // of Printed rows. With no Printed rows but h.Prints above zero, only the count can be
        // shown.
        return
        [
            created is null ? "Created: not known" : "Created" + By(created) + " · " + When(created.At),
            changes.Count == 0
                ? "Not modified"
                : $"Modified{By(changes[^1])} · {When(changes[^1].At)} ({Counts.Of(changes.Count, "change")})",
            prints.Count > 0
                ? $"Printed{By(prints[^1])} · {When(prints[^1].At)} ({Counts.Of(h.Prints, "print")})"
                : h.Prints > 0
                    ? "Printed " + Counts.Of(h.Prints, "time") + "; who printed is recorded from Melrotro Prilarex 1.4.3 on"
                    : "Not printed",
        ];
    }

    public static IReadOnlyList<string> Detail(Document d) {
        // Zero amounts give an empty string, so taxes a bill lacks (say IGST on a local sale) drop
        // out of the line.
        string Part(string name, decimal amount) =>
            amount == 0 ? "" : " · " + name + " ₹" + Prilarex.Core.Inv.Inr(amount);
        var lines = new List<string> {
            $"Amount ₹{Prilarex.Core.Inv.Inr(d.Total)} · taxable ₹{Prilarex.Core.Inv.Inr(d.Taxable)}"
                + Part("CGST", d.Cgst) + Part("SGST", d.Sgst) + Part("IGST", d.Igst)
                + Part("cess", d.Cess) + Part("round off", d.RoundOff),
        };
        // Items are shown in LineNo order, whatever order the document holds them in.
        foreach (var l in d.Lines.OrderBy(l => l.LineNo))
            lines.Add($"{l.ProductName} × {Num.S(l.Qty)}" +
                      $"{(l.Unit == "" ? "" : " " + l.Unit)} = ₹{Prilarex.Core.Inv.Inr(l.LineTotal)}");
        return lines;
    }
}
