using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using Prilarex.Data;
using Prilarex.Data.Remote;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>
/// The shop's server stand-in (stubs/server), started as its own process on a free port over a
/// fresh PostgreSQL database that holds a set-up shop with one item, and stopped after the tests.
/// </summary>
public sealed class ShopServer : IAsyncLifetime
{
    Process? _process;

    /// <summary>The server's address, as a counter's pair screen takes it.</summary>
    public string Url { get; private set; } = "";

    /// <summary>The item the server's shop sells.</summary>
    public Guid Salt { get; private set; }

    public async Task InitializeAsync()
    {
        var dbs = DbFactory.FromSpec(await Shops.NewPgSpecAsync());
        var shop = new AppServices(Shops.NewFolder(), dbs: dbs);
        await shop.StartAsync();
        await shop.Setup.InitialiseAsync(Shops.Request());
        var owner = await shop.Setup.SignInAsync(Shops.Owner, Shops.Secret);
        Salt = await shop.Catalog.SaveProductAsync(owner, new ProductEdit { Name = "Tata Salt 1kg", SalePrice = 28, Mrp = 28, TaxRate = 5 });

        // The stand-in's build output, which the test project names (Prilarex.Tests.csproj).
        var dll = Path.GetFullPath(typeof(ShopServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ServerStub").Value!);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"https://127.0.0.1:{port}";

        // The dotnet host that runs these tests runs the stand-in too.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--urls", Url, "--Pg", ((PgDbFactory)dbs).ConnectionString }) start.ArgumentList.Add(a);
        _process = Process.Start(start)!;
        var ready = new TaskCompletionSource();
        var said = new System.Text.StringBuilder();
        _process.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("Listening on") == true) ready.TrySetResult(); };
        _process.ErrorDataReceived += (_, e) => said.AppendLine(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        if (await Task.WhenAny(ready.Task, _process.WaitForExitAsync(), Task.Delay(TimeSpan.FromSeconds(60))) != ready.Task)
            throw new InvalidOperationException("The server stand-in did not start: " + said);
    }

    public Task DisposeAsync()
    {
        if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true);
        _process?.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>A one-time code from the server's admin call ("pair-code" or "migration-code").</summary>
    public async Task<string> CodeAsync(string kind)
    {
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        var answer = await (await http.PostAsync($"{Url}/api/admin/{kind}", null)).EnsureSuccessStatusCode()
            .Content.ReadFromJsonAsync<Dictionary<string, string>>();
        return answer!["code"];
    }

    /// <summary>
    /// A counter's data folder paired with the server as the pair window pairs it: the fingerprint
    /// read, a code from the server, counter.json saved; and its connection, as the program builds it.
    /// </summary>
    public async Task<(AppPaths Paths, ServerConnection Server)> PairAsync(string name)
    {
        var paths = Shops.NewFolder();
        var fingerprint = await CounterLink.FingerprintAsync(Url);
        await CounterLink.PairAsync(paths, Url, await CodeAsync("pair-code"), name, fingerprint);
        return (paths, CounterLink.Connect(CounterLink.Load(paths)!));
    }

    /// <summary>A counter signed into the server's shop as its owner.</summary>
    public async Task<(AppServices App, Session Owner)> CounterAsync(string name)
    {
        var (paths, server) = await PairAsync(name);
        var app = new AppServices(paths, remoteLink: server);
        var company = (await server.GetAsync<List<CompanyDto>>("api/companies")).Single(c => c.Name == Shops.Request().Name);
        return (app, await app.SignInRemoteAsync(company, Shops.Owner, Shops.Secret));
    }
}

/// <summary>A counter of the shop's server, through the program's own classes.</summary>
public class CounterTests(ShopServer server) : IClassFixture<ShopServer>
{
    [Fact]
    public async Task A_paired_counter_signs_in_saves_a_sale_bill_and_finds_it_in_the_bill_list()
    {
        var (counter, owner) = await server.CounterAsync("Counter 2");
        Assert.Equal(UserRole.Owner, owner.Role);

        var bill = await counter.Sales.PostSaleAsync(owner, new SaleRequest
        {
            IdempotencyKey = Guid.NewGuid().ToString(),
            // A walk-in customer's blanks, as the billing screen sends them.
            WalkInName = "", WalkInMobile = "", WalkInAddress = "", WalkInStateCode = "", Narration = "",
            Lines = [new SaleLineRequest { ProductId = server.Salt, Unit = "PCS", Qty = 2 }],
        });
        Assert.Equal(56m, bill.Total);

        var list = new BillListViewModel(counter, session: owner) { Kind = BillKind.Sale };
        await list.StartAsync();
        var row = Assert.Single(list.Bills, b => b.Doc.Id == bill.DocumentId);
        Assert.Equal((bill.DocNo, 56m), (row.Doc.DocNo, row.Doc.Total));
    }

    [Fact]
    public async Task A_counters_first_bill_saved_before_any_autosave_leaves_a_clear_screen()
    {
        var (counter, owner) = await server.CounterAsync("Counter 4");
        var shell = new ShellViewModel(counter);
        await shell.SignedInAsync(owner);
        // The bill screen as NewBilling builds it, but saved before any autosave: its pause never ends.
        var b = counter.Billing();
        var bill = new BillingViewModel(new BillingServices
        {
            Sales = b.Sales, Catalog = b.Catalog, Drafts = b.Drafts, Queries = b.Queries, Receipts = b.Receipts,
            Setup = b.Setup, Index = b.Index, Printer = b.Printer, Drawer = b.Drawer, Scale = b.Scale, Clock = b.Clock,
            Dbs = b.Dbs, AutosaveDelay = ct => Task.Delay(Timeout.Infinite, ct),
        }, owner, shell.Store!, shell.Policy, shell.Profile);
        // Date and customer as they stand, a line, and paid in cash (S: save, no print).
        await bill.KeyAsync(new KeyInput(K.Enter)); await bill.KeyAsync(new KeyInput(K.Enter));
        bill.ItemText = "tata"; await bill.KeyAsync(new KeyInput(K.Enter));
        bill.QtyText = "2"; await bill.KeyAsync(new KeyInput(K.Enter));
        await bill.KeyAsync(KeyInput.CtrlOf('w')); await bill.KeyAsync(new KeyInput(K.Enter));
        await bill.KeyAsync(KeyInput.Of('s'));

        Assert.Equal((56m, 0, Severity.Ok), (bill.LastResult?.Total, bill.Lines.Count, bill.StatusSeverity));
    }

    [Fact]
    public async Task A_call_the_server_refuses_comes_back_as_the_services_own_error()
    {
        var (counter, owner) = await server.CounterAsync("Counter 3");
        var refused = await Assert.ThrowsAsync<PrilarexException>(() => counter.Sales.PostSaleAsync(owner, new SaleRequest
        {
            IdempotencyKey = Guid.NewGuid().ToString(),
            // A walk-in customer's blanks, as the billing screen sends them.
            WalkInName = "", WalkInMobile = "", WalkInAddress = "", WalkInStateCode = "", Narration = "",
            BusinessDate = default(DateOnly),
            Lines = [new SaleLineRequest { ProductId = server.Salt, Unit = "PCS", Qty = 1 }],
        }));
        Assert.Equal((ServiceBase.DateNotUnderstood, "Date"), (refused.Message, refused.Field));
    }

    [Fact]
    public async Task A_shops_own_data_moves_to_the_server_and_the_old_folder_then_refuses_to_open()
    {
        var paths = Shops.NewFolder();
        var shop = new AppServices(paths);
        await shop.StartAsync();
        await shop.Setup.InitialiseAsync(Shops.Request("Verma Kirana"));

        var (_, link) = await server.PairAsync("Back office");
        var (ok, note) = await ShopMove.RunAsync(paths, link, await server.CodeAsync("migration-code"), shop.Clock);
        Assert.True(ok, note);
        Assert.True(ShopMove.IsMoved(paths));
        Assert.Contains(await link.GetAsync<List<CompanyDto>>("api/companies"), c => c.Name == "Verma Kirana");

        var refused = await Assert.ThrowsAsync<PrilarexException>(() => new AppServices(paths).StartAsync());
        Assert.Equal(PostingScope.MovedMessage, refused.Message);
    }
}
