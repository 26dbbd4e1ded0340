using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Sync;
using Prilarex.Worker;

// The worker's start: the generic host with SyncWorker as its one hosted service. It runs as the
// Windows service the desktop looks for (ServiceHealth.Name), and as a plain process elsewhere;
// PRILAREX_DATA points AppPaths at another data folder.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = ServiceHealth.Name);
builder.Services.AddSingleton(new AppPaths(Edition.IsDemo));
builder.Services.AddHostedService<SyncWorker>();
builder.Build().Run();
