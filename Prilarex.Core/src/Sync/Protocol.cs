namespace Prilarex.Core.Sync;

/// <summary>Wire constants for the push contract. <see cref="Version"/> is the protocol
/// version an event envelope declares (the "v" field inside the signed line). The limits
/// sit inside Kestrel's MaxRequestBodySize so the server, not the web host, decides what
/// an oversized request costs.</summary>
public static class Protocol
{
    /// <summary>
    /// Every new envelope declares this in its signed "v" field, while events already signed keep
    /// the value they were signed with.
    /// </summary>
    public const int Version = 1;

    /// <summary>Maximum events the server accepts in one push request.</summary>
    public const int MaxBatchEvents = 200;

    /// <summary>Maximum bytes a pushing client sends in one request: a generous cap on
    /// the longest common line (a long bilingual note) times MaxBatchEvents, chosen so
    /// a full batch never trips the server's rejection.</summary>
    public const int MaxBatchBytes = 1_000_000;

    /// <summary>The largest request the server will eat into before giving up. An event
    /// line can carry a from-the-camera product photo — a multi-megapixel phone image is
    /// around thirteen megabytes as base64 — so this is the per-request ceiling and
    /// <see cref="MaxBatchBytes"/> is what an ordinary batch is expected to come in well
    /// under.</summary>
    public const int MaxRequestBytes = 16_000_000;

    /// <summary>Client capability advertisements, set on every sync request: protocol
    /// version, app version, Windows version, free disk space and clock offset.</summary>
    public const string HeaderProtocol = "X-Prilarex-Protocol";
    public const string HeaderAppVersion = "X-Prilarex-App-Version";
    public const string HeaderWindows = "X-Prilarex-Windows";
    public const string HeaderFreeDisk = "X-Prilarex-Free-Disk-Bytes";
    /// <summary>
    /// The unit is part of each header name, so changing a unit calls for a new header rather than
    /// a new meaning for an old one.
    /// </summary>
    public const string HeaderClockOffset = "X-Prilarex-Clock-Offset-Ms";
}
