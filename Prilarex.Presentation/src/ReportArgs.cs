namespace Prilarex.Presentation;

// The argument a report record carries on its way to the report view: flags and values,
// ';'-separated; a value is "name=value".
public static class ReportArgs
{
    /// <summary>
    /// A null argument reads as empty, and empty tokens from doubled or trailing ';' are dropped.
    /// </summary>
    private static string[] Tokens(string arg) =>
        (arg ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// A flag must match a whole token exactly and case-sensitively; "name=value" tokens never
    /// match a bare flag.
    /// </summary>
    public static bool Has(string arg, string flag) => Tokens(arg).Contains(flag);

    // The value of a "name=value" token; null if absent.
    public static string? Value(string arg, string name) =>
        Tokens(arg).FirstOrDefault(x => x.StartsWith(name + "=", StringComparison.Ordinal))?[(name.Length + 1)..];

    // A record id written as a value; null if absent or unreadable.
    public static Guid? Id(string arg, string name) =>
        Value(arg, name) is { } v && Guid.TryParse(v, out var id) ? id : null;

    // The same argument with a flag turned on or off, the others kept as they stand.
    public static string Toggle(string arg, string flag)
    {
        var tokens = Tokens(arg).ToList();
        // Remove drops only the first copy, so a flag written twice stays on after one toggle.
        if (!tokens.Remove(flag)) tokens.Add(flag);
        return string.Join(';', tokens);
    }
}
