/*
 * Builds and parses prefixed text keys that name a ledger counterpart: a party by Guid, an account
 * by code, or a tax bucket by document kind, supply type and rate. Each builder has a Try parser
 * that checks the prefix and splits the rest back out, and rate keys also get a readable caption
 * built from the same three values.
 */
using Prilarex.Core;
using System.Globalization;

namespace Prilarex.Data.Services;

/// <summary>
/// Free-text ledger references, encoded so they stay queryable: "party:{guid}",
/// "rate:{kind}:{supply}:{rate}", "acc:{code}".
/// </summary>
public static class LedgerRef
{
    public static string Party(Guid id) => "party:" + id;
    public static string Account(string code) => "acc:" + code;

    /// <summary>
    /// The Guid is read from after the six-character "party:" prefix, and text that fails
    /// Guid.TryParse returns false with id left at default.
    /// </summary>
    public static bool TryParty(string? r, out Guid id)
    {
        id = default;
        return r != null && r.StartsWith("party:", StringComparison.Ordinal) && Guid.TryParse(r[6..], out id);
    }

    /// <summary>
    /// An "acc:" key with nothing after the prefix yields an empty code and so reports false, the
    /// same as a missing prefix.
    /// </summary>
    public static bool TryAccount(string? r, out string code)
    {
        code = r != null && r.StartsWith("acc:", StringComparison.Ordinal) ? r[4..] : "";
        return code != "";
    }

    // Tax bucket — per document kind × rate × central/local. Only Sale/Purchase keys parse back.
    public static string Rate(DocType kind, SupplyType supply, decimal rate) =>
        $"rate:{(int)kind}:{(int)supply}:{rate.ToString(CultureInfo.InvariantCulture)}";

    public static bool TryRate(string? r, out DocType kind, out SupplyType supply, out decimal rate)
    {
        kind = default; supply = default; rate = 0;
        // Invariant decimal text holds no colons, so a well-formed key splits into exactly four
        // parts.
        var p = r?.Split(':');
        if (p == null || p.Length != 4 || p[0] != "rate"
            || !int.TryParse(p[1], out var k) || !int.TryParse(p[2], out var s)
            || !decimal.TryParse(p[3], NumberStyles.Number, CultureInfo.InvariantCulture, out rate))
            return false;
        kind = (DocType)k; supply = (SupplyType)s;
        // Other document kinds, or a supply value the enum does not define, return false even
        // though kind and supply have already been set.
        return kind is DocType.Sale or DocType.Purchase && Enum.IsDefined(supply);
    }

    // Line / header caption: "Sales 12% (central)".
    public static string RateName(DocType kind, SupplyType supply, decimal rate) =>
        RateCaption(kind, rate) + " (" + (supply == SupplyType.InterState ? "central" : "local") + ")";

    /// <summary>
    /// Any kind other than Purchase is captioned "Sales", and a rate of 12.50 prints as "12.5"
    /// under the "0.##" format.
    /// </summary>
    internal static string RateCaption(DocType kind, decimal rate) =>
        (kind == DocType.Purchase ? "Purchases" : "Sales") + " "
        + rate.ToString("0.##", CultureInfo.InvariantCulture) + "%";
}
