using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Prilarex.Core;
using System.Text.Json;

namespace Prilarex.Data;

/// <summary>Where the data lives, and whether it can be opened now.
/// <see cref="Spec"/> is the wire form — a file path, or
/// <c>pg:{connection string}</c> — so an env value for one is still one
/// value. Constructing either factory opens nothing.</summary>
public class DbFactory(string path)
{
  /// <summary>
  /// For example, "pg:Host=h;Database=shop" gives a Postgres factory whose Path is "shop", or "pg"
  /// when no database is named.
  /// </summary>
  public static DbFactory FromSpec(string spec) => spec.StartsWith("pg:", StringComparison.Ordinal)
    ? new PgDbFactory(spec[3..], new NpgsqlConnectionStringBuilder(spec[3..]).Database ?? "pg")
    : new DbFactory(spec);
  public virtual string Spec => Path;

  public string Path { get; } = path;
  public virtual bool IsPostgres => false;
  public virtual PrilarexDb Create() => new(PrilarexDb.Options(Path));

  /// <summary>Open the file and read it, three times over with the pool
  /// cleared in between. While the file is busy or failing to read, this
  /// is retried until the deadline; returns how many retries it took.</summary>
  public virtual async Task<int> WaitUntilOpenableAsync(TimeSpan timeout)
  {
    var until = DateTime.UtcNow + timeout;
    for (int attempt = 0; ; attempt++)
    {
      try
      {
        // Clear, reopen, and read again — more than once. One clear
        // leaves whatever the pool had already poisoned in reach, and
        // which connection SQLite picks first is not ours to choose.
        for (int check = 0; check < 3; check++)
        {
          // The first check uses the pool as it stands, and only the later checks clear it first.
          if (check > 0)
          {
            SqliteConnection.ClearPool(new SqliteConnection(PrilarexDb.ConnectionString(Path)));
            await Task.Delay(50);
          }
          await using var db = Create();
          var connection = db.Database.GetDbConnection();
          await connection.OpenAsync();
          await using var cmd = connection.CreateCommand();
          cmd.CommandText = "SELECT count(*) FROM sqlite_master;";
          await cmd.ExecuteScalarAsync();
        }
        // Returns the number of retries, so 0 means the first attempt succeeded.
        return attempt;
      }
      catch (SqliteException ex) when ((ex.SqliteErrorCode == 5 || ex.SqliteErrorCode == 10)
                                       && DateTime.UtcNow < until)
      {
        SqliteConnection.ClearPool(new SqliteConnection(PrilarexDb.ConnectionString(Path)));
        // The backoff grows by 100 ms per attempt and is capped at 1 s: 100, 200, and so on up to
        // 1000.
        await Task.Delay(Math.Min(100 * (attempt + 1), 1000));
      }
    }
  }
}

/// <summary>A Postgres database, reached by its connection string.</summary>
public sealed class PgDbFactory(string connectionString, string name) : DbFactory(name)
{
  public string ConnectionString { get; } = connectionString;
  public override bool IsPostgres => true;
  public override string Spec => "pg:" + ConnectionString;

  public override PrilarexDb Create() => new(PrilarexDb.PgOptions(ConnectionString));

  /// <summary>Open a connection to the server, retried until the deadline while the server
  /// does not answer yet; returns how many retries it took. There is no file to read here.</summary>
  public override async Task<int> WaitUntilOpenableAsync(TimeSpan timeout)
  {
    var until = DateTime.UtcNow + timeout;
    for (int attempt = 0; ; attempt++)
    {
      try
      {
        await using var db = Create();
        await db.Database.OpenConnectionAsync();
        return attempt;
      }
      catch (NpgsqlException ex) when (ex.IsTransient && DateTime.UtcNow < until)
      {
        await Task.Delay(Math.Min(100 * (attempt + 1), 1000));
      }
    }
  }
}
