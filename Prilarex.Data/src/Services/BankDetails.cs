/*
 * Normalizes the shop's bank fields in place, then validates them, stopping at the first bad field
 * with a PrilarexException that names it. All tidying happens before any test, so the patterns see
 * trimmed, upper-cased or gap-free values. Blank fields skip the format patterns, but the
 * free-text fields still go through the hidden-character test.
 */
using System.Text.RegularExpressions;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// The shop's bank details: how the bank account is written down, and the rules for a
/// UPI ID, an account number, an IFSC and a SWIFT code.
/// </summary>
public static class BankDetails
{
    public const string UpiWrong =
        "The UPI ID should look like name@bank, with no spaces (for example shopname@okbank). Check it, or leave it blank.";
    public const string AccountWrong =
        "The account number is 9 to 18 digits. Check it on the passbook or cheque book.";
    public const string IfscWrong =
        "The IFSC is 11 letters and digits: 4 letters, a zero, then 6 more (for example ABCD0123456). It is printed on the cheque book.";
    public const string SwiftWrong =
        "The SWIFT code is 8 or 11 letters and digits (for example ABCDINBB). Leave it blank if the shop takes no payments from abroad.";

    /// <summary>
    /// Matches any whitespace or hyphen, so "1234 5678-901" becomes "12345678901" (11 digits)
    /// before the digit check.
    /// </summary>
    private static readonly Regex Gaps = new("[\\s\\-]", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts 2 to 256 letters, digits, dots, underscores or hyphens, then "@" and a handle that
    /// starts with a letter and is 2 to 64 characters long.
    /// </summary>
    private static readonly Regex Upi = new(@"^[A-Za-z0-9._\-]{2,256}@[A-Za-z][A-Za-z0-9]{1,63}$", RegexOptions.CultureInvariant);
    private static readonly Regex Account = new("^[0-9]{9,18}$", RegexOptions.CultureInvariant);
    private static readonly Regex Ifsc = new("^[A-Z]{4}0[A-Z0-9]{6}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The code is 8 characters, or 11 with the optional three-character group, so a 10-character
    /// code fails.
    /// </summary>
    private static readonly Regex Swift = new("^[A-Z]{4}[A-Z]{2}[A-Z0-9]{2}([A-Z0-9]{3})?$", RegexOptions.CultureInvariant);

    /// <summary>Tidies and checks the bank fields; blanks stay blank.</summary>
    public static void Check(StorePolicy p)
    {
        p.UpiId = p.UpiId.Trim();
        p.BankName = p.BankName.Trim();
        p.BankAddress1 = p.BankAddress1.Trim();
        p.BankAddress2 = p.BankAddress2.Trim();
        p.BankAccountNo = Gaps.Replace(p.BankAccountNo, "");
        // Upper-casing first lets "abcd0123456" pass the IFSC pattern, which allows no lower-case
        // letters.
        p.BankIfsc = p.BankIfsc.Trim().ToUpperInvariant();
        p.BankSwift = p.BankSwift.Trim().ToUpperInvariant();

        Plain(p.UpiId, "UPI ID", nameof(StorePolicy.UpiId));
        if (p.UpiId != "" && !Upi.IsMatch(p.UpiId))
            throw new PrilarexException(UpiWrong, nameof(StorePolicy.UpiId));
        Plain(p.BankName, "bank name", nameof(StorePolicy.BankName));
        Plain(p.BankAddress1, "bank address", nameof(StorePolicy.BankAddress1));
        Plain(p.BankAddress2, "bank address", nameof(StorePolicy.BankAddress2));
        if (p.BankAccountNo != "" && !Account.IsMatch(p.BankAccountNo))
            throw new PrilarexException(AccountWrong, nameof(StorePolicy.BankAccountNo));
        if (p.BankIfsc != "" && !Ifsc.IsMatch(p.BankIfsc))
            throw new PrilarexException(IfscWrong, nameof(StorePolicy.BankIfsc));
        if (p.BankSwift != "" && !Swift.IsMatch(p.BankSwift))
            throw new PrilarexException(SwiftWrong, nameof(StorePolicy.BankSwift));
    }

    private static void Plain(string value, string what, string field)
    {
        // Rejects control characters such as line breaks and tabs, and the Unicode bidirectional
        // embedding, override and isolate marks, which can reorder how printed text appears.
        var clean = !value.Any(c => char.IsControl(c) || c is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069');
        if (!clean)
            throw new PrilarexException(
                "The " + what + " has hidden or control characters (for example a line break). Type it again.", field);
    }
}
