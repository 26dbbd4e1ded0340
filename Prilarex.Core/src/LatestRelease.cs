using System.Text.Json.Serialization;

namespace Prilarex.Core;

/// <summary>
/// What the release channel says is the newest release of Melrotro Prilarex.
/// <see cref="Version"/> is read with <see cref="AppVersions"/>' rules.
/// </summary>
public sealed record LatestRelease(
    string? Version,
    string? NotesUrl,
    string? Sha256,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Message = null)
{
    /// <summary>The channel answered, and nothing has been published yet.</summary>
    public static LatestRelease None { get; } = new(null, null, null, NonePublished);

    public const string NonePublished = "No release published.";

    /// <summary>
    /// Keeps a readable version; anything else is no release at all. The notes link is kept
    /// only when it is an absolute https link, and the hash only when there are 64 hex digits of it.
    /// </summary>
    public static LatestRelease From(string version, string notesUrl, string sha256)
    {
        // Parse already trims, drops the build suffix and caps the version at four numbers, so a
        // null here means the channel has nothing usable and the link and hash are dropped with
        // it.
        if (AppVersions.Parse(version) is null) return None;
        string published = version.Trim();
        // The build suffix after '+' is dropped.
        int plus = published.IndexOf('+');
        if (plus >= 0) published = published[..plus];
        // A null or blank notes link is kept as null rather than failing the whole release.
        string? notes = notesUrl?.Trim();
        // Relative links and plain http are refused; AbsoluteUri returns the link in normalised
        // form.
        string? url = notes is { Length: > 0 } &&
            Uri.TryCreate(notes, UriKind.Absolute, out Uri? link) && link.Scheme == Uri.UriSchemeHttps
                ? link.AbsoluteUri : null;
        string? hash = sha256?.Trim();
        // Hex is checked with Uri.IsHexDigit, so upper and lower case both pass; the stored hash
        // is always lower case so later comparisons are plain string equality.
        string? installer = hash is { Length: 64 } && hash.All(Uri.IsHexDigit)
            ? hash.ToLowerInvariant() : null;
        // Message stays null here, so it is left out when written; only None carries
        // NonePublished.
        return new LatestRelease(published, url, installer);
    }
}
