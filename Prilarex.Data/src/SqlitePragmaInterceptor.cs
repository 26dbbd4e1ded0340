using System.Data.Common;

using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Prilarex.Data;

// Every connection gets the same session pragmas: WAL so readers never block the writer, synchronous=FULL,
// foreign_keys on, busy_timeout so a writer can wait out a reader's checkpoint, trusted_schema off. Applied
// on open so they hold for every command on the connection.
public sealed class SqlitePragmaInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// The order matters little to SQLite, but journal_mode=WAL persists in the database file while
    /// the others last only for this connection, which is why they must be reissued on every open.
    /// </summary>
    public const string Pragmas = "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=10000; PRAGMA trusted_schema=OFF;";

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData) => Apply(connection);

    public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken ct = default)
    {
        Apply(connection);
        return Task.CompletedTask;
    }

    private static void Apply(DbConnection c)
    {
        // The command is disposed here; the connection itself stays open and is owned by the
        // caller.
        using var cmd = c.CreateCommand();
        // Read-only connections can't take WAL; keep the rest.
        cmd.CommandText = new SqliteConnectionStringBuilder(c.ConnectionString).Mode == SqliteOpenMode.ReadOnly
            ? "PRAGMA busy_timeout=10000; PRAGMA trusted_schema=OFF;"
            : Pragmas;
        cmd.ExecuteNonQuery();
    }
}
