using Npgsql;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>Shops for the tests: a temporary data folder, or a fresh PostgreSQL database, under
/// AppServices as the program builds it.</summary>
public static class Shops
{
    public const string Owner = "owner";
    public const string Secret = "Ledger#Pune2026";

    /// <summary>The PostgreSQL server the tests use; .ci/run starts it on 127.0.0.1.</summary>
    public static string PgServer => Environment.GetEnvironmentVariable("PRILAREX_TEST_PG")
        ?? "Host=127.0.0.1;Username=postgres;Password=postgres";

    public static AppPaths NewFolder() =>
        new(false, Path.Combine(Path.GetTempPath(), "prx-test-" + Guid.NewGuid().ToString("N")[..10]));

    /// <summary>A new empty database on the test server, as the spec DbFactory.FromSpec reads.</summary>
    public static async Task<string> NewPgSpecAsync()
    {
        var name = "prx_test_" + Guid.NewGuid().ToString("N")[..10];
        await using (var admin = new NpgsqlConnection(PgServer))
        {
            await admin.OpenAsync();
            await using var create = new NpgsqlCommand($"CREATE DATABASE {name}", admin);
            await create.ExecuteNonQueryAsync();
        }
        return "pg:" + new NpgsqlConnectionStringBuilder(PgServer) { Database = name };
    }

    public static StoreSetupRequest Request(string name = "Sharma General Store") => new(
        "", name, "12 Market Road, Pune", "9876543210", "27AAPFU0939F1ZV", "27", TaxRegime.Regular,
        "Ravi Sharma", Owner, Secret, "COUNTER-1");

    /// <summary>A set-up shop over SQLite, started as the program starts it, with the owner signed in.</summary>
    public static async Task<(AppServices App, Session Owner)> NewAsync()
    {
        var app = new AppServices(NewFolder());
        await app.StartAsync();
        await app.Setup.InitialiseAsync(Request());
        return (app, await app.Setup.SignInAsync(Owner, Secret));
    }
}
