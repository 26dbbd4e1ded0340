using System.Text.RegularExpressions;

namespace Prilarex.Data.Services;

/// <summary>
/// The shop's own licences and contact details - printed on its invoices. A shop holds a drug-licence
/// number (21B/21C/20B/20C) and a 14-digit food-licence (FSSAI) number; an inspector checks both, and
/// an expired licence is a live penalty, which is why the dates are here too.
/// </summary>
public sealed record ShopLicences(string Email = "", string DrugLicenceNo = "",
    DateOnly? DrugLicenceExpiry = null, string FoodLicenceNo = "",
    DateOnly? FoodLicenceExpiry = null, string Jurisdiction = "")
{
    public const string AuditAction = "shop.licences";

    public const string EmailWrong = "The e-mail should look like name@example.com. Check it, or leave it blank.";
    public const string FoodWrong = "The food licence (FSSAI) number is 14 digits, as on the licence. Check it, or leave it blank.";

    /// <summary>A plain e-mail address - one @, and a dot after it. Printed on the invoice as it is.</summary>
    private static readonly Regex Email_ = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant);

    private static readonly Regex Gaps = new(@"[\s\-]", RegexOptions.CultureInvariant);
    private static readonly Regex Fssai = new(@"^[0-9]{14}$", RegexOptions.CultureInvariant);

    public static ShopLicences Of(StorePolicy p) => new(p.ShopEmail, p.DrugLicenceNo, p.DrugLicenceExpiry,
        p.FoodLicenceNo, p.FoodLicenceExpiry, p.Jurisdiction);

    /// <summary>
    /// Writes every field, including blanks, so clearing a value here clears it in the policy.
    /// </summary>
    public void ApplyTo(StorePolicy p)
    {
        p.ShopEmail = Email;
        p.DrugLicenceNo = DrugLicenceNo;
        p.DrugLicenceExpiry = DrugLicenceExpiry;
        p.FoodLicenceNo = FoodLicenceNo;
        p.FoodLicenceExpiry = FoodLicenceExpiry;
        p.Jurisdiction = Jurisdiction;
    }

    /// <summary>Tightened and checked; all optional - a shop that prints no licence leaves them blank.</summary>
    public static ShopLicences Checked(ShopLicences l)
    {
        // Food-licence spaces and hyphens are dropped before the 14-digit check, so "1234
        // 5678-901234" is stored as "12345678901234"; the other fields are only trimmed.
        var c = l with
        {
            Email = l.Email.Trim(), DrugLicenceNo = l.DrugLicenceNo.Trim(),
            FoodLicenceNo = Gaps.Replace(l.FoodLicenceNo, ""), Jurisdiction = l.Jurisdiction.Trim()
        };
        Plain(c.Email, "e-mail", nameof(Email));
        // Blank passes, since every field is optional.
        if (c.Email != "" && !Email_.IsMatch(c.Email)) throw new PrilarexException(EmailWrong, nameof(Email));
        Plain(c.DrugLicenceNo, "drug licence number", nameof(DrugLicenceNo));
        if (c.FoodLicenceNo != "" && !Fssai.IsMatch(c.FoodLicenceNo)) throw new PrilarexException(FoodWrong, nameof(FoodLicenceNo));
        Plain(c.Jurisdiction, "jurisdiction", nameof(Jurisdiction));
        return c;
    }

    public static string Changes(ShopLicences was, ShopLicences now)
    {
        var parts = new List<string>();
        void One(string what, string a, string b) { if (a != b) parts.Add($"{what}: {(a == "" ? "(none)" : a)} → {(b == "" ? "(none)" : b)}"); }

        One("E-mail", was.Email, now.Email);
        One("Drug licence", was.DrugLicenceNo, now.DrugLicenceNo);
        One("Drug licence valid till", Show(was.DrugLicenceExpiry), Show(now.DrugLicenceExpiry));
        One("Food licence", was.FoodLicenceNo, now.FoodLicenceNo);
        One("Food licence valid till", Show(was.FoodLicenceExpiry), Show(now.FoodLicenceExpiry));
        One("Jurisdiction", was.Jurisdiction, now.Jurisdiction);
        return string.Join("; ", parts);
    }

    /// <summary>The masthead adds a line when a licence has lapsed or lapses within a month - the reprint's warning. Empty otherwise.</summary>
    public string ExpiryNote(DateOnly today)
    {
        string One(string what, string number, DateOnly? till)
        {
            // A date with no number, or a number with no date, produces no warning.
            if (number == "" || till is not { } d) return "";
            if (d < today) return $" The {what} expired on {Show(d)}.";
            // Counted in whole days; a licence ending on its due date gives 0, so "in 0 days"
            // still warns, and 31 days ahead is silent.
            var days = d.DayNumber - today.DayNumber;
            return days > 30 ? "" : $" The {what} expires on {Show(d)}, in {days} days.";
        }

        return One("drug licence", DrugLicenceNo, DrugLicenceExpiry) + One("food licence", FoodLicenceNo, FoodLicenceExpiry);
    }

    /// <summary>
    /// Fixed dd-MM-yyyy in the invariant culture, so audit text and warnings read the same on any
    /// machine locale.
    /// </summary>
    private static string Show(DateOnly? d) => d is { } x ? x.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture) : "";

    private static void Plain(string value, string what, string field)
    {
        // Rejects control characters such as line breaks and the bidirectional embedding, override
        // and isolate marks, which would reorder or hide text on the printed invoice without being
        // visible on screen.
        if (value.Any(c => char.IsControl(c) || c is (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069')))
            throw new PrilarexException("The " + what + " has hidden or control characters (for example a line break). Type it again.", field);
    }
}
