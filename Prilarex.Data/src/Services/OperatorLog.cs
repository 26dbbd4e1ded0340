using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>The logbook's sign-in action words, and the Work lines the logbook shows for its entries.</summary>
public static class OperatorLog
{
    public const string SignIn = "signin", WrongPin = "signin.failed", Approval = "signin.approval",
        ApprovalWrongPin = "signin.approval.failed", SignOut = "signout";
    public static readonly string[] Logins = [SignIn, WrongPin, Approval, ApprovalWrongPin, SignOut];

    /// <summary>How long a name on a counter stays there with no sign-in.</summary>
    public static readonly TimeSpan SignedInFor = TimeSpan.FromHours(24);

    /// <summary>A report's Work line: the document in plain words with its total, never a bare number the
    /// reader has to interpret.</summary>
    public static string Work(DocType type, string docNo, decimal total, DocStatus status) =>
        $"{DocTypes.Name(type)} {docNo}, ₹{Inv.Inr(total)}" + (status == DocStatus.Cancelled ? " (cancelled later)" : "");

    /// <summary>Whether a time of day falls in a from-to window, inclusive of both ends, and a window that crosses
    /// midnight is read as a night shift: from 21:30 to 02:00 takes the late ones and the small hours, not
    /// nothing.</summary>
    public static bool InTime(TimeOnly t, TimeOnly? from, TimeOnly? to)
    {
        // Seconds are dropped, so a 21:30:45 sign-in still counts in a window that ends at 21:30.
        var at = new TimeOnly(t.Hour, t.Minute);
        var f = from ?? TimeOnly.MinValue;
        // An open end means 23:59, the last minute that a value cut to minutes can reach.
        var u = to ?? new TimeOnly(23, 59);
        // From 21:30 to 02:00 has f > u, so 23:10 and 01:00 pass but 12:00 does not.
        return f <= u ? f <= at && at <= u : at >= f || at <= u;
    }

    /// <summary>The counter name a Work line shows: the name typed, sanitized and bounded, or an unnamed counter
    /// said as one when it was left blank.</summary>
    public const string UnnamedCounter = "Counter (no name)";
    /// <summary>
    /// A name made only of control characters or spaces comes back empty from Computer and is shown
    /// as the unnamed counter.
    /// </summary>
    public static string Counter(string name) { var c = Computer(name); return c.Length <= 0 ? UnnamedCounter : c; }

    /// <summary>This machine's own network name.</summary>
    public static string ThisPc => Environment.MachineName;

    /// <summary>
    /// Control characters are removed before trimming, and the result is cut to its first 100
    /// characters.
    /// </summary>
    public static string Computer(string name) { var c = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim(); return c.Length <= 100 ? c : c[..100]; }

    /// <summary>The Work line a logbook entry gets: the action in words, with its detail.</summary>
    public static string Work(string action, string details)
    {
        var verb = AuditWords.Action(action);
        switch (action)
        {
            // For sign-in, sign-out and a wrong PIN, the detail is the counter name, worded as "…
            // on <detail>".
            case SignIn or SignOut or WrongPin:
                return details != "" ? $"{verb} on {details}" : verb;
            case Approval or ApprovalWrongPin:
                // Approval lines always show the verb alone, even when a detail is given.
                return verb;
            default:
                // A word with no name of its own falls back to its plain sentence form; a detail that already
                // starts with the word is the whole line.
                var plain = Plain(action);
                // AuditWords.Action returning the action unchanged is taken to mean that the word
                // has no name of its own.
                var word = verb == action ? plain :
                    verb;
                // A detail that already starts with the named word or with its plain form is shown
                // as it is, so the word is never written twice.
                return details != "" ? (details.StartsWith(word, StringComparison.OrdinalIgnoreCase) || details.StartsWith(plain, StringComparison.OrdinalIgnoreCase) ? details : $"{word}: {details}")
                    : word;
        }
    }

    /// <summary>The fallback a word with no name gets: the dots, dashes and underscores it is written with
    /// (<c>stock.halve</c>) become spaces, and the first letter starts a sentence.</summary>
    static string Plain(string action)
    {
        var s = action.Replace('.', ' ').Replace('-', ' ').Replace('_', ' ');
        // Only the first character is upper-cased, so "stock.halve" becomes "Stock halve".
        return s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : s;
    }
}
