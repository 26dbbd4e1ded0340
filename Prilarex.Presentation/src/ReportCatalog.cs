namespace Prilarex.Presentation;

// Another version of OptionChoice and ReportOption: ReportMenu.cs holds the ones every caller fits.
#if false
/// <summary>One entry of a Custom Report item's pick list: a <paramref name="Name"/>
/// shown beside the box and an optional <paramref name="Description"/> shown after it.</summary>
/// <param name="Value">What the field receives when the entry is picked.</param>
public sealed record OptionChoice(string Name, string Description, string Value)
{
    /// <summary>The pick list's text for the entry, name then description, with an
    /// empty description left out.</summary>
    public string Text => Description.Length is 0 ? Name : $"{Name} {Description}";
}
/// <summary>One entry of a Custom Report's item list: its option name, its report,
/// and optionally a pick list of suggested entries.</summary>
public sealed record ReportOption(string Name, ReportOptions Reports, IReadOnlyList<OptionChoice>? Choices = null);
#endif
/// <summary>A Custom Report item's name and its Options:
/// <paramref name="Title"/> is the caption beside the item's box and
/// <paramref name="Fields"/> the entries offered, in order.</summary>
public sealed record ReportOptions(string Title, IReadOnlyList<ReportOption> Fields);
