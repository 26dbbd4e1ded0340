/*
 * Starts the Worker as its own dotnet process over a freshly migrated and initialised temporary
 * data folder, passing the folder and a unique pipe name through environment variables. The test
 * polls the backup list until a "daily" backup appears or sixty seconds pass, then talks to the
 * worker over the named pipe. The finally block kills the whole process tree, so a failed
 * assertion leaves no worker running.
 */
using System.Diagnostics;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Sync;
using Prilarex.Worker;

namespace Prilarex.Tests;

/// <summary>The Worker as its users start it: its own program over a data folder with a set-up shop.</summary>
public class WorkerTests
{
    [Fact]
    public async Task Worker_takes_the_days_backup_and_answers_its_pipe()
    {
        // A random eight-character suffix keeps separate runs from sharing a data folder.
        var paths = new AppPaths(false, Path.Combine(Path.GetTempPath(), "prx-worker-" + Guid.NewGuid().ToString("N")[..8]));
        var dbs = new DbFactory(paths.Database);
        await SetupService.MigrateAsync(dbs);
        await new SetupService(dbs, new SystemClock()).InitialiseAsync(new StoreSetupRequest(
            "S1", "Worker Shop", "Main Road", "9876543210", "", "27", TaxRegime.Unregistered,
            "Owner", "owner", "Worker#Pass2026", "PC1"));

        var pipe = "prx-test-" + Guid.NewGuid().ToString("N")[..8];
        var start = new ProcessStartInfo("dotnet", [typeof(SyncWorker).Assembly.Location])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["PRILAREX_DATA"] = paths.DataDir;
        start.Environment["PRILAREX_PIPE"] = pipe;
        using var worker = Process.Start(start)!;
        worker.OutputDataReceived += (_, _) => { };
        worker.ErrorDataReceived += (_, _) => { };
        // Both redirected streams are read asynchronously so the child cannot block on a full
        // output buffer.
        worker.BeginOutputReadLine();
        worker.BeginErrorReadLine();
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!new BackupService(dbs, new SystemClock(), paths.Backups).List().Any(m => m.Reason == "daily")
                   && DateTime.UtcNow < deadline)
                await Task.Delay(500);
            // Single also fails if the worker took the daily backup more than once.
            Assert.Single(new BackupService(dbs, new SystemClock(), paths.Backups).List(), m => m.Reason == "daily");

            var control = new PipeSyncControl(pipe, new SyncClient(dbs, new FileCredentialStore(paths.Token)))
            { MayStart = () => false };
            Assert.StartsWith("running as ", await control.ServiceStateAsync());
            Assert.Equal(SyncState.NotConfigured, (await control.RunOnceAsync()).State);
        }
        finally
        {
            worker.Kill(entireProcessTree: true);
        }
    }
}
