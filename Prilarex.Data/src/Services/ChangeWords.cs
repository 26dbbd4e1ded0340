/*
 * Builds the shopkeeper messages shown when an edited bill's total changes: cash to return or
 * collect, an earlier-bill comparison and the save confirmation.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Data;

namespace Prilarex.Data.Services;

public static class ChangeWords
{
    /// <summary>
    /// Returns null when the totals match, else the absolute gap to two decimals; was 500, now
    /// 450.5 gives "Give ₹49.50 back to the customer".
    /// </summary>
    public static string? Drawer(decimal was, decimal now) => now == was ? null
        : now < was ? string.Create(CultureInfo.InvariantCulture, $"Give ₹{was - now:0.00} back to the customer")
                    : string.Create(CultureInfo.InvariantCulture, $"Collect ₹{now - was:0.00} more from the customer");

    /// <summary>
    /// An equal total still shows "+", and the caller's money function formats both amounts.
    /// </summary>
    public static (string a, string b) EarlierBill(decimal was, decimal now, Func<decimal, string> money) =>
        ($"Earlier bill {money(was)}",
         $"Difference {(now >= was ? "+" : "-")}{money(Math.Abs(now - was))}");

    /// <summary>
    /// The credit note is added only when the bill number changed; the Drawer text, if any, is
    /// added after a separator.
    /// </summary>
    public static string Saved(string oldNo, decimal was, string newNo, decimal now, string? creditNoteNo) =>
        $"{(newNo == oldNo ? string.Create(CultureInfo.InvariantCulture, $"Modified {newNo} · ₹{now:0.00}") : string.Create(CultureInfo.InvariantCulture, $"Saved {newNo} · ₹{now:0.00} · replaces {oldNo}") + (creditNoteNo is { Length: > 0 } cn ? $" (credit note {cn})" : ""))}"
        + (Drawer(was, now) is { } d ? " · " + d : "");
}
