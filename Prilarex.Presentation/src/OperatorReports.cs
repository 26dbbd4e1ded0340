using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilarex.Presentation;

/// <summary>
/// The operator reports: Logins across every user, Bills left
/// unticked, and the Logbook.
/// </summary>
public static class OperatorReports
{
    /// <summary>
    /// The three report keys that are operator reports—anything
    /// else is not an operator report.
    /// </summary>
    public const string Logins = "logins";
    public const string Unchecked = "unchecked";
    public const string Logbook = "logbook";

    /// <summary>
    /// The comparison is exact and ordinal, so "Logins" or a null key is not an operator report.
    /// </summary>
    public static bool IsLevel(string key) =>
        key == Logins || key == Unchecked || key == Logbook;

    public const string AllOperators = "All operators";
    public const string AllUsers = "All users";

    /// <summary>
    /// Which operator a report is about, picked from the
    /// operators the shop knows, with an All entry. The list of
    /// operators is loaded through <see cref="OperatorNames"/>.
    /// </summary>
    public static ReportOption Operator(string caption, string all) => new(
        "operator",
        caption,
        ReportOptionKind.Choice,
        "",
        new List<OptionChoice> { new("", all) })
    {
        // The choice list starts with only the empty-valued All entry. The names are added when
        // Load runs.
        Load = OperatorNames.ChoicesAsync,
    };

    /// <summary>
    /// The record that filters a report to one operator;
    /// leaving the name out is every operator.
    /// </summary>
    public static string? Preset(string user)
    {
        // A blank or whitespace-only name gives null, meaning every operator. Otherwise
        // surrounding spaces are trimmed, so " ann " gives "operator=ann".
        return string.IsNullOrWhiteSpace(user) ? null : "operator=" + user.Trim();
    }

    /// <summary>Where the operator reports say what they cannot see.</summary>
    public const string CloudNote =
        "Ticks are kept in this shop's file and in its backups. A shop brought back "
        + "from Prilarex Cloud gets its vouchers back unticked: Prilarex Cloud keeps the "
        + "bills, not the ticks.";

    /// <summary>
    /// The caveat a report carries on screen. Only the
    /// ticks report has one.
    /// </summary>
    public static string NoteOf(string key) => key == Unchecked ? CloudNote : "";

    /// <summary>
    /// Sets a field in a report's record: read the arg's
    /// <c>;</c> items, drop every field of this name, and put it
    /// back on the end with the new value.
    /// </summary>
    internal static string With(string arg, string name, string value)
    {
        // Empty items from doubled or trailing semicolons are dropped. The match is ordinal on
        // "name=", so a field whose name only starts with this name is kept.
        var items = arg.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(x => !x.StartsWith(name + "=", System.StringComparison.Ordinal))
            .ToList();
        // Adding after removal leaves exactly one field of this name, always last. For example,
        // "a=1;operator=x" with operator set to y gives "a=1;operator=y".
        items.Add(name + "=" + value);
        return string.Join(';', items);
    }
}
