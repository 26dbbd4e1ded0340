using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>The word a screen says after it has done something to a record ("Saved"), in the shop's language.</summary>
public static class Edited
{
    /// <summary>The action's word, with its Hindi beside it when the shop's language (<c>StorePolicy.Language</c>, as
    /// "en" or "en-hi") takes Hindi and the word has a Hindi caption.</summary>
    public static string Actioned(string action, string language) =>
        language.Split('-', StringSplitOptions.TrimEntries).Contains("hi", StringComparer.OrdinalIgnoreCase)
            ? Captions.Show(action, true, CaptionSlot.Title)
            : action;
}
