/*
 * Checks a shop's GST registration details. Valid accepts a GSTIN only when it matches the
 * 15-character pattern and its last character equals the one CheckChar computes from the first 14.
 * Problem picks the checks by tax regime and returns a message paired with the ShopDetails
 * property it concerns, or null.
 */
using System.Text.RegularExpressions;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public static class Gst
{
    // State (2) + PAN (10): five letters, four digits, one letter. Entity number
    // (1-9 or A-Z), then Z, then the check character.
    private static readonly Regex Shape = new(@"\A[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z]Z[0-9A-Z]\z");

    private const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    public static char CheckChar(string first14)
    {
        int sum = 0;
        // Valid calls this only after Shape matched, so each of the 14 characters is found in
        // Chars.
        for (int i = 0; i < 14; i++)
        {
            // Characters at odd positions count double; one ordered list of
            // the 36 characters gives each its value.
            int weighted = Chars.IndexOf(first14[i]) * (i % 2 == 0 ? 1 : 2);
            // Adds the two base-36 digits of the product: Z (35) at an odd position gives 70,
            // counted as 1 + 34 = 35.
            sum += weighted / 36 + weighted % 36;
        }
        // Picks the value that brings the sum to a multiple of 36; a sum already divisible gives
        // 36 % 36 = 0, so '0'.
        return Chars[(36 - sum % 36) % 36];
    }

    public static bool Valid(string? gstin)
        => gstin is not null && Shape.IsMatch(gstin) && CheckChar(gstin) == gstin[14];

    // Null means the shop's GST registration details read together.
    public static (string, string)? Problem(TaxRegime regime, string gstin, string stateCode)
    {
        if (regime == TaxRegime.Unregistered)
        {
            if (gstin != "")
                return ("A shop without GST registration has no GSTIN. Clear the GSTIN, or choose Regular or Composition.", nameof(ShopDetails.Gstin));
            return StateProblem(stateCode);
        }
        if (gstin == "")
            return ("Type the shop's 15-character GSTIN for " + (regime == TaxRegime.Regular ? "Regular" : "Composition") + " GST registration, or choose Unregistered if the shop has no GST number.", nameof(ShopDetails.Gstin));
        if (gstin.Length != 15)
            return ($"A GSTIN has 15 characters; this one has {gstin.Length}.", nameof(ShopDetails.Gstin));
        if (!Valid(gstin))
            return ("This GSTIN is not valid. Check it against the GST certificate, character by character.", nameof(ShopDetails.Gstin));
        // An empty state code passes; only a given one must match.
        if (stateCode != "" && stateCode != gstin[..2])
            return ($"The GSTIN starts with {gstin[..2]} but the state code is {stateCode}. The first two digits of the GSTIN are the state code.", nameof(ShopDetails.StateCode));
        return null;
    }

    private static (string, string)? StateProblem(string stateCode)
        => stateCode.Length != 2 || !stateCode.All(char.IsDigit)
            ? ("Type the 2-digit state code (Rajasthan 08, Maharashtra 27).", nameof(ShopDetails.StateCode))
            : null;
}
