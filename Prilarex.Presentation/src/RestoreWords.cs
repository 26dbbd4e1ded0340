using System.IO;

using Microsoft.Data.Sqlite;
using Prilarex.Data;

namespace Prilarex.Presentation;

/// <summary>
/// Words the shop reads when a restore or reconnect ends: what came back, which bills may be
/// missing, the new bill series, and what went wrong with a file or a full disk.
/// </summary>
public static class RestoreWords
{
    // Win32 ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL as HRESULTs, a POSIX ENOSPC, and
    // Microsoft.Data.Sqlite's "database or disk is full" / "disk I/O error" codes.
    private const int DiskFull = unchecked((int)0x80070070);
    /// <summary>
    /// HRESULTs keep their high bit set, so they are cast unchecked to match Exception.HResult as a
    /// signed int.
    /// </summary>
    private const int HandleDiskFull = unchecked((int)0x80070027);
    private const int NoSpace = 28;
    private const int SqliteFull = 13;
    private const int SqliteIoError = 10;

    public const string Kept = " What has already been downloaded is kept and is not downloaded again.";

    /// <summary>For an online restore or a reconnect: the advanced things come back from an online backup that may be missing the latest ones.</summary>
    public const string FetchesOnline = "When the internet is on, Melrotro Prilarex fetches the bills after the backup that reached Melrotro's online copy, and says which could not be brought back: enter those again from their paper copies.";

    /// <summary>
    /// The same, once the online connection has been paired again with a new code from support.
    /// </summary>
    public const string FetchesOnlineAfterPairing = "Once Melrotro support pairs the online connection again (a new code), Melrotro Prilarex fetches the bills after the backup that reached Melrotro's online copy, and says which could not be brought back: enter those again from their paper copies.";

    /// <summary>
    /// At most ten numbers are listed; 14 bills read as the first ten then " and 4 more".
    /// </summary>
    private static string Bills(IReadOnlyList<string> bills) =>
        string.Join(", ", bills.Take(10)) + (bills.Count > 10 ? $" and {bills.Count - 10} more" : "");

    /// <summary>
    /// What the shop reads when Restore succeeds: what is back, what may be missing, and the new
    /// bill series — said in its own field words.
    /// </summary>
    public static string Done(string restored, IReadOnlyList<string>? missing, string lastBill, string nextBill, string? online)
    {
        var words = new List<string> { restored };
        // An empty list means the restore knows nothing was saved after the backup; null means it
        // does not know, handled last by the last-bill line.
        if (missing is { Count: 0 })
        {
            words.Add("No bill was saved after this backup, so none is missing.");
        }
        else if (missing is { Count: 1 })
        {
            var one = missing[0];
            // When online words are given they replace the paper-copy advice, since the bills may
            // still be fetched.
            words.Add($"This bill was saved after it and may be missing: {one}. {online ?? "Enter it again from its paper copy."}");
        }
        else if (missing is not null)
        {
            words.Add($"These bills were saved after it and may be missing: {Bills(missing)}. {online ?? "Enter them again from their paper copies."}");
        }
        else if (lastBill != "")
        {
            words.Add($"The last bill in this backup is {lastBill}: any bill made after it may be missing. {online ?? "Enter any such bill again from its paper copy."}");
        }

        // The new-series line always ends the message, whatever was said about missing bills.
        words.Add(NewSeries(nextBill));
        return string.Join(" ", words);
    }

    /// <summary>
    /// The new-series line alone — what the shop's new bills look like now, in its own
    /// field words. Used where the rest of the story has already been said in another place.
    /// </summary>
    public static string NewSeries(string nextBill)
    {
        if (nextBill != "")
            return $"New bills are numbered from {nextBill} on: a new series, so that the number of a missing bill, which a customer may already have, is never given again.";
        return "New bills are numbered in a new series, so that the number of a missing bill, which a customer may already have, is never given again.";
    }

    /// <summary>
    /// Whether there is room on the volume for a shop of the given size. Null while there is
    /// room or when the computer offers no disk answer; otherwise which volume is short, what
    /// it needs and has free, and to free some space and press Restore again.
    /// </summary>
    public static string? NoRoom(DiskSpace? disk, long bytes)
    {
        // Null disk or a null Room answer counts as room, so Restore is not blocked when space
        // cannot be read; equal free and need is enough.
        if (disk?.Room(bytes) is not var (root, free, need) || free >= need) return null;
        return $"Not enough free space on {root} to bring the shop back: it needs {DiskSpace.Size(need)} free, and {DiskSpace.Size(free)} is free. Free some space, then press Restore again.";
    }

    /// <summary>
    /// Whether <paramref name="e"/> is the file trouble the Restore screen can name — a full
    /// disk, or a file that cannot be read or written (<see cref="FileTrouble"/>).
    /// </summary>
    public static bool IsFileTrouble(Exception e) =>
        e is IOException or UnauthorizedAccessException
        || e is SqliteException { SqliteErrorCode: SqliteIoError or SqliteFull };

    /// <summary>
    /// What the shop is told when the Restore could not bring the shop back because of a file:
    /// a full disk (by the errors a full disk shows, or by what the volume answers for it):
    /// told which volume is full, how much is left, and to free some space and try again;
    /// otherwise a read or write failure, told that too with the error's first line.
    /// </summary>
    public static string FileTrouble(Exception e, DiskSpace? disk, string what = "the shop could not be brought back", string again = "press Restore again")
    {
        // Any one signal marks the disk full: the exception's code, or the volume itself reporting
        // Full even when the exception looked like a plain I/O error.
        var diskFull = e is IOException { HResult: HandleDiskFull or DiskFull or NoSpace }
            || e is SqliteException { SqliteErrorCode: SqliteFull }
            || disk?.Check().level == DiskLevel.Full;
        if (diskFull)
        {
            // Room(0) is asked only for the volume name and free space; without it the message
            // names no volume.
            if (disk?.Room(0) is not var (root, free, _))
                return $"This computer's disk is full, so {what}. Free some space, then {again}.";
            // The root's first letter is capitalised because the sentence starts with it.
            return $"{char.ToUpperInvariant(root[0])}{root.Substring(1)} is full ({DiskSpace.Size(free)} left), so {what}. Free some space, then {again}.";
        }
        // Only the first line of the message is shown, with any trailing full stop removed since
        // the sentence supplies its own punctuation.
        var detail = e.Message.Split('\n')[0].Trim().TrimEnd('.');
        return $"Melrotro Prilarex could not read or write a file on this computer ({detail}). Close any other Melrotro Prilarex window, then {again}. If it repeats, call Melrotro support.";
    }

}
