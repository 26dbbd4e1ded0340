// A stand-in for the shop's server, the program a counter pairs with and works through (counter
// mode: CounterLink, ServerConnection, RemoteServices, ShopMove). The shop's server is not in this
// repository; this is not it. It serves only the calls the counter makes, by running the project's
// own Data services over PostgreSQL (PgDbFactory), with the wire of Prilarex.Data.Remote.Rpc.
//
// It listens with HTTPS on 127.0.0.1 (`--urls`, default https://127.0.0.1:5443) with a self-signed
// certificate made at each start; its SHA-256 fingerprint, which a counter pins when it pairs, is
// printed at start. PostgreSQL is `--Pg=<connection string>` (or PRILAREX_SERVER_PG); the database
// it names is made when missing.
//
// What it decides for itself, kept minimal:
// - Each company is one database (SetupService and PostingScope hold one store per database): the
//   database of --Pg, and one database `{that name}_{store id}` per shop moved in after it. A moved
//   shop goes into the --Pg database itself while that holds no shop. A company's id is its store's.
// - Paired devices, sessions and one-time codes live in memory only, and the certificate is new at
//   each start: after a restart, counters pair again.
// - A pairing code is printed at start; POST api/admin/pair-code and POST api/admin/migration-code
//   (answered from the loopback address only) each make another, as {"code"}. Codes last 15 minutes.
// - A session (POST api/session) is SetupService.SignInFromAsync's, kept under a token the counter
//   sends as X-Prilarex-Session with its device token; every api/rpc call runs with it.
// - A refusal is an RpcError: the services' PrilarexException as "business" (400), an unpaired
//   device or ended session as "auth" (401), any other failure as "server" (500). A service or
//   method it does not know is a bare 404, which a counter reads as an older server.
// - A call with an operation id answers once: the same id and body hash again gets the first
//   answer, the same id with another body hash is refused.
// - The shop's licence is the server's: a new bill from a counter (PostSaleAsync, BillChallansAsync)
//   is refused in the words the shop's own computer uses (LicenceWords.NewBillRefusal).
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Prilarex.Data;
using Prilarex.Data.Remote;
using Prilarex.Data.Services;
using Prilarex.Data.Sync;
using Prilarex.Presentation;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("https://127.0.0.1:5443");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificate = Server.SelfSigned();
builder.WebHost.ConfigureKestrel(k =>
{
    k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate);
    // A moved shop arrives as one whole database file.
    k.Limits.MaxRequestBodySize = null;
});
var server = new Server(builder.Configuration["Pg"] ?? Environment.GetEnvironmentVariable("PRILAREX_SERVER_PG")
    ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=prilarex_server");
await server.OpenAsync();
var app = builder.Build();

app.Lifetime.ApplicationStarted.Register(() =>
{
    foreach (var address in app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                 .Features.Get<IServerAddressesFeature>()!.Addresses)
        Console.WriteLine($"Listening on {address}");
    Console.WriteLine($"Certificate SHA-256: {certificate.GetCertHashString(HashAlgorithmName.SHA256)}");
    Console.WriteLine($"Pairing code: {server.NewCode(server.PairCodes)}");
    Console.WriteLine($"Companies: {string.Join(", ", server.Companies.Values.Select(c => c.Name))}");
});

// ---- health, pairing, admin codes ---------------------------------------------------------

app.MapGet("/healthz", () => Results.Text("ok"));

app.MapPost("/api/device/pair", async (HttpContext http) =>
{
    var pair = await http.Request.ReadFromJsonAsync<PairRequest>(Rpc.Json);
    if (pair is null || !server.TakeCode(server.PairCodes, pair.Code) || string.IsNullOrWhiteSpace(pair.Name))
        return Server.Refuse(400, "The pairing code is wrong, used or expired.", "business", "pair-code");
    var token = Server.NewToken();
    server.Devices[token] = pair.Name.Trim();
    return Results.Json(new PairReply(token, server.Id), Rpc.Json);
});

app.MapPost("/api/admin/pair-code", (HttpContext http) => server.AdminCode(http, server.PairCodes));
app.MapPost("/api/admin/migration-code", (HttpContext http) => server.AdminCode(http, server.MigrationCodes));

// ---- companies and sessions ---------------------------------------------------------------

app.MapGet("/api/companies", (HttpContext http) => server.Device(http) is null ? Server.Unpaired()
    : Results.Json(server.Companies.Values.Select(c => new CompanyDto(c.Id, c.Code, c.Name, null!)).ToList(), Rpc.Json));

app.MapGet("/api/companies/{id:guid}/users", async (HttpContext http, Guid id) =>
{
    if (server.Device(http) is null) return Server.Unpaired();
    if (!server.Companies.TryGetValue(id, out var company)) return Server.NoCompany();
    return await Server.AnswerAsync(async () =>
        Results.Json(await new QueryService(company.Dbs, server.Clock).ActiveUsernamesAsync(), Rpc.Json));
});

app.MapPost("/api/session", async (HttpContext http) =>
{
    if (server.Device(http) is not { } device) return Server.Unpaired();
    var sign = await http.Request.ReadFromJsonAsync<SignInDto>(Rpc.Json);
    if (sign is null || !server.Companies.TryGetValue(sign.CompanyId, out var company)) return Server.NoCompany();
    return await Server.AnswerAsync(async () =>
    {
        var setup = new SetupService(company.Dbs, server.Clock);
        var session = await setup.SignInFromAsync(sign.Username, sign.Secret, device);
        var token = Server.NewToken();
        server.Sessions[token] = new SignedIn(company, session, device);
        var (store, _) = await setup.ContextAsync();
        var policy = await new QueryService(company.Dbs, server.Clock).PolicyAsync();
        return Results.Json(new SignedInDto(token, session, store, policy,
            typeof(SetupService).Assembly.GetName().Version?.ToString() ?? ""), Rpc.Json);
    });
});

app.MapDelete("/api/session", async (HttpContext http) =>
{
    if (server.Device(http) is null) return Server.Unpaired();
    if (http.Request.Headers[ServerConnection.SessionHeader].ToString() is { Length: > 0 } token
        && server.Sessions.TryRemove(token, out var ended))
        await new SetupService(ended.Company.Dbs, server.Clock).SignOutFromAsync(ended.Session, ended.Device);
    return Results.NoContent();
});

// ---- the forwarded services ---------------------------------------------------------------

app.MapPost("/api/rpc/{service}/{method}", async (HttpContext http, string service, string method) =>
{
    if (server.Device(http) is null) return Server.Unpaired();
    if (server.SignedIn(http) is not { } signedIn)
        return Server.Refuse(401, "Sign in again: this counter's session on the server has ended.", "auth", "signed-out");
    var call = await http.Request.ReadFromJsonAsync<RemoteCall>(Rpc.Json);
    if (call is null || Server.Find(service, method, call.Parameters) is not { } found) return Results.NotFound();
    var once = call.OperationId is { } op ? $"{signedIn.Company.Id}/{op}" : null;
    if (once is not null && server.Answered.TryGetValue(once, out var earlier))
        return earlier.Hash == call.BodyHash ? Results.Text(earlier.Json, "application/json")
            : Server.Refuse(409, "This save was already sent with other values. Start it again.", "business", "operation-reused");
    return await Server.AnswerAsync(async () =>
    {
        var json = await server.RunAsync(found.Type, found.Method, call.Args, signedIn, http.RequestAborted);
        if (json is null) return Results.NoContent();
        if (once is not null) server.Answered[once] = (call.BodyHash, json);
        return Results.Text(json, "application/json");
    });
});

// ---- a moved shop -------------------------------------------------------------------------

app.MapPost("/api/admin/migrate", async (HttpContext http) =>
{
    if (server.Device(http) is null) return Server.Unpaired();
    if (!server.TakeCode(server.MigrationCodes, http.Request.Headers[ServerConnection.MigrationHeader].ToString()))
        return Server.Refuse(403, "The migration code is wrong, used or expired. Make a new one at the server.", "business", "migration-code");
    var file = Path.Combine(Path.GetTempPath(), $"prilarex-move-{Guid.NewGuid():N}.db");
    try
    {
        await using (var copy = File.Create(file)) await http.Request.Body.CopyToAsync(copy, http.RequestAborted);
        return await Server.AnswerAsync(async () =>
        {
            var (company, problems) = await server.TakeInAsync(file);
            return Results.Json(new { ok = problems.Count == 0, company, problems }, Rpc.Json);
        });
    }
    finally
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(file);
    }
});

app.MapGet("/api/admin/moved", async (HttpContext http, Guid store, long seq, Guid? @event) =>
{
    if (server.Device(http) is null) return Server.Unpaired();
    return await Server.AnswerAsync(async () => Results.Json(await server.MovedAsync(store, seq, @event), Rpc.Json));
});

app.Run();

/// <summary>What a counter sends to pair (Presentation's PairRequestDto).</summary>
record PairRequest(string Code, string Name);

/// <summary>The answer to a pairing (Presentation's PairResponseDto).</summary>
record PairReply(string Token, Guid ServerId);

/// <summary>One forwarded call (Presentation's RemoteServices.RemoteCall).</summary>
record RemoteCall(List<string> Parameters, JsonElement Args, string? OperationId, string BodyHash);

/// <summary>A company this server holds: its store, in one database of its own.</summary>
record Company(Guid Id, string Code, string Name, PgDbFactory Dbs);

/// <summary>A signed-in session: whose, in which company, from which counter.</summary>
record SignedIn(Company Company, Session Session, string Device);

/// <summary>The stand-in's state and its work.</summary>
sealed class Server(string pg)
{
    /// <summary>The services a counter forwards, by the name it posts them under.</summary>
    static readonly Dictionary<string, Type> Services = new Type[]
    {
        typeof(SetupService), typeof(SalesService), typeof(PurchaseService), typeof(InventoryService),
        typeof(AccountsService), typeof(CatalogService), typeof(ReportService), typeof(DraftService),
        typeof(ReceiptService), typeof(DeliveryService), typeof(BankReconciliationService), typeof(LabelService),
        typeof(QueryService), typeof(LedgerService), typeof(StatementService), typeof(ISyncControl),
        typeof(Gstr1Service), typeof(Gstr3bService), typeof(GstRegisterService),
    }.ToDictionary(t => t.Name);

    public Guid Id { get; } = Guid.NewGuid();
    public IClock Clock { get; } = new SystemClock();
    public ConcurrentDictionary<Guid, Company> Companies { get; } = new();
    /// <summary>Device token to the counter's name.</summary>
    public ConcurrentDictionary<string, string> Devices { get; } = new();
    public ConcurrentDictionary<string, SignedIn> Sessions { get; } = new();
    public ConcurrentDictionary<string, DateTime> PairCodes { get; } = new();
    public ConcurrentDictionary<string, DateTime> MigrationCodes { get; } = new();
    /// <summary>Answers to calls with an operation id: the body hash and the answer.</summary>
    public ConcurrentDictionary<string, (string Hash, string Json)> Answered { get; } = new();
    /// <summary>Shops being taken in right now.</summary>
    int _moving;

    readonly NpgsqlConnectionStringBuilder _home = new(pg);
    string Home => _home.Database ?? "prilarex_server";

    /// <summary>Makes the --Pg database when missing and takes up every company database there is.</summary>
    public async Task OpenAsync()
    {
        await EnsureDatabaseAsync(Home);
        await using var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(pg) { Database = "postgres" }.ToString());
        await admin.OpenAsync();
        await using var list = new NpgsqlCommand("SELECT datname FROM pg_database WHERE datname = @h OR starts_with(datname, @h || '_')", admin);
        list.Parameters.AddWithValue("h", Home);
        var names = new List<string>();
        await using (var r = await list.ExecuteReaderAsync())
            while (await r.ReadAsync()) names.Add(r.GetString(0));
        foreach (var name in names)
        {
            var dbs = Factory(name);
            await SetupService.MigrateAsync(dbs);
            await TakeUpAsync(dbs);
        }
    }

    PgDbFactory Factory(string database) =>
        new(new NpgsqlConnectionStringBuilder(pg) { Database = database }.ToString(), database);

    async Task EnsureDatabaseAsync(string name)
    {
        await using var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(pg) { Database = "postgres" }.ToString());
        await admin.OpenAsync();
        await using var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @n", admin);
        exists.Parameters.AddWithValue("n", name);
        if (await exists.ExecuteScalarAsync() is null)
            await new NpgsqlCommand($"CREATE DATABASE \"{name}\"", admin).ExecuteNonQueryAsync();
    }

    /// <summary>Lists the database's shop as a company, when it holds one.</summary>
    async Task<Company?> TakeUpAsync(PgDbFactory dbs)
    {
        await using var db = dbs.Create();
        if (await db.Stores.AsNoTracking().SingleOrDefaultAsync() is not { } store) return null;
        return Companies[store.Id] = new Company(store.Id, store.Code, store.Name, dbs);
    }

    // ---- devices, sessions, codes ----

    public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    public string NewCode(ConcurrentDictionary<string, DateTime> codes)
    {
        var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
        codes[code] = DateTime.UtcNow.AddMinutes(15);
        return code;
    }

    /// <summary>Spends a one-time code: true once, while it lasts.</summary>
    public bool TakeCode(ConcurrentDictionary<string, DateTime> codes, string? code) =>
        code is not null && codes.TryRemove(code.Trim().ToUpperInvariant(), out var until) && until > DateTime.UtcNow;

    public IResult AdminCode(HttpContext http, ConcurrentDictionary<string, DateTime> codes) =>
        http.Connection.RemoteIpAddress is { } ip && IPAddress.IsLoopback(ip)
            ? Results.Json(new { code = NewCode(codes) }, Rpc.Json)
            : Refuse(403, "Codes are made at the server computer.", "auth", "admin");

    /// <summary>The paired counter's name, from its device token; null when it is not paired here.</summary>
    public string? Device(HttpContext http) =>
        http.Request.Headers.Authorization.ToString() is { } auth && auth.StartsWith("Bearer ", StringComparison.Ordinal)
        && Devices.TryGetValue(auth[7..], out var name) ? name : null;

    /// <summary>The session this counter signed in, when it is still on.</summary>
    public SignedIn? SignedIn(HttpContext http) =>
        Sessions.TryGetValue(http.Request.Headers[ServerConnection.SessionHeader].ToString(), out var s)
        && s.Device == Device(http) ? s : null;

    // ---- refusals ----

    public static IResult Refuse(int status, string words, string kind, string? code = null) =>
        Results.Json(new RpcError(words, null, kind, code), Rpc.Json, statusCode: status);

    public static IResult Unpaired() =>
        Refuse(401, "This counter is not paired with this server. Pair it again at the pair screen.", "auth", "unpaired");

    public static IResult NoCompany() =>
        Refuse(404, "This company is not on the Melrotro Prilarex server. Choose it again from the list.", "business", "no-company");

    /// <summary>Runs a piece of work and turns what it throws into the refusal a counter reads.</summary>
    public static async Task<IResult> AnswerAsync(Func<Task<IResult>> work)
    {
        try { return await work(); }
        catch (Exception e)
        {
            while (e is TargetInvocationException { InnerException: { } inner }) e = inner;
            if (e is PrilarexException p)
                return Results.Json(new RpcError(p.Message, p.Field, "business", p.Code), Rpc.Json, statusCode: 400);
            Console.Error.WriteLine(e);
            return Refuse(500, $"The server could not do this: {e.Message}", "server");
        }
    }

    // ---- the forwarded services ----

    /// <summary>The service's public awaited method with these parameter names on the wire.</summary>
    public static (Type Type, MethodInfo Method)? Find(string service, string method, List<string> parameters) =>
        Services.TryGetValue(service, out var type)
        && type.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name == method
            && typeof(Task).IsAssignableFrom(m.ReturnType)
            && Rpc.WireParameters(m).Select(p => p.Name ?? "").SequenceEqual(parameters)) is { } found
            ? (type, found) : null;

    /// <summary>
    /// Runs one call on a new service over the company's database, the session and cancellation
    /// supplied here, and returns its result as JSON (null for a method that returns nothing).
    /// Cost prices leave only for a manager or the owner.
    /// </summary>
    public async Task<string?> RunAsync(Type type, MethodInfo method, JsonElement wireArgs, SignedIn signedIn, CancellationToken ct)
    {
        // The server holds the shop's licence, so a new bill from a counter is asked of it here, as
        // the shop's own computer asks before saving one (BillingServices.NewBillRefusal).
        if (type == typeof(SalesService) && method.Name is nameof(SalesService.PostSaleAsync) or nameof(SalesService.BillChallansAsync)
            && LicenceWords.NewBillRefusal(await new LicenceService(signedIn.Company.Dbs, Clock).CheckAsync()) is { } refusal)
            throw new PrilarexException(refusal);
        var wire = Rpc.WireParameters(method);
        var values = wireArgs.EnumerateArray().ToList();
        if (values.Count != wire.Length) throw new PrilarexException("The counter sent a call this server does not read. Update the counter and the server to the same version.");
        var args = method.GetParameters().Select(p => Rpc.IsSession(p) ? signedIn.Session
            : p.ParameterType == typeof(CancellationToken) ? (object)ct : null).ToArray();
        for (var i = 0; i < wire.Length; i++) args[wire[i].Position] = values[i].Deserialize(wire[i].ParameterType, Rpc.Json);
        var task = (Task)method.Invoke(Make(type, signedIn.Company.Dbs), args)!;
        await task;
        if (Rpc.ResultType(method) is not { } result) return null;
        var value = typeof(Task<>).MakeGenericType(result).GetProperty("Result")!.GetValue(task);
        return JsonSerializer.Serialize(value, result, signedIn.Session.IsAtLeast(UserRole.Manager) ? Rpc.Json : Rpc.JsonWithoutCost);
    }

    /// <summary>A service over the company's database, as AppServices builds it on the shop's own computer.</summary>
    object Make(Type type, PgDbFactory dbs)
    {
        if (type == typeof(ISyncControl))
            return new LocalSyncControl(dbs, new SyncClient(dbs, NoCredentials.Instance, null, Clock), Clock);
        var ctor = type.GetConstructors().First(c => c.GetParameters()
            .All(p => p.ParameterType == typeof(DbFactory) || p.ParameterType == typeof(IClock) || p.IsOptional));
        return ctor.Invoke([.. ctor.GetParameters().Select(p => p.ParameterType == typeof(DbFactory) ? dbs
            : p.ParameterType == typeof(IClock) ? Clock : p.DefaultValue)]);
    }

    // ---- a moved shop ----

    /// <summary>
    /// Takes in a shop's SQLite backup: a database of its own (the --Pg one while that is empty),
    /// every row copied, and the counts of each table checked. Returns the company's name and what
    /// did not match.
    /// </summary>
    public async Task<(string Company, List<string> Problems)> TakeInAsync(string file)
    {
        Interlocked.Increment(ref _moving);
        try
        {
            var from = new DbFactory(file);
            await using var source = from.Create();
            source.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
            var store = await source.Stores.SingleAsync();
            if (Companies.TryGetValue(store.Id, out var held))
                return (held.Name, ["The server already holds this shop; it was not copied again."]);
            var name = Companies.Values.Any(c => c.Dbs.Path == Home) ? $"{Home}_{store.Id:N}" : Home;
            await EnsureDatabaseAsync(name);
            var dbs = Factory(name);
            await SetupService.MigrateAsync(dbs);
            var problems = new List<string>();
            await using (var target = dbs.Create())
            {
                if (await target.Stores.AnyAsync())
                    throw new PrilarexException($"The server's database {name} already holds a shop.");
                var types = target.Model.GetEntityTypes().Where(t => !t.IsOwned() && t.FindPrimaryKey() is not null).ToList();
                // A new database holds only what the migration seeds, which the shop's file holds as well.
                var truncate = $"TRUNCATE {string.Join(", ", types.Select(t => $"\"{t.GetTableName()}\"").Distinct())} CASCADE";
                await target.Database.ExecuteSqlRawAsync(truncate);
                var counts = new Dictionary<Type, int>();
                foreach (var t in types)
                {
                    var rows = await Rows(source, t.ClrType).ToListAsync();
                    counts[t.ClrType] = rows.Count;
                    foreach (var row in rows)
                        // The PC's "moving" marker stays behind: on the server the shop is live.
                        if (row is not Setting { Key: PostingScope.MovedKey }) target.Add(row);
                }
                counts[typeof(Setting)] -= await source.Settings.CountAsync(s => s.Key == PostingScope.MovedKey);
                await target.SaveChangesAsync();
                // Rows came with their own numbers: the identity columns count on from the highest.
                foreach (var t in types)
                    foreach (var p in t.GetProperties().Where(p => NpgsqlPropertyExtensions.GetValueGenerationStrategy(p) == NpgsqlValueGenerationStrategy.IdentityByDefaultColumn))
                    {
                        // Names from the model, not from the request.
                        var (table, column) = (t.GetTableName(), p.GetColumnName());
                        var sql = $"SELECT setval(pg_get_serial_sequence('\"{table}\"', '{column}'), COALESCE(MAX(\"{column}\"), 0) + 1, false) FROM \"{table}\"";
                        await target.Database.ExecuteSqlRawAsync(sql);
                    }
                foreach (var t in types)
                    if ((await Rows(target, t.ClrType).ToListAsync()).Count is var here && here != counts[t.ClrType])
                        problems.Add($"{t.GetTableName()}: {counts[t.ClrType]} sent, {here} here");
            }
            var company = await TakeUpAsync(dbs);
            return (company!.Name, problems);
        }
        finally { Interlocked.Decrement(ref _moving); }
    }

    /// <summary>Every row of one entity type, as an untyped query.</summary>
    static IQueryable<object> Rows(PrilarexDb db, Type type) =>
        (IQueryable<object>)typeof(DbContext).GetMethod(nameof(DbContext.Set), Type.EmptyTypes)!.MakeGenericMethod(type).Invoke(db, null)!;

    /// <summary>Whether this server holds the store up to the PC's newest event.</summary>
    public async Task<MoveCheckDto> MovedAsync(Guid store, long seq, Guid? eventId)
    {
        if (!Companies.TryGetValue(store, out var company)) return new MoveCheckDto(false, false, Volatile.Read(ref _moving) > 0);
        await using var db = company.Dbs.Create();
        var matches = seq == 0 || await db.Outbox.AnyAsync(o => o.Seq == seq && (eventId == null || o.EventId == eventId));
        return new MoveCheckDto(true, matches, false, company.Name);
    }

    /// <summary>A self-signed certificate for 127.0.0.1 and localhost, new at each start.</summary>
    public static X509Certificate2 SelfSigned()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Prilarex server stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Kestrel on Linux wants the key in a form it can load, so the certificate goes through PKCS#12.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }
}
