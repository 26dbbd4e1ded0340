namespace Prilarex.Data.Sync;

public sealed partial class SyncClient
{
    /// <summary>How an online transfer failed.</summary>
    private enum OnlineFailure
    {
        /// <summary>
        /// Only the names are shown here; nothing in these lines says which failure maps to which
        /// case.
        /// </summary>
        Refused,
        TimedOut,
        Lost,
    }
}
