namespace Prilarex.Core.Sync;

/// <summary>How an applied event landed in the log, reported per push and per synced
/// file: <see cref="Applied"/> is new history, <see cref="Duplicate"/> an event that
/// was already there byte for byte (a resent request or the same file synced from two
/// machines), <see cref="Quarantined"/> an id reused for different content, logged as
/// evidence and never applied.</summary>
public enum EventOutcome { Applied = 0, Duplicate = 1, Quarantined = 2 }
