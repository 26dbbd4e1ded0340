using Prilarex.Data;
using Prilarex.Data.Remote;
using Prilarex.Data.Services;
using Prilarex.Data.Services.Imports;
using Prilarex.Data.Sync;

namespace Prilarex.Presentation;

/// <summary>
/// The application's services, wired once. Both the counter and the back office work against
/// these. Constructing needs no database.
/// A counter builds the same object graph over <see cref="ServerConnection"/> instead —
/// every service forwarded to the server; nothing opens a database here.
/// </summary>
public sealed class AppServices {
    public AppPaths Paths { get; }
    public DbFactory Dbs { get; }
    public IClock Clock { get; }

    // The data side: local services, or forwarded to the server on a counter.
    public SetupService Setup { get; }
    public SalesService Sales { get; }
    public PurchaseService Purchases { get; }
    public InventoryService Inventory { get; }
    public AccountsService Accounts { get; }
    public CatalogService Catalog { get; }
    public ReportService Reports { get; }
    public BackupService Backup { get; }
    public ImportService Imports { get; }
    /// <summary>The old-software readers, one per old software.</summary>
    public OldSoftwareReaders? OldSoftwareReaders { get; set; }
    /// <summary>Inspects a chosen file.</summary>
    public IOldSoftwareImporter? OldSoftwareImporter { get; set; }
    /// <summary>CSV exports.</summary>
    public IDataExports? DataExports { get; set; }
    public DraftService Drafts { get; }
    public ReceiptService Receipts { get; }
    public DeliveryService Deliveries { get; }
    public BankReconciliationService Bank { get; }
    public LedgerService Ledgers { get; }
    public StatementService Statements { get; }
    public ISyncControl Sync { get; }
    public LicenceService Licence { get; }
    /// <summary>The shop's HTTP handler, shared with the licence client — <c>null</c> falls
    /// back to HttpClient's default. The update check reads the same connection.</summary>
    internal System.Net.Http.HttpMessageHandler? HttpHandler => _http;

    /// <summary>
    /// Refreshes the QR data in the background, without waiting — at most once every six
    /// hours.
    /// </summary>
    public void RefreshMelrotroQrSoon() {
        // A counter never holds the company.
        if (IsRemote) return;
        // The six-hour limit is kept in memory only, so every start of the app asks once.
        if (DateTime.UtcNow - _qrAsked < TimeSpan.FromHours(6)) return;
        _qrAsked = DateTime.UtcNow;
        _ = Task.Run(() => MelrotroQr.RefreshAsync(Dbs, _http));
    }

    /// <summary>
    /// The server's version notice — checked in the background once per
    /// shop-day of running. Opening Settings awaits the same task; the banner binds the answer.
    /// </summary>
    public void CheckForUpdateSoon() {
        // A counter does not ask.
        if (IsRemote) return;
        // The day is the shop's own day in its time zone, so the check runs again at the shop's
        // midnight rather than at UTC midnight.
        DateOnly today = ShopTime.Today(Clock, TimeZone);
        if (_updateAskedDay == today) return;
        _updateAskedDay = today;
        UpdateCheck = Task.Run(() => UpdateNotice.CheckAsync(this));
    }

    int _syncQueued;
    System.Net.Http.HttpMessageHandler? _http;
    DateTime _lastNudge = DateTime.MinValue;
    DateTime _qrAsked = DateTime.MinValue;
    DateOnly? _updateAskedDay;

    /// <summary>
    /// Asks the sync engine to run soon: a bill saved, a stock move, a setting. Rapid bursts
    /// collapse into one run, and a run is at most once per 20 s — a busy day is at most
    /// three runs a minute. Nothing happens without a linked unit or a configured cloud hub.
    /// </summary>
    public void SyncSoon() {
        // Only the caller that turns the flag from 0 to 1 schedules a run; calls that come while a
        // run is queued return at once, and a burst of saves makes one run.
        if (System.Threading.Interlocked.Exchange(ref _syncQueued, 1) == 1) return;
        _ = Task.Run(async () => {
            try {
                // The wait counts from the last run: if that run was 5 s ago, this one waits 15 s.
                // After 20 s or more it goes at once.
                TimeSpan wait = TimeSpan.FromSeconds(20) - (DateTime.UtcNow - _lastNudge);
                if (wait > TimeSpan.Zero) await Task.Delay(wait);
                // The flag is cleared before the run, not after it, so a save made during the run
                // queues the next run rather than being missed.
                System.Threading.Interlocked.Exchange(ref _syncQueued, 0);
                _lastNudge = DateTime.UtcNow;
                // No unit linked and no cloud configured? Then there is nothing to attempt.
                if (await Sync.MelrotroLinkAsync() == null && await Sync.ConfigAsync() == null) return;
                await Sync.RunOnceAsync();
            } catch (Exception) {
                // A failed run clears the flag too; otherwise no later SyncSoon could ever queue
                // another run.
                System.Threading.Interlocked.Exchange(ref _syncQueued, 0);
            }
        });
    }
    /// <summary>
    /// The shop's product index — refreshed in the background after each save, so a search
    /// keystroke matches in memory.
    /// </summary>
    public ProductIndex Index { get; }
    /// <summary>This computer's own books — the billing counter's search model; a counter reads the same queries off its server.</summary>
    public QueryService Queries { get; }
    /// <summary>See <see cref="IReceiptPrinter"/>.</summary>
    public IReceiptPrinter Printer { get; set; }
    /// <summary>
    /// Loaded from counter-devices.json in the data folder at construction.
    /// </summary>
    public CounterSettings Counter { get; }
    public LabelService Labels { get; }
    public ICashDrawer Drawer { get; set; }
    public IScale Scale { get; set; }
    /// <summary>
    /// This shop's folder's free space — absent where there is no measurement. Whoever runs
    /// the computer sets it, like Printer and Drawer.
    /// </summary>
    public DiskSpace? Disk { get; set; }
    /// <summary>
    /// The setup's install check; absent where there is nothing to check. Whoever runs the
    /// computer sets it, like Disk.
    /// </summary>
    public InstallCheck? Install { get; set; }
    /// <summary>
    /// The install check's warning lines, one per line — empty where there is nothing to say
    /// (a counter, a demo, none set).
    /// </summary>
    public async Task<string?> InstallWarningAsync(Store? store = null) {
        var check = Install;
        // Holding the check in a local means a change to Install during the await cannot swap the
        // check out partway through.
        if (check is null || Paths.IsDemo || IsRemote) return "";
        store ??= (await Setup.ContextAsync()).Store;
        if (store.IsDemo) return "";
        var day = ShopTime.Today(Clock, TimeZone);
        // The check runs off the calling thread, because it reads the disk.
        var lines = await Task.Run(() => check.Lines(day));
        return string.Join("\n", lines);
    }
    /// <summary>
    /// Whether the setup must refuse to run: the install check finds the data open elsewhere.
    /// Never on a counter or a demo.
    /// </summary>
    public bool SetupRefused => Install is { } load && !Paths.IsDemo && !IsRemote && load.DataOpen();

    /// <summary>
    /// Present only when this process is a counter: every service is forwarded over this
    /// connection, and nothing here opens a database.
    /// </summary>
    public ServerConnection? Server { get; }
    public bool IsRemote => Server is not null;

    /// <summary>
    /// Whether this computer offers the server mode: the PRILAREX_SERVER_MODE environment
    /// variable set to 1.
    /// </summary>
    public static bool ServerModeOffered =>
        Environment.GetEnvironmentVariable("PRILAREX_SERVER_MODE") == "1";

    /// <summary>
    /// The company a counter's session is signed into. Absent on a shop's own computer and
    /// before a counter signs in.
    /// </summary>
    public CompanyDto? Company { get; private set; }
    /// <summary>
    /// The working year's book lists: the signed-in shop building one from its own catalog,
    /// a counter taking it off its server — the start screens bind both.
    /// </summary>
    public BooksYear? WorkingYear { get; set; }
    /// <summary>
    /// The company this computer last signed into, so reopening the app lands back on that
    /// company.
    /// </summary>
    public Guid? LastCompanyId { get; set; }
    /// <summary>
    /// Raised after a counter signs into a different company: the product index has been
    /// reset and the time zone forgotten, and every VM caching company data listens to this
    /// event.
    /// </summary>
    public event Action? CompanyChanged;

    /// <summary>
    /// Signs a counter's session into a company and makes everything downstream — the
    /// session token, the company display — the company's. On a switch the product
    /// index resets, the time zone is asked again and the working year is dropped.
    /// </summary>
    public async Task<Session> SignInRemoteAsync(CompanyDto company, string username,
        string secret) {
        if (Server is null) throw new InvalidOperationException("Not a counter.");
        // The previous session ends first.
        if (Server.SessionToken is not null) {
            try {
                await Server.SendAsync(System.Net.Http.HttpMethod.Delete, "api/session",
                    cancellationToken: default);
            } catch (Exception e) when (e is IOException or PrilarexException) { }
        }
        // The token is cleared before the POST, so that a failed sign-in leaves no stale token
        // behind.
        Server.SessionToken = null;
        var result = await Server.PostAsync<SignedInDto>("api/session",
            new SignInDto(company.Id, username, secret));
        Server.SessionToken = result.Token;
        // This is also true for the first sign-in, when Company is still null, so the first
        // sign-in resets the index as well.
        bool switched = Company?.Id != company.Id;
        Company = company;
        LastCompanyId = company.Id;
        if (switched) {
            Index.Reset();
            // Clearing the zone makes the next TimeZoneAsync ask the new company; until then
            // TimeZone reads the default.
            _timeZone = null;          // the new company's zone, asked of it
            CompanyChanged?.Invoke();
        }
        // A different company means a different calendar: the start screens must ask the
        // new company's year again rather than show the old one's.
        if (switched) WorkingYear = null;
        return result.Session;
    }

    // The signed-out session: every caller ends the session it holds — the same reference
    // ends once. A different session passes through.
    Session? _signedOut;

    /// <summary>
    /// Ends a session. Idempotent for the same session. A shop's own computer
    /// signs out through its setup; a counter ends its server session and drops the token.
    /// </summary>
    public async Task SignOutAsync(Session s) {
        // Only the session object that was last signed out is skipped; signing out a different
        // session, even an equal one, goes through.
        if (ReferenceEquals(_signedOut, s)) return;
        _signedOut = s;
        if (Server is null) { await Setup.SignOutAsync(s); return; }
        string? token = Server.SessionToken;
        if (token is null) return;
        try {
            await Server.SendAsync(System.Net.Http.HttpMethod.Delete, "api/session",
                cancellationToken: default);
        } catch (Exception e) when (e is IOException or PrilarexException) { }
        // The token is cleared only if it is still the one this call ended; a sign-in that
        // finished while the DELETE was in flight keeps its new token.
        if (Server.SessionToken == token) Server.SessionToken = null;
    }

    /// <summary>
    /// The company's TimeZone, kept after the first shop-context read; "Asia/Kolkata" until
    /// read.
    /// </summary>
    string? _timeZone;
    public string TimeZone => _timeZone ?? "Asia/Kolkata";

    /// <summary>Reads — and on first use keeps — the company TimeZone.</summary>
    public async Task<string> TimeZoneAsync() =>
        _timeZone ??= (await Setup.ContextAsync()).Store.TimeZone;

    public AppServices(AppPaths paths, IClock? clock = null,
        IReceiptPrinter? printer = null, ICashDrawer? drawer = null, IScale? scale = null,
        System.Net.Http.HttpMessageHandler? http = null, DbFactory? dbs = null,
        bool dockOwnsSync = false, ServerConnection? remoteLink = null,
        Func<string?>? machineId = null, IReadOnlyList<string>? licenceKeys = null,
        Action<string>? log = null) {
        Paths = paths;
        Clock = clock ?? new SystemClock();
        Log = log;
        _http = http;
        // The link to the shop's server, on a counter: the Desktop reads it from counter.json.
        var server = remoteLink;
        Server = server;
        Counter = CounterSettings.Load(
            System.IO.Path.Combine(paths.DataDir, "counter-devices.json"));
        if (server is not null) {
            // One log for the whole app, unless the connection already has one.
            server.Log ??= log;
            // A counter holds no database.
            T Remote<T>(params object[] args) where T : class =>
                RemoteServices.Create<T>(server, args);
            Dbs = new RemoteServices.NoDatabase();
            Setup = Remote<SetupService>(Dbs, Clock);
            Sales = Remote<SalesService>(Dbs, Clock);
            Purchases = Remote<PurchaseService>(Dbs, Clock);
            Inventory = Remote<InventoryService>(Dbs, Clock);
            Accounts = Remote<AccountsService>(Dbs, Clock);
            Catalog = Remote<CatalogService>(Dbs, Clock);
            Reports = Remote<ReportService>(Dbs);
            Drafts = Remote<DraftService>(Dbs, Clock);
            Receipts = Remote<ReceiptService>(Dbs);
            Deliveries = Remote<DeliveryService>(Dbs, Clock);
            Bank = Remote<BankReconciliationService>(Dbs, Clock);
            Labels = Remote<LabelService>(Dbs, Clock);
            Queries = Remote<QueryService>(Dbs, Clock);
            Ledgers = Remote<LedgerService>(Dbs, Clock);
            Statements = Remote<StatementService>(Dbs, Clock);
            // Drafts kept beside the counter's own settings, one line per company.
            Drafts = new CounterDrafts(Drafts,
                System.IO.Path.Combine(paths.DataDir, "drafts"), () => Company?.Id, Clock);
            Sync = new RemoteSyncControl(server);
        } else {
            Dbs = dbs ?? new DbFactory(paths.Database);
            Setup = new SetupService(Dbs, Clock);
            Sales = new SalesService(Dbs, Clock);
            Purchases = new PurchaseService(Dbs, Clock);
            Inventory = new InventoryService(Dbs, Clock);
            Accounts = new AccountsService(Dbs, Clock);
            Catalog = new CatalogService(Dbs, Clock);
            Reports = new ReportService(Dbs);
            Drafts = new DraftService(Dbs, Clock);
            Receipts = new ReceiptService(Dbs);
            Deliveries = new DeliveryService(Dbs, Clock);
            Bank = new BankReconciliationService(Dbs, Clock);
            Labels = new LabelService(Dbs, Clock);
            Queries = new QueryService(Dbs, Clock);
            // The balance readers: queries only, nothing posted here.
            Ledgers = new LedgerService(Dbs, Clock);
            // Party statements: read-only over the books, the same service a counter talks to the server for.
            Statements = new StatementService(Dbs, Clock);
            // The licence reads the sync token; when the service runs sync, it gets none.
            Func<string?>? serviceToken = dockOwnsSync ? null
                : () => {
                    // A corrupt token file must not crash the app — it reads as no token.
                    try { return new FileCredentialStore(paths.Token).Read(); }
                    catch (IOException) { return null; }
                    catch (UnauthorizedAccessException) { return null; }
                };
            Licence = new LicenceService(Dbs, Clock, machineId, licenceKeys, log, http, serviceToken);
            ISyncControl control;
            if (!dockOwnsSync)
                control = new LocalSyncControl(Dbs,
                    new SyncClient(Dbs, new FileCredentialStore(paths.Token), http, Clock, Licence)
                        { FreeDiskBytes = () => Disk?.FreeBytes() },
                    Clock);
            else
                // The service's own run refuses while the setup is refused.
                control = new PipeSyncControl(PipeSyncControl.PipeName(paths.IsDemo),
                    new SyncClient(Dbs, NoCredentials.Instance, http, Clock, licence: null))
                        { MayStart = () => !SetupRefused };
            Sync = control;
        }
        // These are built after both branches, so on a counter they also sit over the NoDatabase
        // factory.
        Backup = new BackupService(Dbs, Clock, paths.Backups);
        Imports = new ImportService(Dbs, Clock, Inventory, Accounts);
        OldSoftwareImporter = new ImportServiceImporter(Imports);
        OldSoftwareReaders = new OldSoftwareReaders(
            [
                new RegisteredReader(OldSoftware.Marg, new MargExcelReader()),
                new RegisteredReader(OldSoftware.Busy, new BusyExcelReader()),
                new RegisteredReader(OldSoftware.Tally, new TallyXmlReader()),
            ],
            // The import dialog's picker filter and the pre-check both ask the reader the
            // name alone cannot answer.
            [path => new Prilarex.Data.Services.Purchases.MargInvoiceCsvReader().CanRead(path)]);
        DataExports = new DataExportsAdapter(new Prilarex.Data.Services.Exports.ExportService(Dbs, Clock));
        Index = new ProductIndex(Queries);
        Printer = printer ?? new SimulatedPrinter();
        Drawer = drawer ?? new SimulatedDrawer();
        Scale = scale ?? new SimulatedScale();
    }

    /// <summary>
    /// The billing counter's wiring.
    /// </summary>
    public BillingServices Billing() => new() {
        Sales = Sales, Catalog = Catalog, Drafts = Drafts, Queries = Queries,
        Receipts = Receipts, Setup = Setup, Index = Index, Printer = Printer,
        Drawer = Drawer, Scale = Scale, Clock = Clock, Dbs = Dbs, Disk = Disk,
        Accounts = Accounts, Clipboard = BillCopies, Log = Log,
        // Only where this computer holds the licence; a counter has none.
        NewBillRefusal = Licence is { } licence
            ? async () => LicenceWords.NewBillRefusal(await licence.CheckAsync())
            : null,
    };

    public ILabelPrinter LabelPrinter { get; set; } = new SimulatedLabelPrinter();
    public BillClipboard BillCopies { get; } = new();
    public string RunningVersion { get; set; } = AboutInfo.Version;
    /// <summary>
    /// The in-flight update notice check. <see cref="Task.CompletedTask"/> before any check,
    /// so callers await it without a null test.
    /// </summary>
    public Task UpdateCheck { get; private set; } = Task.CompletedTask;
    public Action<string>? Log { get; }

    /// <summary>
    /// Opens the data and applies any pending migrations, returning the migrations applied.
    /// <paramref name="waitForIndex"/> lets startup wait for the first index load.
    /// </summary>
    public async Task<IReadOnlyList<string>> StartAsync(bool waitForIndex = true) {
        // A counter opens no database: the shop's computer migrates and loads its own.
        if (IsRemote) return [];
        // Data that has moved to the server is served to counters only — nothing can be
        // saved in the old data.
        if (!Dbs.IsPostgres && PostingScope.MovedState(Dbs.Path) is not null)
            throw new PrilarexException("This shop's data has moved to the Melrotro Prilarex server. Use this computer as a counter of the server; nothing can be saved in the old single-PC data.");
        var applied = await SetupService.MigrateAsync(Dbs, Backup, Log);
        await using (var db = Dbs.Create()) {
            // The same refusal is checked again inside the database after migrating, because the
            // moved state may be recorded there rather than beside the file.
            if (await SettingsStore.GetAsync(db, "migration.state") is not null)
                throw new PrilarexException("This shop's data has moved to the Melrotro Prilarex server. Use this computer as a counter of the server; nothing can be saved in the old single-PC data.");
        }
        // An initialised shop loads the product index, so the first keystroke hits a warm
        // index.
        if (await Setup.IsInitialisedAsync()) {
            // When waitForIndex is false the load goes on in the background; the task is not
            // awaited here, so its faults do not reach this caller.
            var load = Index.EnsureLoadedAsync();
            if (waitForIndex) await load;
        }
        return applied;
    }
}
