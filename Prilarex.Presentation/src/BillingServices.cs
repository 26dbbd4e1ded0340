using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The services, devices and settings the billing screen was started with.
/// </summary>
public sealed class BillingServices
{
    /// <summary>
    /// All init-only: the set is fixed once the screen is built, and each required member must be
    /// given then or construction will not compile.
    /// </summary>
    public required SalesService Sales { get; init; }
    public required CatalogService Catalog { get; init; }
    public required DraftService Drafts { get; init; }
    public required QueryService Queries { get; init; }
    public required ReceiptService Receipts { get; init; }
    public required SetupService Setup { get; init; }

    /// <summary>
    /// The product index is handed in ready-made rather than built by the screen.
    /// </summary>
    public required ProductIndex Index { get; init; }

    /// <summary>
    /// Printer and drawer are separate devices, so a receipt can print without the drawer opening.
    /// </summary>
    public required IReceiptPrinter Printer { get; init; }
    public required ICashDrawer Drawer { get; init; }

    /// <summary>
    /// The scale is required even where no weighing happens; the screen has no null check to fall
    /// back on.
    /// </summary>
    public required IScale Scale { get; init; }

    /// <summary>
    /// Today — the bill date serials are minted on, and every date the
    /// ledger verbs read from.
    /// </summary>
    public required IClock Clock { get; init; }

    /// <summary>
    /// How a background task gets its own database. Null where there is
    /// no second database to open.
    /// </summary>
    public required DbFactory? Dbs { get; init; }

    /// <summary>
    /// "Why can't this bill be put away," or null when it can. Asked
    /// before a half-keyed bill is thrown out.
    /// </summary>
    public Func<Task<string?>>? NewBillRefusal { get; init; }

    /// <summary>
    /// Room left on the folder. Null where there is nothing to measure.
    /// </summary>
    public DiskSpace? Disk { get; init; }

    /// <summary>
    /// Optional, like the members below it; leaving it out raises no error at construction.
    /// </summary>
    public AccountsService? Accounts { get; init; }

    /// <summary>
    /// How the background autosave waits between checks. A test points
    /// this at zero so the queued save runs at once.
    /// </summary>
    public Func<CancellationToken, Task>? AutosaveDelay { get; init; }

    /// <summary>
    /// Where <c>copy</c> puts a bill's rows aside, so <c>paste</c> can
    /// bring them in on another bill.
    /// </summary>
    public BillClipboard? Clipboard { get; init; }

    /// <summary>
    /// Where a caught error goes besides the screen. Null writes nowhere.
    /// </summary>
    public Action<string>? Log { get; init; }
}
