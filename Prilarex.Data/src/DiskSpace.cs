using System.Globalization;

namespace Prilarex.Data;

/// <summary>
/// Free disk space of the store's BILLING drive, for one
/// decision: may a bill go through. The setup wizard already asked
/// for this once — at install, when the computer is running nothing
/// but setup — and the disk then filled: the program crashed, repair
/// packs could not install/download, log rotation auto-off, store-
/// server setup + migration silent-fail, and the owner could not
/// even see the data to export it.
/// </summary>
public sealed class DiskSpace
{
    /// <summary>
    /// Binary units: 1 GB here is 1,073,741,824 bytes, and Size formats with the same units.
    /// </summary>
    const long GB = 1L << 30;
    const long MB = 1L << 20;

    /// <summary>The reserve a bill may not eat into: 1% of the drive,
    /// at most 1 GB.</summary>
    public static long FullBelow(long total) => Math.Min(GB, total / 100);

    /// <summary>A byte count the way the money screens
    /// already read (StatsMeter reports "29.5 MB"): GB with one
    /// decimal at or above 1 GB, else MB rounded — a small reserve
    /// shown as "0.0 GB" reads as no reserve at all.</summary>
    public static string Size(long bytes) =>
        bytes >= GB
            ? (bytes / (double)GB).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
            // AwayFromZero = what Rust's format!("{:.0}", f64) rounds by —
            // not .NET's banker's default.
            : Math.Round(bytes / (double)MB, MidpointRounding.AwayFromZero)
                  .ToString("0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>
    /// The last level written to the log; starts at Ok so a healthy first check stays silent.
    /// </summary>
    DiskLevel _logged = DiskLevel.Ok;

    /// <summary>(drive name, free bytes, total bytes) for the drive
    /// `dir` is on; null when it cannot be read.</summary>
    readonly Func<(string name, long free, long total)?> Read;
    readonly Action<string>? log;

    public DiskSpace(Func<(string name, long free, long total)?> read, Action<string>? log = null)
    {
        Read = read;
        this.log = log;
    }

    /// <summary>Free bytes on the drive HOLDING a directory — GetPathRoot
    /// because a data dir can be a folder on the Desktop, not a drive root
    /// (Path.GetPathRoot is Rust's Path::new(dir).ancestors().last()). The
    /// one place both the Check and the Free-button message read disk space.</summary>
    public static DiskSpace For(string dir, Action<string>? log = null) => new(() =>
    {
        try
        {
            // The full path is resolved first so a relative dir still yields a root; GetPathRoot
            // gives the drive of a folder, not the folder itself.
            var d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!);
            return d.IsReady
                ? (d.Name.TrimEnd('\\', '/'), d.AvailableFreeSpace, d.TotalSize)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }, log);

    /// <summary>Free bytes on this drive, for the before-bill check.</summary>
    public long? FreeBytes()
    {
        // Read again on every call, so the figure is never cached between bills.
        var d = Read();
        return d?.free;
    }

    /// <summary>The room a bill needs: what it writes, MRU extras and the
    /// log, plus the drive's own cushion
    /// (size the cushion for the SMALLEST store drive, then add the
    /// bytes the action needs — either alone is not enough).</summary>
    public (string name, long free, long needed)? Room(long bytes)
    {
        var d = Read();
        if (d is not var (name, free, total)) return null;
        // The sum is checked so that an overflowing byte count throws rather than wrapping to a
        // small or negative need that would pass the room test.
        return ($"this computer's disk ({name})", free, checked(bytes + FullBelow(total)));
    }

    /// <summary>(level, message). The message says what to DO, not what
    /// happened — a till full of printing could not even see this note in
    /// its own log (which is on this drive). Logs every CHANGE, including
    /// the way back up: restoring the note's whole point.</summary>
    public (DiskLevel level, string message) Check()
    {
        var d = Read();
        // An unreadable drive reports Ok with no message, so a failed read never blocks a bill.
        if (d is not var (name, free, total)) return (DiskLevel.Ok, "");

        // Three ranges — see FullBelow for why.
        var level = free < FullBelow(total) ? DiskLevel.Full
                  : free < Math.Min(10L * GB, total / 20) ? DiskLevel.Low
                  : DiskLevel.Ok;
        var size = Size(free);
        var where_ = $"this computer's disk ({name})";
        var msg = level switch
        {
            DiskLevel.Full => $"Disk full: free space on {where_} before the next bill ({size} left). Bills already saved are safe; call support if you need help.",
            DiskLevel.Low => $"Disk almost full: {size} left on {where_}. Free some space soon, or call support.",
            _ => "",
        };
        // Logs only when the level changes, so repeated checks at the same level write nothing;
        // the first check logs only when the disk is already Low or Full, since the starting level
        // is Ok.
        if (level != _logged)
        {
            _logged = level;
            log?.Invoke(level == DiskLevel.Ok
                ? $"Disk: {size} free on {where_} again"
                : $"{msg} ({free} of {total} bytes free)");
        }
        return (level, msg);
    }
}

/// <summary>Human names for document types — used by the document reports
/// (loyalty ledger etc.), which describe a document rather than the type.</summary>
public static class DocTypes
{
    /// <summary>
    /// Any type not listed falls through to "Other" rather than throwing.
    /// </summary>
    public static string Name(DocType type) => type switch
    {
        DocType.Sale => "Sale",
        DocType.SaleReturn => "Sale return",
        DocType.Purchase => "Purchase",
        DocType.PurchaseReturn => "Purchase return",
        DocType.StockAdjustment => "Stock adjustment",
        DocType.Receipt => "Receipt",
        DocType.Payment => "Payment",
        DocType.Expense => "Expense",
        DocType.Opening => "Opening",
        DocType.Cancellation => "Cancellation",
        DocType.LoyaltyExpiry => "Points expiry",
        DocType.Contra => "Contra",
        DocType.Journal => "Journal",
        DocType.DebitNote => "Debit note",
        DocType.CreditNote => "Credit note",
        DocType.GstPayment => "GST payment",
        DocType.GstRefund => "GST refund",
        DocType.SaleChallan => "Sale challan",
        DocType.CounterChallan => "Counter challan",
        _ => "Other",
    };
}
