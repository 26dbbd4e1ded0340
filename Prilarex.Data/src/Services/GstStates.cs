namespace Prilarex.Data.Services;

/// <summary>
/// The GST state codes: the two digits that open a GSTIN and name the place of supply, read as
/// the state they stand for.
/// </summary>
public static class GstStates
{
    /// <summary>The state's name for a GST state code, or "" for a code that names no state.</summary>
    // The one list of names is the one the Tally export already writes, so a bill, a party and
    // an export never spell a state two ways.
    public static string Name(string? code) => Exports.TallyBooks.StateName(code);

    /// <summary>Whether the code is a GST state code.</summary>
    public static bool Valid(string? code) => Name(code) != "";

    /// <summary>The state as a sentence names it: its name, or the code itself when it names
    /// no state, so a mistyped code still shows what was typed.</summary>
    public static string Label(string? code) =>
        Name(code) is { Length: > 0 } name ? name : (code ?? "").Trim();

    /// <summary>The state with its code, e.g. "Maharashtra (27)"; the code alone when it names no state.</summary>
    public static string WithCode(string? code) =>
        Name(code) is { Length: > 0 } name ? $"{name} ({(code ?? "").Trim()})" : (code ?? "").Trim();

    /// <summary>The state code a GSTIN carries: its first two digits; "" when there are fewer.</summary>
    public static string OfGstin(string? gstin) =>
        (gstin ?? "").Trim() is { Length: >= 2 } g ? g[..2] : "";
}
