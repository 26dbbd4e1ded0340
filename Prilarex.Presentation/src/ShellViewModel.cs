/*
 * Holds what every screen shares after sign-in: the session, the store, the store policy, the
 * billing profile and the footer texts. It also decides which menu targets and keys a person may
 * reach. SignedInAsync fills these in a fixed order and then calls RefreshStatusAsync, which
 * rebuilds the licence, backup, sync, clock and update texts. Navigation goes through Go, which
 * asks Refusal; Refusal combines CostRule.SeesReport with the MinRole of the matching entry in
 * Menus. GST rate changes that come due are applied only while no entry screen is open, and the
 * ids of those already handled are kept in sets for the life of this object. NewBilling needs both
 * Session and Store to be set first.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Sync;

namespace Prilarex.Presentation;

public sealed partial class ShellViewModel : ObservableObject
{
    public ShellViewModel(AppServices app) => App = app;

    public AppServices App { get; }

    /// <summary>
    /// Stays null until SignedInAsync. While it is null, Can refuses every menu entry, so Refusal
    /// refuses any screen that has a menu entry.
    /// </summary>
    [ObservableProperty] private Session? _session;
    [ObservableProperty] private Store? _store;

    /// <summary>The menu entries that can carry a hot key.</summary>
    public IEnumerable<MenuEntry> Shortcuts =>
        Menus.SelectMany(m => m.Items).Where(i => i.HotKey != "").DistinctBy(i => i.HotKey);

    /// <summary>
    /// Returns the prompt for screens that need a party or an item chosen before anything shows,
    /// and null for every other screen name.
    /// </summary>
    public static string? ChooseFirst(string screen) => screen switch
    {
        "ledger" => "Party ledger: type the party's name or mobile number, then press Enter to open its ledger.",
        "stockledger" => "Stock ledger: type the item's name, then press F5 to open its stock ledger.",
        _ => null
    };

    /// <summary>
    /// Both checks must pass. A missing session yields false through the ?? false, before the cost
    /// rule is consulted.
    /// </summary>
    public bool Can(MenuEntry e) =>
        (Session?.IsAtLeast(e.MinRole) ?? false) &&
        CostRule.SeesReport(Session, e.Screen);

    /// <summary>
    /// The counter's own setting wins when it is set. Null on the counter means the caption
    /// language follows the store policy.
    /// </summary>
    public bool HindiCaptions => App.Counter.ShowHindi ?? Policy.ShowHindi;

    public string SwitchHindi()
    {
        // Flips the caption language that is in effect, whether it came from the counter override
        // or from the policy.
        var on = !HindiCaptions;
        // Stores null when the new value matches the policy, so the counter keeps following later
        // policy changes. For example, with the policy on and no override, the first switch stores
        // false; switching back gives on = true, which equals the policy, so null is stored again.
        App.Counter.ShowHindi = on == Policy.ShowHindi ? null : on;
        var saved = true;
        // A file or access failure while saving is swallowed. The in-memory setting still changes,
        // and Captions.Switched is told the save did not happen.
        try { App.Counter.Save(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { saved = false; }
        // HindiCaptions is computed rather than stored, so bindings have to be told it changed.
        OnPropertyChanged(nameof(HindiCaptions));
        return Captions.Switched(on, saved);
    }

    /// <summary>The global target a key opens, or null.</summary>
    public static string? HotKey(KeyInput k) => ScreenKeys.Global.Find(k);

    /// <summary>
    /// The global target for a key, unless the open screen answers that key itself; sign-out and quit
    /// always apply.
    /// </summary>
    public static string? GlobalKey(KeyInput k, bool onHome, KeyTable? screen = null)
    {
        // On the home screen only the home key table counts, and the global table is never
        // consulted.
        if (onHome) return ScreenKeys.Home.Find(k);
        // A key with no global binding gives null here, whatever the open screen binds.
        var g = ScreenKeys.Global.Find(k);
        if (g is null) return null;
        // Sign-out and quit are returned before the screen table is checked, so no screen can take
        // these keys over.
        if (g is "logout" or "exit") return g;
        // The open screen's own binding for this key wins, and the global target is dropped.
        if (screen?.Find(k) is not null) return null;
        // The show-keys target is dropped whenever a screen table is passed, even if that table
        // has no binding for the key. Without a screen table it is returned like any other target.
        return g == "keys" && screen is not null ? null : g;
    }

    /// <summary>
    /// True for every target except the eight listed. Those eight open over the current lists or
    /// leave the session rather than replace them.
    /// </summary>
    public static bool ReplacesLists(string target) => target is not
        ("keys" or "exit" or "calendar" or "calculator" or "billstatus" or "billprofit" or "switchover" or "logout");

    /// <summary>
    /// Message text for callers that find an unsaved entry open when asked to leave it.
    /// </summary>
    public const string UnsavedEntryOpen =
        "An entry with unsaved changes is open. Save it or close it first.";

    /// <summary>Why opening this target would cover an open bill, or null when it may open.</summary>
    public static string? OpenEntryBlocks(string target, bool saleOpen, bool purchaseOpen) => target switch
    {
        "sale" or "touch" or "held" when saleOpen => "A sale bill with items is open. Save it (End) or hold it (Alt+H) first.",
        "purchase" when purchaseOpen => "A purchase bill with items is open. Save it (End) first.",
        _ => null
    };

    /// <summary>What a signed-in person may open — see <see cref="Refusal"/>.</summary>
    public bool CanOpen(string screen) => Refusal(screen) is null;

    /// <summary>
    /// Why the signed-in person may not open <paramref name="screen"/>, naming the menu entry and the role
    /// it needs — or null when they may.
    /// </summary>
    public string? Refusal(string screen)
    {
        // With no session, the cost check is skipped; the role check below then refuses any screen
        // that has a menu entry.
        if (Session is not null && !CostRule.SeesReport(Session, screen))
            return "Only the owner or a manager sees purchase costs.";
        // HomePanel.RoleScreen picks which screen name to look up in Menus, and the first match
        // across all groups is used. Targets listed in more than one group, such as billlist,
        // printer and narration, carry the same MinRole in each place.
        var e = Menus.SelectMany(m => m.Items).FirstOrDefault(i => i.Screen == HomePanel.RoleScreen(screen));
        // A screen with no menu entry is allowed. For example, a cashier asking for report:audit
        // gets "Audit log needs Manager sign-in. Ctrl+U to change user."
        return e is null || Can(e) ? null : $"{e.Label} needs {e.MinRole} sign-in. Ctrl+U to change user.";
    }

    /// <summary>Home's footer, without the targets the role cannot open.</summary>
    public KeyTable HomeKeys => ScreenKeys.Home.ShownTo(CanOpen);
    /// <summary>
    /// Same filter as HomeKeys, applied to the keys that work from any screen.
    /// </summary>
    public KeyTable GlobalKeys => ScreenKeys.Global.ShownTo(CanOpen);

    /// <summary>Switches screen only for someone the menu would have listed there.</summary>
    public void Go(string screen, object? arg = null)
    {
        // A refusal only sets Message; Screen stays as it was and ScreenRequested is not raised.
        var blocked = Refusal(screen);
        if (blocked is not null) { Message = blocked; return; }
        // Screen is set before the event fires, so handlers already see the new value.
        Screen = screen;
        ScreenRequested?.Invoke(screen, arg);
    }
    /// <summary>
    /// Raised with the screen name and the optional argument passed to Go, only after Refusal has
    /// allowed the switch.
    /// </summary>
    public event Action<string, object?>? ScreenRequested;

    /// <summary>
    /// Replaced on every sign-in by the policy the counter derives from the store's shell settings.
    /// </summary>
    [ObservableProperty] private StorePolicy _policy = new();

    /// <summary>
    /// HindiCaptions falls back to the policy, so a new policy can change it.
    /// </summary>
    partial void OnPolicyChanged(StorePolicy value) => OnPropertyChanged(nameof(HindiCaptions));

    /// <summary>Set on sign-in.</summary>
    public BillingProfile Profile { get; set; } = new();

    /// <summary>True while an entry screen is open; GST rate changes wait until it closes.</summary>
    public Func<bool> EntryOpen { get; set; } = () => false;
    /// <summary>
    /// Empty while the server can be reached; ServerReachable fills it with the warning otherwise.
    /// </summary>
    [ObservableProperty] private string _serverText = "";

    /// <summary>Set by the shell when the shared server is or is not reachable.</summary>
    public void ServerReachable(bool ok) => ServerText = ok ? ""
        : "SHARED POSTING UNAVAILABLE — the Melrotro Prilarex server cannot be reached. Bills stay on screen; " +
          "nothing is saved until the server confirms it.";
    /// <summary>
    /// Shown until RefreshStatusAsync reads the sync status for the first time.
    /// </summary>
    [ObservableProperty] private string _syncText = "Saved on this computer";
    [ObservableProperty] private string _clockText = "";
    [ObservableProperty] private string _backupText = "";
    [ObservableProperty] private string _installText = "";
    [ObservableProperty] private string _updateText = "";
    /// <summary>
    /// Null whenever RefreshUpdateAsync finds no update notice.
    /// </summary>
    [ObservableProperty] private string? _updateNotesUrl;
    /// <summary>
    /// Updated only by Go and only after Refusal allows the switch.
    /// </summary>
    [ObservableProperty] private string _screen = "home";
    /// <summary>
    /// Set by Go on refusal, by sign-in and by GST rate notices, so each of these can overwrite the
    /// others.
    /// </summary>
    [ObservableProperty] private string _message = "";
    /// <summary>
    /// Order matters: the session comes first so role checks work, the time zone is set before
    /// anything groups by date, and the index is loaded before the status refresh, which may reload
    /// it.
    /// </summary>
    public async Task SignedInAsync(Session s)
    {
        Session = s;
        // Only the store is kept; the second value is discarded.
        var (store, _) = await App.Setup.ContextAsync();
        Store = store;
        await App.TimeZoneAsync();   // the clock before anything groups by date
        var sh = await App.Queries.ShellAsync();
        // Assigning Policy also raises the HindiCaptions change through OnPolicyChanged.
        Policy = App.Counter.Apply(sh.Policy);
        // A JSON null gives a fresh profile. When no profile is stored at all, Profile keeps
        // whatever it already held.
        if (sh.BillingProfileJson is { } p)
            Profile = JsonSerializer.Deserialize<BillingProfile>(p) ?? new BillingProfile();
        await App.Index.EnsureLoadedAsync();
        // Must run before GstRatesChangedLine below, because it fills _gstToday. The Message it
        // may set is overwritten at the end of this method.
        await RefreshStatusAsync();
        App.RefreshMelrotroQrSoon();
        // While a stronger passphrase is required, this notice replaces the review summary
        // entirely.
        var message = s.MustChangeSecret
            ? "Owner/manager actions are locked until you set a stronger passphrase (Masters › Change my PIN / passphrase). Billing works."
            : await BillChangesToReviewAsync(s);
        // The GST line is appended to any other message, or stands alone when there is none.
        if (GstRatesChangedLine(s) is { } gst)
            message = message is null ? gst : message + " " + gst;
        // The demo line shows only when there is nothing else to say.
        Message = message ?? (App.Paths.IsDemo ? DemoLine : "");
    }

    public const string DemoLine = "DEMO MODE — practice only, not the shop's real data";

    /// <summary>Changes by staff in the last days that are saved for a manager to review; owner and
    /// manager only.</summary>
    private async Task<string?> BillChangesToReviewAsync(Session s)
    {
        // Anyone below manager gets no summary and causes no query.
        if (!s.IsAtLeast(UserRole.Manager)) return null;
        try
        {
            // Each entry is counted by its Action string, and only the six review actions below
            // contribute.
            var unseen = await App.Queries.ToReviewAsync(s);
            var parts = new List<string>();
            var changed = unseen.Count(a => a.Action == "modify.review");
            var spent = unseen.Count(a => a.Action == "expense.review");
            var gave = unseen.Count(a => a.Action == "refund.review");
            if (changed > 0) parts.Add(N(changed, "bill change") + " above the Modify Bill limit");
            if (spent > 0) parts.Add(N(spent, "cash expense"));
            if (gave > 0) parts.Add(N(gave, "refund"));
            var challan = unseen.Count(a => a.Action == "challan.review");
            if (challan > 0) parts.Add(N(challan, "cancelled challan"));
            var onCredit = unseen.Count(a => a.Action == "credit.review");
            var drawer = unseen.Count(a => a.Action == "adjustment.review");
            if (onCredit > 0) parts.Add(N(onCredit, "credit bill") + " past a customer's credit limit or credit days");
            if (drawer > 0) parts.Add(N(drawer, "stock adjustment"));
            // The parts keep a fixed order: bill changes, expenses, refunds, challans, credit
            // bills, adjustments. The text says staff when any credit bill is counted, otherwise a
            // cashier. For example, 2 changes and 1 refund give "By a cashier in the last 7 days:
            // 2 bill changes above the Modify Bill limit, 1 refund. Saved, …".
            return parts.Count == 0 ? null
                : $"By {(onCredit > 0 ? "staff" : "a cashier")} in the last 7 days: {string.Join(", ", parts)}. Saved, for you to review in Reports › Audit log.";
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException
                                   or InvalidOperationException or IOException or PrilarexException)
        { return null; }
    }

    /// <summary>
    /// Adds an s for every count except one: N(1, "refund") gives "1 refund", and N(0, "refund")
    /// gives "0 refunds".
    /// </summary>
    internal static string N(int n, string one) => $"{n} {one}{(n == 1 ? "" : "s")}";

    public async Task RefreshStatusAsync()
    {
        // Message is changed only when new GST changes were applied; otherwise it is left alone.
        if (await GstRateChangesAsync() is { } words) Message = words;
        try
        {
            // Failures from here to the end of the try are caught below, so footer texts set
            // before a failure stay and later ones keep their old values.
            InstallText = await App.InstallWarningAsync(Store);
            if (App.Licence is { } licence)
            {
                var status = await licence.CheckAsync();
                // The backup reminder is worked out only when the licence status calls for it.
                var backup = OnlineBackupWords.Reminds(status)
                    ? await BackupReminderAsync() : null;
                // Online backup trouble is reported only for a licensed copy.
                var trouble = status.State == LicenceState.Licensed
                    ? await OnlineBackupWords.TroubleAsync(App) : null;
                // OfType drops the null parts, so the band joins only what is present with " · ",
                // or becomes null when nothing is.
                var band = new[]
                    {
                        LicenceWords.Band(status, App.Clock.UtcNow, Licence.TestKey),
                        backup, trouble
                    }.OfType<string>().ToList();
                LicenceBand = band.Count == 0 ? null : string.Join(" · ", band);
                LicenceNeedsOwner = LicenceWords.NeedsOwner(status);
                LicenceAction = LicenceWords.Action(status);
                LicenceKeyToo = LicenceWords.KeyToo(status);
                DistributorLine = (await licence.DistributorAsync())?.Line;
            }
            else
                LicenceBand = Licence.TestKey is null ? null : "TEST BUILD: not for shops";
            var s = await App.Sync.StatusAsync();
            // For a remote store the local wording is removed from the sync status and the server
            // wording is put in front of it.
            SyncText = (App.IsRemote ? "Saved on the Melrotro Prilarex server" : "") +
                (App.IsRemote ? s.Friendly.Replace("Saved on this computer", "") : s.Friendly);
            // The clock warning is reworded the same way, so it names the server's clock rather
            // than this computer's.
            ClockText = App.IsRemote
                ? s.ClockWarning.Replace("This computer's clock", "The Melrotro Prilarex server's clock")
                : s.ClockWarning;
            // BackupLast is expected as three parts separated by '|': a time, a middle field that
            // is not read here, and a status.
            var last = (await App.Queries.ShellAsync()).BackupLast?.Split('|');
            // RoundtripKind keeps the stored kind. A local time is turned to UTC before
            // ShopTime.Local converts it to the shop zone, while any other kind is passed on as
            // parsed. An unreadable time or a wrong part count shows the no-backup line.
            BackupText = last is { Length: 3 } && DateTime.TryParse(last[0],
                null, System.Globalization.DateTimeStyles.RoundtripKind, out var when)
                ? last[2] == "ok"
                    ? $"Backup {ShopTime.Local(when.Kind == DateTimeKind.Local ? when.ToUniversalTime() : when, App.TimeZone):dd-MM HH:mm}"
                    : "Backup problem: " + last[2]
                : "No backup yet — Utilities › Backup now";
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException
                                   or InvalidOperationException or IOException or PrilarexException)
        { /* footer cosmetics only */ }
        // Runs outside the try above, so the update notice is refreshed even when the footer block
        // failed.
        await RefreshUpdateAsync();
    }

    private async Task RefreshUpdateAsync()
    {
        // Any exception from starting the update check is ignored, so the notice below is still
        // read.
        try { App.CheckForUpdateSoon(); } catch (Exception) { }
        // A null notice becomes the default pair, which clears both the text and the link.
        var (words, url) = await UpdateNotice.ForAsync(App, Session) ?? default;
        UpdateText = words ?? "";
        UpdateNotesUrl = url;
    }

    /// <summary>
    /// The joined licence, backup and trouble texts, or null when none applies.
    /// </summary>
    [ObservableProperty] private string? _licenceBand;

    /// <summary>True when the licence needs the owner to act.</summary>
    [ObservableProperty] private bool _licenceNeedsOwner;

    /// <summary>What the owner should do about the licence, else null.</summary>
    [ObservableProperty] private string? _licenceAction;

    /// <summary>
    /// Set from LicenceWords.KeyToo for the current licence status.
    /// </summary>
    [ObservableProperty] private bool _licenceKeyToo;

    /// <summary>
    /// Cached reminder text for the day held in _reminderDay.
    /// </summary>
    private string? _reminder;

    /// <summary>The local day the reminder was last rewritten on.</summary>
    private DateOnly? _reminderDay;

    /// <summary>The backup reminder, rewritten once a day; null once there is nothing to say.</summary>
    private async Task<string?> BackupReminderAsync()
    {
        // Only owner or manager sign-ins get a backup reminder.
        if (Session is null || !Session.IsAtLeast(UserRole.Manager)) return null;
        // The day is taken in the shop's time zone, so the daily rewrite follows shop midnight.
        var today = ShopTime.Today(App.Clock, await App.TimeZoneAsync());
        // On a new day the reminder is rebuilt in full. Later on the same day it is only rechecked
        // while it is still set, so once NeededAsync returns null it stays null until the next
        // day.
        if (_reminderDay != today)
        {
            _reminderDay = today;
            _reminder = await OnlineBackupWords.ReminderAsync(App);
        }
        else if (_reminder is not null)
            _reminder = await OnlineBackupWords.NeededAsync(App);
        return _reminder;
    }

    private string? _distributorLine;
    public string? DistributorLine
    {
        get => _distributorLine;
        // Private setter; only RefreshStatusAsync sets it, and SetProperty raises the change only
        // when the value differs.
        private set => SetProperty(ref _distributorLine, value);
    }

    [ObservableProperty] private int _quickIndex;

    // GST rate changes that came due: all seen today, those already loaded into the index, and
    // those this counter applied itself.
    private IReadOnlyList<GstRateNotice> _gstToday = [];
    /// <summary>
    /// Never cleared, so the index reload happens at most once per change for the life of this
    /// object.
    /// </summary>
    private readonly HashSet<Guid> _gstLoaded = new();
    /// <summary>
    /// Also never cleared; GstRatesChangedLine uses it to decide what lower roles may see.
    /// </summary>
    private readonly HashSet<Guid> _gstHere = new();

    private async Task<string?> GstRateChangesAsync()
    {
        // With no session, or with an entry screen open, nothing is applied, and _gstToday keeps
        // the result of the previous call.
        if (Session is not { } me || EntryOpen()) return null;
        try
        {
            _gstToday = await App.Catalog.ApplyDueGstChangesAsync(me);
            // HashSet.Add returns true only for ids not yet recorded, and Count runs through every
            // notice. So one pass both records all of them and counts the new ones, and the index
            // reloads only when that count is above zero.
            if (_gstToday.Count(n => _gstLoaded.Add(n.ScheduleId)) > 0)
                await App.Index.LoadAsync();   // the new rates feed item picking
            // Remembers which changes this counter itself applied, for lower roles to see later.
            foreach (var n in _gstToday.Where(n => n.AppliedNow)) _gstHere.Add(n.ScheduleId);
            // Only changes applied during this call produce message text; ones seen before, or
            // applied elsewhere, stay silent here.
            var fresh = _gstToday.Where(n => n.AppliedNow).ToList();
            return fresh.Count == 0 ? null : string.Join(" ", fresh.Select(n => n.Words));
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException
                                   or InvalidOperationException or IOException or PrilarexException)
        { return null; }
    }

    /// <summary>Which rate changes this sign-in may see — all of them from operator up, otherwise only
    /// those this counter applied.</summary>
    private string? GstRatesChangedLine(Session s)
    {
        // Cashier or above sees every change in _gstToday; others see only the ids in _gstHere.
        // _gstToday comes from the latest RefreshStatusAsync.
        var seen = _gstToday.Where(n => s.IsAtLeast(UserRole.Cashier) || _gstHere.Contains(n.ScheduleId)).ToList();
        return seen.Count == 0 ? null : string.Join(" ", seen.Select(n => n.Words));
    }

    /// <summary>
    /// The null-forgiving operators assume sign-in has finished. The current Policy and Profile are
    /// handed over at this moment, so later changes to them do not reach an existing
    /// BillingViewModel.
    /// </summary>
    public BillingViewModel NewBilling() =>
        new(App.Billing(), Session!, Store!, Policy, Profile);

    // Every target this counter runs, grouped as on the menu.
    public static readonly IReadOnlyList<MenuGroup> Menus = new MenuGroup[]
    {
        new("Masters", new MenuEntry[]
        {
            new("Item Master", "items", HotKey: "Ctrl+I"),
            new("Ledger Master (customers)", "parties-c", HotKey: "Alt+L"),
            new("Suppliers", "parties-s"),
            new("Ledgers / Accounts", "ledgers", MinRole: UserRole.Manager),
            new("Account groups", "groups", MinRole: UserRole.Manager),
            new("Schemes (buy X get Y)", "schemes", MinRole: UserRole.Cashier),
            new("Barcode labels", "labels"),
            new("Opening stock & balances", "opening", MinRole: UserRole.Manager),
            new("Users & PINs", "users", MinRole: UserRole.Manager),
            new("Change my PIN / passphrase", "mypin"),
            new("Shop details & GST", "shop", MinRole: UserRole.Manager),
            new("Control Room (settings)", "settings", MinRole: UserRole.Manager),
            new("Invoice Terms & Conditions", "terms", MinRole: UserRole.Manager),
            new("Freeze Data", "freeze", MinRole: UserRole.Manager),
            new("Bank Details", "bankdetails", MinRole: UserRole.Manager),
            new("Operator login history", "logins", MinRole: UserRole.Manager),
            new("Operator powers", "powers", MinRole: UserRole.Manager),
            new("Item GST% / HSN updation", "gst-bulk", MinRole: UserRole.Manager),
            new("Party GST No. / State", "party-gst", MinRole: UserRole.Cashier)
        }),
        new("Transactions", new MenuEntry[]
        {
            new("Sale Bill", "sale", HotKey: "Alt+N"),
            new("Touch billing", "touch", HotKey: "Alt+T"),
            new("Modify / Reprint Bill", "billlist", HotKey: "Alt+M"),
            new("Sale Challan", "challan", HotKey: "Alt+C"),
            new("Counter Challan", "counter-challan", HotKey: "Alt+Ins"),
            new("Challans to bill", "challans"),
            new("Sale Return (credit note)", "return"),
            new("Purchase Bill", "purchase", MinRole: UserRole.Cashier, HotKey: "Alt+P"),
            new("Change a purchase bill", "purchaselist:modify", MinRole: UserRole.Cashier),
            new("Purchase Return (debit note)", "purchase-return", MinRole: UserRole.Cashier),
            new("Held bills", "held"),
            new("Stock adjustment", "stock", MinRole: UserRole.Cashier),
            new("Physical stock count", "count", MinRole: UserRole.Cashier),
            new("Home delivery orders", "deliveries"),
        }),
        new("Accounts", new MenuEntry[]
        {
            new("Receipt (from customer)", "receipt", HotKey: "Alt+U"),
            new("Payment (to supplier)", "payment", MinRole: UserRole.Cashier),
            new("Expense", "expense"),
            new("Cash / bank transfer", "contra", MinRole: UserRole.Cashier),
            new("Journal voucher", "journal", MinRole: UserRole.Manager),
            new("All vouchers", "vouchers", HotKey: "Alt+V"),
            new("Bank statement & reconciliation", "bank", MinRole: UserRole.Cashier),
            new("Single entry (cash & bank)", "single-entry", MinRole: UserRole.Cashier),
            new("Shift in shortage", "shift-shortage", MinRole: UserRole.Manager),
            new("Standard narration", "narration", MinRole: UserRole.Manager, HotKey: "Ctrl+F12"),
            new("Debit note", "debit-note", MinRole: UserRole.Cashier),
            new("Credit note", "credit-note", MinRole: UserRole.Cashier),
            new("GST payment", "gst-payment", MinRole: UserRole.Cashier),
            new("GST refund", "gst-refund", MinRole: UserRole.Cashier),
        }),
        new("Books", new MenuEntry[]
        {
            new("Cash & Bank book", "report:cashbank"),
            new("Entry books", "menu:entrybooks"),
            new("Cash book", "report:cashbook"),
            new("Bank book", "report:bankbook"),
            new("Day book", "report:daybook"),
            new("Sale register", "report:salereg"),
            new("Purchase register", "report:purreg"),
            new("Party ledger", "ledger"),
            new("Debtors outstanding", "report:custdues"),
            new("Creditors outstanding", "report:supdues"),
            new("Outstandings", "menu:outstandings", HotKey: "Alt+O"),
            new("Analytical summaries", "menu:analytics", MinRole: UserRole.Cashier),
            new("Collection reports", "menu:collections", MinRole: UserRole.Cashier),
            new("UPI collection", "report:upi", MinRole: UserRole.Cashier),
            new("Duties & Taxes", "gst-duties", MinRole: UserRole.Cashier),
        }),
        new("Stocks", new MenuEntry[]
        {
            new("Current stock", "stock-report"),
            new("Stock ledger (item)", "stockledger"),
            new("Low stock / reorder", "report:lowstock"),
            new("Near expiry", "report:expiry"),
            new("Slow moving", "report:slow"),
            new("Rack wise stock", "report:rack"),
            new("Stock Status", "report:stockstatus"),
            new("Stock & Sales Analysis", "report:stocksales"),
            new("Item Day Book", "report:itemdaybook"),
            new("Today's Gross Profit", "report:grossprofit", MinRole: UserRole.Cashier),
            new("Stock by MRP", "report:stockbymrp"),
            new("Old MRP stock", "report:oldmrp"),
        }),
        new("Daily Reports", new MenuEntry[]
        {
            new("Daily sales", "report:daily"),
            new("Mode of payment report", "report:paymodes"),
            new("Sale returns", "report:returns"),
            new("Day closing", "dayclose", MinRole: UserRole.Cashier),
        }),
        new("Reports", new MenuEntry[]
        {
            new("Item-wise sales & margin", "report:items", MinRole: UserRole.Cashier),
            new("Category-wise", "report:categories", MinRole: UserRole.Cashier),
            new("Audit log", "report:audit", MinRole: UserRole.Manager),
            new("Cut-over reconciliation", "report:cutover", MinRole: UserRole.Manager)
        }),
        new("Financial Reports", new MenuEntry[]
        {
            new("Trial balance", "report:tb", MinRole: UserRole.Manager),
            new("Profit & loss", "report:pl", MinRole: UserRole.Manager),
            new("Balance sheet", "statement:bs", MinRole: UserRole.Manager),
            new("Profit & loss (by group)", "statement:pl", MinRole: UserRole.Manager),
            new("Trial balance (by group)", "statement:tb", MinRole: UserRole.Manager),
            new("Opening balances", "statement:opening", MinRole: UserRole.Manager),
            new("Auditor reports", "menu:auditor", MinRole: UserRole.Cashier),
            new("Unchecked vouchers", "unchecked", MinRole: UserRole.Manager)
        }),
        new("GST", new MenuEntry[]
        {
            new("GST summary (sales & purchase)", "report:gst", MinRole: UserRole.Cashier),
            new("GSTR-1 (sales)", "gstr1", MinRole: UserRole.Cashier),
            new("GSTR-3B", "gstr3b", MinRole: UserRole.Cashier),
            new("GSTR-2 (purchases & 2B match)", "gstr2", MinRole: UserRole.Cashier),
            new("e-Invoice / e-Way bill status", "einvoice", MinRole: UserRole.Manager),
            new("GST Register & Returns", "gst-hub", MinRole: UserRole.Cashier),
            new("Tax Registers & Summaries", "gst-registers", MinRole: UserRole.Cashier),
            new("Internal Audit (GST checks)", "gst-checks", MinRole: UserRole.Cashier),
            new("GST Tax Rates", "gst-rates", MinRole: UserRole.Cashier),
            new("Misc. GST Returns (CMP-08, GSTR-4)", "gst-misc", MinRole: UserRole.Cashier),
            new("GSTR Settings", "gst-settings", MinRole: UserRole.Cashier)
        }),
        new("Utilities", new MenuEntry[]
        {
            new("Backup now", "backup"),
            new("Restore backup", "restore", MinRole: UserRole.Manager),
            new("Printer setup", "printer", MinRole: UserRole.Cashier, HotKey: "Ctrl+F11"),
            new("Connect to Melrotro (WhatsApp)", "connect", MinRole: UserRole.Manager),
            new("Data Import / Export", "import", MinRole: UserRole.Manager),
            new("Advanced support", "support", MinRole: UserRole.Manager),
            new("Licence information", "licence-info", MinRole: UserRole.Cashier),
            new("Operator logbook", "logbook", MinRole: UserRole.Manager)
        }),
        new("Help & Shortcuts", new MenuEntry[]
        {
            new("Change Company", "company", HotKey: "F1"),
            new("Change Financial Year", "year"),
            new("Change User", "logout", HotKey: "Ctrl+U"),
            new("Counter Challan", "counter-challan", HotKey: "Alt+Ins"),
            new("Data Entry (bill profit)", "billprofit", MinRole: UserRole.Cashier, HotKey: "Ctrl+F7"),
            new("Modify Bill", "billlist", HotKey: "Ctrl+F3"),
            new("Bill-Adjustments", "billstatus", HotKey: "Ctrl+F9"),
            new("Party List (every ledger)", "partylist", HotKey: "Ctrl+L"),
            new("Calendar", "calendar", HotKey: "Ctrl+F10"),
            new("Calculator", "calculator", HotKey: "F12"),
            new("Printer Setup", "printer", MinRole: UserRole.Cashier, HotKey: "Ctrl+F11"),
            new("Switch Over", "switchover", HotKey: "Ctrl+J"),
            new("Standard narration", "narration", MinRole: UserRole.Manager, HotKey: "Ctrl+F12"),
            new("Change Language", "language"),
            new("Show all keys", "keys", HotKey: "Ctrl+F1"),
            new("Quit", "exit", HotKey: "Ctrl+Q")
        }),
        new("Exit", new MenuEntry[]
        {
            new("About Melrotro Prilarex", "about"),
            new("Change user", "logout", HotKey: "Ctrl+U"),
            new("Exit Melrotro Prilarex", "exit", HotKey: "Ctrl+Q")
        })
    };

    /// <summary>
    /// The short list of common targets. Refusal reads roles from Menus, not from this list, so Go
    /// allows or refuses these by the matching Menus entry. Can, when given one of these entries,
    /// uses the MinRole written here.
    /// </summary>
    public static readonly IReadOnlyList<MenuEntry> QuickMenu = new MenuEntry[]
    {
        new("New sale bill", "sale", HotKey: "Alt+N"),
        new("Change a saved bill", "billlist:modify"),
        new("Purchase bill", "purchase", MinRole: UserRole.Cashier, HotKey: "Alt+P"),
        new("Change a purchase bill", "purchaselist:modify", MinRole: UserRole.Cashier),
        new("Money received", "receipt", HotKey: "Alt+U"),
        new("Money paid", "payment", MinRole: UserRole.Cashier),
        new("Cash and bank book", "report:cashbook"),
        new("Party khata (ledger)", "ledger"),
        new("Dues to collect", "report:custdues"),
        new("Stock in hand", "stock-report"),
        new("Item sales and margin", "report:items", MinRole: UserRole.Cashier),
        new("Items to reorder", "report:lowstock"),
        new("Sale register", "report:salereg"),
        new("Today's sales summary", "report:daily"),
        new("Print barcode labels", "labels"),
        new("Staff & PINs", "users", MinRole: UserRole.Manager),
        new("Quit Melrotro Prilarex", "exit", HotKey: "Ctrl+Q")
    };
}
