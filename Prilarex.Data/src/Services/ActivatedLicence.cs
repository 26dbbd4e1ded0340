using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

/// <summary>The result of <c>obtain-licence</c>: the encrypted licence blob, for
/// <c>set-licence</c>. <c>Notice</c> is the licensor's line.</summary>
public sealed record ActivatedLicence(
    string Licence,
    string Renewal,
    string BaseUrl,
    string? Notice = null,
    /// <summary>The distributor named in the signed key, when one was signed in.</summary>
    string? DistributorName = null,
    string? DistributorHelp = null,
    /// <summary>The key the licence was cut against. <c>null</c> where none was supplied.</summary>
    LicenceKeyInfo? Key = null);

/// <summary>The distributor's own line out of a signed key — its name and its help contact. Signed
/// in and carried on the download, so the customer is wired to their own distributor's support
/// rather than to us: a line we typed here is the kind we could type as someone else and nothing
/// would tell the difference.
///
/// A single-distributor instance signs a <em>fixed</em> pair, so the whole estate shows one line;
/// a multi-distributor instance signs the calling distributor's own — its name travels with the
/// login the server already proved, not with a request field anyone could forge.</summary>
public sealed record LicenceDistributor(string Name, string Help)
{
    /// <summary>The opening of the licence-holder banner's line, and the marker a gateway reads the
    /// name out of — a renewal for another distributor's grant says the right words for someone
    /// else's account, and the holder has nowhere to make that visible.</summary>
    public const string Lead = "Your Melrotro Prilarex distributor: ";

    /// <summary>Between the name and the contact.</summary>
    public const string Between = " · ";

    /// <summary>What the banner shows — `Your Melrotro Prilarex distributor: Example Traders · help.example`,
    /// or the name alone where no contact was signed in (older keys, hand-made files). `null` when
    /// there is nothing to show.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Line => Words(Name, Help);

    /// <summary>The line for a pair of plain strings — what the gateway, already back in the world
    /// of its own stored fields, calls; one shape, the one the banner shows.</summary>
    public static string? Words(string? name, string? help)
    {
        // Empty parts are skipped, so a name with no help gives the lead and the name with no
        // trailing separator.
        var d = From(name, help);
        return d is null ? null : Lead + string.Join(Between, new[] { d.Name, d.Help }.Where(p => p != ""));
    }

    public static LicenceDistributor? From(string? name, string? help)
    {
        // Both parts are cleaned first, so whitespace or control characters alone count as empty.
        var d = new LicenceDistributor(Clean(name, 200), Clean(help, 100));
        // Null only when both parts are empty; a contact with no name still yields a distributor.
        return d is { Name: "", Help: "" } ? null : d;
    }

    /// <summary>One line, nothing asked to be formatted: control characters become spaces, the
    /// result is trimmed and cut to <paramref name="max"/> characters.</summary>
    internal static string Clean(string? text, int max)
    {
        // Replacing control characters keeps a signed value from breaking the banner onto several
        // lines.
        var s = new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        // Cutting can leave a trailing space mid-phrase, so it is trimmed again; a 250-character
        // name keeps 200 at most.
        return s.Length <= max ? s : s[..max].TrimEnd();
    }
}
