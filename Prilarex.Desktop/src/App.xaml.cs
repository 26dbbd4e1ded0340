/*
 * Boots the desktop shop program and opens its first screens. The full edition refuses a --demo
 * start, and a named mutex keeps one running copy per edition. It then resolves the data folders
 * and builds the shared AppServices with the printers, cash drawer, scale and an optional link to
 * a counter's server. The database is opened on a pool thread while the dispatcher stays free, and
 * the licence result is logged. Setup or sign-in follows, then the shell window. The static
 * Services, Policy and LogFolder are shared with the rest of the program, and Log writes under
 * LogFolder, which stays empty until the paths are known.
 */
using System.Diagnostics;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Remote;
using Prilarex.Data.Services;
using Prilarex.Data.Sync;
using Prilarex.Desktop.Hardware;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Starts when the class's statics initialise, so every "ms after launch" log line measures
    /// from the same point.
    /// </summary>
    static readonly Stopwatch SinceLaunch = Stopwatch.StartNew();
    public static AppServices Services { get; private set; } = null!;
    public static StorePolicy Policy { get; set; } = new();
    public static string LogFolder { get; private set; } = "";
    /// <summary>
    /// AppLog is given a delegate, so it reads LogFolder at each write rather than once; lines
    /// written after OnStartup sets the folder go there.
    /// </summary>
    static readonly AppLog FileLog = new(() => LogFolder);
    public static void Log(string message) => FileLog.Write(message);
    /// <summary>
    /// Kept in a field for the whole run and disposed only in OnExit, so the name stays claimed
    /// while the program is open.
    /// </summary>
    Mutex? _single;

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        LookResources.Apply(Resources);
        // The check runs before the mutex is taken, so a refused --demo start never blocks a
        // normal start. Logging it is best effort: if the log folder cannot be reached, the
        // message is still shown.
        if (!Edition.IsDemo && e.Args.Contains("--demo"))
        {
            try { LogFolder = new AppPaths().Logs; Log("Start: Prilarex.exe --demo refused: Practice mode is not part of Melrotro Prilarex; nothing was opened"); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }
            System.Windows.MessageBox.Show(
                "Practice mode is not part of Melrotro Prilarex, so nothing was opened.\n\n" +
                "To bill, open Melrotro Prilarex from the desktop. For a demo, your distributor has Melrotro Prilarex Demo.",
                "Melrotro Prilarex", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            Shutdown();
            return;
        }
        // Each edition has its own name, so Demo and the full edition can run side by side. The
        // Local\ prefix scopes the name to the Windows session. owned is false when another
        // process already holds the name.
        _single = new Mutex(true, Edition.IsDemo ? @"Local\Prilarex.App.Demo" : @"Local\Prilarex.App", out var owned);
        if (!owned)
        {
            System.Windows.MessageBox.Show("Melrotro Prilarex is already open. Look for it on the taskbar.", "Melrotro Prilarex");
            Shutdown();
            return;
        }
        AppPaths paths;
        // Building the paths throws UnauthorizedAccessException when this Windows account may not
        // open the shop data.
        try { paths = new AppPaths(Edition.IsDemo); }
        catch (UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(
                $"This Windows account ({Environment.UserName}) is not allowed to open the shop data on this computer.\n\n" +
                "Sign in to Windows with the shop's account, or ask support to add this account to \"Prilarex Shop Users\".",
                "Melrotro Prilarex", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            Shutdown();
            return;
        }
        LogFolder = paths.Logs;
        // Registered only after LogFolder is set, so crash details land in this shop's log folder.
        DispatcherUnhandledException += OnUnhandled;
        KeyMap.TypeNumPadDigits();
        var counterFolder = Edition.IsDemo ? null : CounterLink.Load(paths);
        // This is true unless this is Demo or PRILAREX_SYNC_INPROC is exactly "1". For example, a
        // value of "1" gives false, and a value of "yes" gives true.
        var dockOwnsSync = !Edition.IsDemo && System.Environment.GetEnvironmentVariable("PRILAREX_SYNC_INPROC") != "1";
        var remoteLink = counterFolder is null ? null : CounterLink.Connect(counterFolder);
        // The printer, drawer and scale get lambdas that read Policy on each use. A printer name
        // or scale port changed later in the session then applies without rebuilding the services.
        Services = new AppServices(paths, null, new WindowsReceiptPrinter(() => Policy.PrinterName, () => Policy.InvoicePrinterName),
            new PrinterCashDrawer(() => Policy.PrinterName),
            new SerialScale(() => (Policy.ScalePort, Policy.ScaleBaud)),
            remoteLink: remoteLink,
            dockOwnsSync: dockOwnsSync,
            log: Log);
        Services.LabelPrinter = new WindowsLabelPrinter();
        if (counterFolder is null)
            Services.Disk = DiskSpace.For(paths.DataDir, Log);
        // Skipped for counters, Demo, and when PRILAREX_DATA points the data elsewhere.
        if (counterFolder is null && !Edition.IsDemo && Environment.GetEnvironmentVariable("PRILAREX_DATA") is null)
            Services.Install = new InstallCheck(new WindowsInstallProbe(paths.DataDir), dockOwnsSync, Log);
        // Three layers, because the shop must always have a screen it can read:
        // 1. The starting window appears when the data is not ready at once. Windows flags
        //    a window that takes an app longer than 5 seconds to open as "not responding",
        //    and shop data can take longer than that after an upgrade. The window says
        //    what is happening.
        // 2. The work runs on a thread pool thread.
        // 3. The main window opens on the dispatcher when the work has finished and the
        //    starting window has gone, so no event is captured before the handlers
        //    exist, and so a main window can never appear underneath the starting one.
        var starting = new StartingWindow();
        // StartAsync runs on a pool thread. It races a 2500 ms delay: if opening takes 1 s, the
        // starting window never appears; if it takes 4 s, the window shows at 2.5 s until the
        // finally block closes it.
        var upgrade = Task.Run(() => Services.StartAsync());
        var done = await Task.WhenAny(upgrade, Task.Delay(2500));
        if (done != upgrade)
            starting.Show();
        try
        {
            // Awaiting the task rethrows any failure from StartAsync into the catch blocks below.
            // upgraded names each upgrade that was applied.
            var upgraded = await upgrade;
            Log($"Start: database ready {SinceLaunch.ElapsedMilliseconds} ms after launch");
            if (upgraded.Count > 0)
                Log("Database upgraded: " + string.Join(", ", upgraded));
        }
        // The data moved to the server between this check and the open: the same sentence,
        // with the button that finishes the join.
        catch (PrilarexException ex) when (ex.Message == "This shop's data has moved to the Melrotro Prilarex server. Use this computer as a counter of the server; nothing can be saved in the old single-PC data.")
        {
            // This branch matches on the exact message text, so any change to that wording where
            // it is thrown sends the case to the general catch instead.
            if (System.Windows.MessageBox.Show(ex.Message + "\n\nConnect this PC to the server now? (If a move to the server was " +
                "interrupted, this finishes it.)", "Melrotro Prilarex", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information) == System.Windows.MessageBoxResult.Yes)
            {
                // move is true while ShopMove reports the data as not yet moved, so pairing also
                // finishes an interrupted move. An empty Result shows the default success
                // sentence.
                var pair = new PairWindow(Services, move: !ShopMove.IsMoved(paths));
                if (pair.ShowDialog() == true)
                    System.Windows.MessageBox.Show((pair.Result == "" ? "This PC is now a counter of the Melrotro Prilarex server." : pair.Result) + "\n\nStart Melrotro Prilarex again and sign in.",
                        "Melrotro Prilarex");
            }
            // The program ends whatever the answer, so the next start opens as a counter.
            Shutdown(); return;
        }
        catch (Exception ex)
        {
            Log(ex.ToString());
            // A rollback is reported only for local, non-Postgres data, and only when the upgrade
            // marker file is still present.
            var upgradeRolledBack = !Services.IsRemote && !Services.Dbs.IsPostgres && File.Exists(Services.Backup.UpgradeMarkerFile);
            System.Windows.MessageBox.Show(
                StartupMessages.OpenFailed(ex, Environment.UserName, upgradeRolledBack),
                "Melrotro Prilarex", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Shutdown(); return;
        }
        finally
        {
            // This runs on success and on both failure paths. Closing a window that was never
            // shown is harmless.
            starting.Close();
        }
        if (Licence.TestKey is not null)
            Log("TEST BUILD: not for shops: it also accepts licences from a test Prilarex Cloud");
        var lic = Services.Licence;
        if (lic is not null)
        {
            // A failed licence check is only logged, and start-up continues to sign-in.
            try
            {
                var status = await lic.CheckAsync();
                Log($"Licence: {status.State}" + (status.Licence is { } b
                    ? $", until {b.ValidUntil:yyyy-MM-dd}{(status.Expired ? " (ended)" : "")}, key {b.KeyId}" : ""));
            }
            catch (Exception ex) when (ex is PrilarexException or Microsoft.Data.Sqlite.SqliteException or InvalidOperationException or Microsoft.EntityFrameworkCore.DbUpdateException)
            { Log($"Licence check failed: {ex.Message}"); }
        }
        // This holds a screen that setup asks for; the shell navigates to it after it is shown.
        string? then = null;
        // A client of a server needs no setup: it signs in with a username the server
        // already has, so do not gate it behind the setup screen.
        Session? session;
        if (!Services.IsRemote && !await Services.Setup.IsInitialisedAsync())
        {
            var setup = new SetupWindow(Services);
            session = setup.ShowDialog() == true ? setup.Session : null;
            then = setup.Then;
        }
        else
        {
            // An unfinished "Restore my shop" is offered first. Completing it shuts the program
            // down for a fresh start, and cancelling falls through to sign-in.
            if (await ShopRestoreViewModel.UnclaimedAsync(Services) is not null)
            {
                Log("Start: Restore my shop did not finish taking the shop's licence on this computer; asking to finish it");
                if (new RestoreShopWindow(Services, unclaimed: true).ShowDialog() == true)
                { Shutdown(); return; }
            }
            var login = new LoginWindow(Services);
            login.ContentRendered += (_, _) => Log($"Start: sign-in window {SinceLaunch.ElapsedMilliseconds} ms after launch");
            session = login.ShowDialog() == true ? login.Session : null;
        }
        // Cancelling setup or sign-in leaves session null and ends the program.
        if (session is null)
        {
            Shutdown();
            return;
        }
        // This may return a different session after the user changes a secret that must be
        // changed.
        session = ChangeSecretWindow.IfRequired(Services, session);
        var main = new ShellWindow(Services);
        MainWindow = main;
        // The window is shown only after StartAsync has loaded it for this session.
        await main.StartAsync(session);
        main.Show();
        if (then is not null) main.Go(then);
        // The stopwatch counts from class initialisation. The process start time also includes
        // runtime loading, so the second number is the larger one.
        Log($"Start: main window {SinceLaunch.ElapsedMilliseconds} ms after launch (process {(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds:0} ms incl. runtime load)");
    }

    void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception.ToString());
        System.Windows.MessageBox.Show(
            "Something went wrong on this screen. Your saved bills are safe.\nPress OK and continue; if it repeats, call support.",
            "Melrotro Prilarex", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        // Marking the exception handled keeps the program running after the warning, instead of
        // letting WPF end it.
        e.Handled = true;
    }

    /// <summary>
    /// Disposing closes the mutex handle, freeing the name for the next launch.
    /// </summary>
    protected override void OnExit(System.Windows.ExitEventArgs e)
    { _single?.Dispose(); base.OnExit(e); }
}
