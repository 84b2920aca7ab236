using System.IO;
using LiteDB;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

/// <summary>
/// One open SQLite connection shared by the repositories of a store file. Repositories run their
/// commands inside ExecuteLocked so they don't interleave; CreateCommand enlists a command in the
/// connection's open transaction, if any.
/// </summary>
public class SqliteDatabase : IDisposable
{
    private readonly object _lock = new();

    public SqliteDatabase(string dbPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        Connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Pooling = false
        }.ToString());
        Connection.Open();
        using var pragma = Connection.CreateCommand();
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();
    }

    public SqliteConnection Connection { get; }

    public SqliteCommand CreateCommand(string sql)
    {
        var command = Connection.CreateCommand();
        command.CommandText = sql;
        return command;
    }

    public void ExecuteLocked(Action action)
    {
        lock (_lock)
            action();
    }

    public T ExecuteLocked<T>(Func<T> func)
    {
        lock (_lock)
            return func();
    }

    public void Dispose() => Connection.Dispose();
}

/// <summary>
/// The MCP / Remote Ops audit store, kept apart from the history store so the two register as
/// separate services.
/// </summary>
public sealed class AuditSqliteDatabase : SqliteDatabase
{
    public AuditSqliteDatabase(string dbPath) : base(dbPath)
    {
    }
}

/// <summary>
/// The application's LiteDB settings file (app settings, AI settings, recent workspaces).
/// </summary>
public sealed class SettingsDatabase : IDisposable
{
    private readonly LiteDatabase _database;

    public SettingsDatabase(string dbPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        _database = new LiteDatabase(new ConnectionString { Filename = dbPath, Connection = ConnectionType.Shared });
    }

    public ILiteCollection<T> GetCollection<T>(string name) => _database.GetCollection<T>(name);

    public void Dispose() => _database.Dispose();
}
