using System.Text.Json.Serialization;

namespace Prilarex.Data.Sync;

/// <summary>
/// The sync client's running picture of the link with Prilarex Cloud, kept under
/// <see cref="SyncClient.StatusKey"/>. Pending and Quarantined are always counted fresh from the
/// outbox when read; the rest is what the last pass left behind.
/// </summary>
/// <param name="State">Where the link stands after the last pass.</param>
/// <param name="Pending">Changes still waiting to go up.</param>
/// <param name="Quarantined">Changes the cloud refused, held aside so they do not block the rest.</param>
/// <param name="LastSuccessAt">The end of the last pass that went through, UTC.</param>
/// <param name="LastAttemptAt">The start of the last pass, whatever its end, UTC.</param>
/// <param name="NextAttemptAt">Not before this moment is the next pass due; null means at once.</param>
/// <param name="LastError">Why the last pass failed, empty after a success.</param>
/// <param name="ConsecutiveFailures">Failed passes in a row, which set the backoff.</param>
/// <param name="ClockOffsetMs">How far the cloud's clock is ahead of this computer's, when measured.</param>
/// <param name="ClockWarning">What is wrong with this computer's clock, empty when nothing is.</param>
/// <param name="RecoveryReport">What the last recovery of the online copy found, empty when none ran.</param>
public sealed record SyncStatus(
    SyncState State = SyncState.NotConfigured,
    int Pending = 0,
    int Quarantined = 0,
    DateTime? LastSuccessAt = null,
    DateTime? LastAttemptAt = null,
    DateTime? NextAttemptAt = null,
    string LastError = "",
    int ConsecutiveFailures = 0,
    long? ClockOffsetMs = null,
    string ClockWarning = "",
    string RecoveryReport = "")
{
    /// <summary>
    /// One line for the status bar. It always begins with where the bills are saved, so a screen on
    /// a counter can swap "Saved on this computer" for the server's wording.
    /// </summary>
    [JsonIgnore]
    public string Friendly
    {
        get
        {
            var line = "Saved on this computer" + State switch
            {
                SyncState.NotConfigured => " only (not connected to Melrotro)",
                SyncState.Ok => Pending > 0 ? $"; {Pending} changes going up to Melrotro" : " and on Melrotro",
                SyncState.Offline => Pending > 0
                    ? $"; waiting for the internet to send {Pending} changes to Melrotro"
                    : "; waiting for the internet",
                SyncState.NeedsPairing => "; not sent to Melrotro: connect again in Utilities › Connect to Melrotro (WhatsApp)",
                SyncState.Recovering => "; checking the online copy on Melrotro",
                SyncState.Paused => "; sending to Melrotro is paused",
                SyncState.MovedAway => "; not sent to Melrotro: this shop was restored on another computer",
                _ => "; the last upload to Melrotro did not finish, it is tried again by itself",
            };
            // Refused changes wait for support whatever the state, so they are always mentioned.
            return Quarantined > 0 ? $"{line} · {Quarantined} changes held back (Support)" : line;
        }
    }
}
