namespace Prilarex.Core.Sync;

/// <summary>
/// Melrotro's online backup — the sizes, headers, messages and timings both ends share.
/// </summary>
public static class OnlineBackup
{
    // ---- sizes ---------------------------------------------------------------------

    /// <summary>Four megabytes a part.</summary>
    public const int PartBytes = 4 * 1024 * 1024;

    /// <summary>What one shop may hold online: two GB.</summary>
    public const long MaxBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>A base of this size or less counts as small.</summary>
    public const long SmallBase = 20L * 1024 * 1024;

    /// <summary>The increments' share, above that.</summary>
    public const double IncrementsShare = 0.10;

    /// <summary>The least an increments budget is.</summary>
    public const long IncrementsFloor = 1024 * 1024;

    // ---- the contract's words ------------------------------------------------------

    // Headers.
    public const string HeaderSalt         = "X-Prilarex-Verifier-Salt";
    /// <summary>
    /// The verifier travels as salt, iteration count and value, so the server can check a recovery
    /// key without holding it.
    /// </summary>
    public const string HeaderIterations   = "X-Prilarex-Verifier-Iterations";
    public const string HeaderVerifier     = "X-Prilarex-Verifier";
    public const string HeaderPartSha256   = "X-Prilarex-Part-Sha256";

    // The refusals a client shows, word for word.
    public const string NoCopy
        = "Melrotro has no online backup of this shop. Restore from a backup drive or pen drive instead "
        + "(Restore a backup instead…), or ask Melrotro support.";
    /// <summary>
    /// These texts are shown word for word, so both ends must keep them identical.
    /// </summary>
    public const string WrongRecovery
        = "This recovery key does not open this shop's online backup. "
        + "Check each group of 4 characters on the paper copy.";
    public const string TooManyRecovery
        = "Too many wrong recovery keys were tried. Wait an hour and try again.";
    public const string TwiceThisYear
        = "This shop's licence has already moved to a new computer twice in the last 12 months. "
        + "It can move again 12 months after the earlier of those moves. Otherwise, ask Melrotro to move the licence.";
    public const string NotSetUp
        = "This licence key has not been used to set up a shop yet. Set up the shop with it instead.";
    public const string WrongPairingCode
        = "Pairing code is wrong or expired. Ask support for a new code.";
    public const string NotLicensed
        = "This shop has no Melrotro Prilarex licence, so Melrotro keeps no online backup of it.";
    public const string LicenceElsewhere
        = "This shop's licence is on another computer. Melrotro's online backup of this shop is "
        + "sent only from the computer the licence is on.";
    public const string RestoredElsewhere = "This shop's licence moved to another computer.";
    public const string Unavailable
        = "Melrotro's online backup is not available right now. Try again later.";
    /// <summary>
    /// The figure in this text must match MaxBytes.
    /// </summary>
    public const string TooBig
        = "This shop's backup is too big for Melrotro's online backup (2 GB at most).";
    public const string NotWhole
        = "The backup did not arrive whole. Melrotro Prilarex sends it again.";
    public const string Gap
        = "Prilarex Cloud is missing earlier changes of this shop. Melrotro Prilarex sends them again.";
    public const string NeedsBase
        = "Prilarex Cloud needs a full backup of this shop first. Melrotro Prilarex sends one.";
    public const string UploadGone
        = "This upload is no longer open. Melrotro Prilarex starts it again.";
    public const string DownloadGone
        = "This download is no longer open. Press Restore again to go on.";

    /// <summary>Parts in a backup of this size, rounded up.</summary>
    public static int PartsOf(long bytes) => checked((int)((bytes + PartBytes - 1) / PartBytes));

    /// <summary>
    /// The whole backup's hash, chained from the parts' hashes, so it is computed without
    /// reading the bytes again.
    /// </summary>
    public static string HashOfParts(IEnumerable<string> partHashes)
    {
        // Part hashes are appended as raw bytes in the given order, so the parts must arrive in
        // order and be hex; FromHexString throws on anything else.
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        foreach (string h in partHashes) hash.AppendData(Convert.FromHexString(h));
        // Lower case, to match HashOfPart and LatestRelease's hashes.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>What a part's bytes hash to — lower-case hex.</summary>
    public static string HashOfPart(ReadOnlySpan<byte> part)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(part)).ToLowerInvariant();

    // ---- time ----------------------------------------------------------------------

    /// <summary>A cycle runs again this long after the last one.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(2);
    /// <summary>
    /// Daily is shorter than 24 hours, so a cycle that starts a little late each day still counts
    /// as daily.
    /// </summary>
    public static readonly TimeSpan Daily = TimeSpan.FromHours(20);
    /// <summary>How long to wait after a failed attempt.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(30);
    /// <summary>How long to wait while offline.</summary>
    public static readonly TimeSpan RetryWhenOffline = TimeSpan.FromMinutes(5);
    /// <summary>How long one part's request may take.</summary>
    public static readonly TimeSpan PartTimeout = TimeSpan.FromMinutes(3);

    /// <summary>A small shop's base is sent again this often.</summary>
    public static readonly TimeSpan BaseEverySmall = TimeSpan.FromDays(7);
    /// <summary>A bigger base is sent again this often.</summary>
    public static readonly TimeSpan BaseEveryLarge = TimeSpan.FromDays(30);
    /// <summary>Past this without a backup, a shop is named "Not backed up".</summary>
    public static readonly TimeSpan StuckAfter = TimeSpan.FromDays(2);
    /// <summary>An open upload is kept this long.</summary>
    public static readonly TimeSpan UploadExpires = TimeSpan.FromDays(7);
}
