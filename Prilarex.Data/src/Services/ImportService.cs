namespace Prilarex.Data.Services;

/// <summary>One column accepted on import, with the words a spreadsheet is likely to carry.</summary>
public sealed record ImportField(string Key, string Label, bool Required, string[] Aliases);

/// <summary>One row of an import: its values, any errors, and what it became.</summary>
public sealed record ImportRowResult(
    int RowNo,
    Dictionary<string, string> Values,
    List<string> Errors,
    string Action)
{
    /// <summary>
    /// Optional free text beside Action; empty rather than null when none is set.
    /// </summary>
    public string Note { get; init; } = "";

    /// <summary>
    /// The lot count this row stands for, if any; null otherwise.
    /// </summary>
    public int? LotOf
    {
        // Set through an initializer only; rows left unset read null.
        get; init;
    }
}
