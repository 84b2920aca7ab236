/*
 * Runs scripted PostgreSQL work through Npgsql: ad-hoc queries, commands and scalars, catalog
 * lookups for databases, schemas, tables, columns, indexes and constraints, multi-statement
 * batches, text-format COPY in both directions, and caller-held transactions. Every public entry
 * point takes a connection string and turns it into a shared NpgsqlDataSource from a per-service
 * cache, which ClearCache can empty. Result rows are read into dictionaries keyed by column name,
 * with values passed through PostgresScriptValueConverter, and counts are returned as doubles.
 * Parameters are bound by position, so SQL refers to them as $1, $2 and so on in list order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace Talletix.Scripting.Postgres;

/// <summary>
/// Holds no state besides the data source cache, so one instance can serve many connection strings;
/// commands opened from a data source borrow and return pooled connections per call, while batches,
/// COPY and transaction sessions hold one connection for their whole span.
/// </summary>
public sealed class PostgresScriptService : IPostgresScriptService
{
    /// <summary>
    /// Keyed by the exact connection string text, so two strings that differ only in spacing or key
    /// order get separate data sources and pools.
    /// </summary>
    private readonly ConcurrentDictionary<string, NpgsqlDataSource> _dataSourceCache = new();

    public async Task<List<Dictionary<string, object?>>> QueryAsync(string connectionString, string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default)
    {
        // Commands created straight from the data source run on a pooled connection held only
        // while this command and reader are open.
        var dataSource = GetDataSource(connectionString);
        await using var cmd = dataSource.CreateCommand(sql);
        BindParameters(cmd, parameters);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        return await ReadRowsAsync(reader, cancellationToken);
    }

    public async Task<Dictionary<string, object?>?> QueryOneAsync(string connectionString, string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default)
    {
        // The whole result is still read and mapped before the first row is taken; an empty result
        // gives null rather than an exception.
        var rows = await QueryAsync(connectionString, sql, parameters, cancellationToken);
        return rows.Count > 0 ? rows[0] : null;
    }

    public async Task<Dictionary<string, object?>> ExecuteAsync(string connectionString, string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default)
    {
        var dataSource = GetDataSource(connectionString);
        await using var cmd = dataSource.CreateCommand(sql);
        BindParameters(cmd, parameters);
        var rowsAffected = await cmd.ExecuteNonQueryAsync(cancellationToken);
        return RowsAffected(rowsAffected);
    }

    public async Task<object?> ScalarAsync(string connectionString, string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default)
    {
        var dataSource = GetDataSource(connectionString);
        await using var cmd = dataSource.CreateCommand(sql);
        BindParameters(cmd, parameters);
        var result = await cmd.ExecuteScalarAsync(cancellationToken);
        // ExecuteScalarAsync yields the first column of the first row; both a missing row (null)
        // and an SQL NULL (DBNull) come back as null, and only real values are mapped.
        return result is null or DBNull ? null : PostgresScriptValueConverter.MapValue(result);
    }

    public async Task<string[]> ListDatabasesAsync(string connectionString, CancellationToken cancellationToken = default)
    {
        var dataSource = GetDataSource(connectionString);
        // Template databases are left out, and names come back sorted.
        await using var cmd = dataSource.CreateCommand(
            "SELECT datname FROM pg_database WHERE datistemplate = false ORDER BY datname");
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var names = new List<string>();
        while (await reader.ReadAsync(cancellationToken))
            names.Add(reader.GetString(0));
        return names.ToArray();
    }

    public async Task<string[]> ListSchemasAsync(string connectionString, bool includeSystem = false, CancellationToken cancellationToken = default)
    {
        var dataSource = GetDataSource(connectionString);
        var sql = includeSystem
            ? "SELECT schema_name FROM information_schema.schemata ORDER BY schema_name"
            : "SELECT schema_name FROM information_schema.schemata WHERE schema_name NOT LIKE 'pg_%' AND schema_name != 'information_schema' ORDER BY schema_name";
        await using var cmd = dataSource.CreateCommand(sql);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var names = new List<string>();
        while (await reader.ReadAsync(cancellationToken))
            names.Add(reader.GetString(0));
        return names.ToArray();
    }

    public async Task<List<Dictionary<string, object?>>> ListTablesAsync(string connectionString, string? schema = null, CancellationToken cancellationToken = default)
    {
        var dataSource = GetDataSource(connectionString);
        var resolvedSchema = PostgresScriptValueConverter.ResolveSchema(schema);
        await using var cmd = dataSource.CreateCommand(@"
                SELECT t.table_name, t.table_schema, t.table_type,
                       COALESCE(c.reltuples, -1)::bigint AS estimated_rows
                FROM information_schema.tables t
                LEFT JOIN pg_namespace n ON n.nspname = t.table_schema
                LEFT JOIN pg_class c ON c.relname = t.table_name AND c.relnamespace = n.oid
                WHERE t.table_schema = $1
                ORDER BY t.table_name");
        // Binds the schema as $1; the name and namespace joins let a table in one schema pick up
        // only its own pg_class entry.
        cmd.Parameters.AddWithValue(resolvedSchema);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var rows = await ReadRowsAsync(reader, cancellationToken);
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["name"] = row["table_name"]?.ToString() ?? "",
            ["schema"] = row["table_schema"]?.ToString() ?? "",
            ["type"] = row["table_type"]?.ToString()?.Contains("VIEW") == true ? "view" : "table",
            ["estimatedRows"] = row["estimated_rows"] is double estRows and >= 0 ? estRows : 0
        }).ToList();
    }

    public async Task<List<Dictionary<string, object?>>> DescribeTableAsync(string connectionString, string table, string? schema = null, CancellationToken cancellationToken = default)
    {
        var dataSource = GetDataSource(connectionString);
        var resolvedSchema = PostgresScriptValueConverter.ResolveSchema(schema);
        await using var cmd = dataSource.CreateCommand(@"
                SELECT c.column_name, c.data_type, c.is_nullable,
                       c.column_default, c.character_maximum_length,
                       CASE WHEN pk.column_name IS NOT NULL THEN true ELSE false END AS is_primary_key
                FROM information_schema.columns c
                LEFT JOIN (
                    SELECT kcu.column_name
                    FROM information_schema.table_constraints tc
                    JOIN information_schema.key_column_usage kcu
                        ON tc.constraint_name = kcu.constraint_name AND tc.table_schema = kcu.table_schema
                    WHERE tc.table_name = $1 AND tc.table_schema = $2 AND tc.constraint_type = 'PRIMARY KEY'
                ) pk ON pk.column_name = c.column_name
                WHERE c.table_name = $1 AND c.table_schema = $2
                ORDER BY c.ordinal_position");
        // $1 and $2 each appear twice in the SQL, but positional parameters are bound once per
        // number, so two values are enough: table first, then schema.
        cmd.Parameters.AddWithValue(table);
        cmd.Parameters.AddWithValue(resolvedSchema);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var rows = await ReadRowsAsync(reader, cancellationToken);
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["name"] = row["column_name"],
            ["type"] = row["data_type"],
            ["nullable"] = row["is_nullable"]?.ToString() == "YES",
            ["defaultValue"] = row["column_default"],
            ["isPrimaryKey"] = row["is_primary_key"],
            ["maxLength"] = row["character_maximum_length"]
        }).ToList();
    }

    public async Task<List<Dictionary<string, object?>>> ListIndexesAsync(string connectionString, string table, string? schema = null, CancellationToken cancellationToken = default)
    {
        var dataSource = GetDataSource(connectionString);
        var resolvedSchema = PostgresScriptValueConverter.ResolveSchema(schema);
        await using var cmd = dataSource.CreateCommand(@"
                SELECT i.indexname AS name,
                       ix.indisunique AS is_unique,
                       ix.indisprimary AS is_primary,
                       pg_get_indexdef(ci.oid) AS definition
                FROM pg_indexes i
                JOIN pg_class ci ON ci.relname = i.indexname
                JOIN pg_namespace ns ON ns.oid = ci.relnamespace AND ns.nspname = i.schemaname
                JOIN pg_index ix ON ix.indexrelid = ci.oid
                WHERE i.tablename = $1 AND i.schemaname = $2
                ORDER BY i.indexname");
        cmd.Parameters.AddWithValue(table);
        cmd.Parameters.AddWithValue(resolvedSchema);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var rows = await ReadRowsAsync(reader, cancellationToken);
        return rows.Select(row =>
        {
            var definition = row["definition"]?.ToString() ?? "";
            // The column list is taken from the index definition text, so expression indexes
            // depend on how the converter parses that text.
            var columns = PostgresScriptValueConverter.ExtractColumnsFromIndexDef(definition);
            return new Dictionary<string, object?>
            {
                ["name"] = row["name"],
                ["columns"] = columns,
                ["isUnique"] = row["is_unique"],
                ["isPrimary"] = row["is_primary"],
                ["definition"] = definition
            };
        }).ToList();
    }

    public async Task<List<Dictionary<string, object?>>> ListConstraintsAsync(string connectionString, string table, string? schema = null, CancellationToken cancellationToken = default)
    {
        var dataSource = GetDataSource(connectionString);
        var resolvedSchema = PostgresScriptValueConverter.ResolveSchema(schema);
        await using var cmd = dataSource.CreateCommand(@"
                SELECT tc.constraint_name AS name,
                       tc.constraint_type AS type,
                       string_agg(kcu.column_name, ', ' ORDER BY kcu.ordinal_position) AS columns,
                       COALESCE(cc.check_clause, tc.constraint_type) AS definition
                FROM information_schema.table_constraints tc
                LEFT JOIN information_schema.key_column_usage kcu
                    ON tc.constraint_name = kcu.constraint_name AND tc.table_schema = kcu.table_schema
                LEFT JOIN information_schema.check_constraints cc
                    ON tc.constraint_name = cc.constraint_name AND tc.constraint_schema = cc.constraint_schema
                WHERE tc.table_name = $1 AND tc.table_schema = $2
                GROUP BY tc.constraint_name, tc.constraint_type, cc.check_clause
                ORDER BY tc.constraint_name");
        cmd.Parameters.AddWithValue(table);
        cmd.Parameters.AddWithValue(resolvedSchema);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var rows = await ReadRowsAsync(reader, cancellationToken);
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["name"] = row["name"],
            ["type"] = row["type"],
            ["columns"] = row["columns"],
            ["definition"] = row["definition"]
        }).ToList();
    }

    /// <summary>
    /// Runs every statement on one connection inside one transaction, so either all commit together
    /// or, on the first error, none do.
    /// </summary>
    public async Task<Dictionary<string, object?>> ExecuteBatchAsync(string connectionString, IReadOnlyList<PostgresStatement> statements, CancellationToken cancellationToken = default)
    {
        var dataSource = GetDataSource(connectionString);
        await using var connection = await dataSource.OpenConnectionAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var results = new List<Dictionary<string, object?>>();
        try
        {
            foreach (var statement in statements)
            {
                await using var cmd = CreateTransactionCommand(connection, transaction, statement.Sql);
                BindParameters(cmd, statement.Parameters);
                var rowsAffected = await cmd.ExecuteNonQueryAsync(cancellationToken);
                // One rowsAffected entry is added per statement, in input order; an empty
                // statement list commits an empty transaction and returns an empty results list.
                results.Add(RowsAffected(rowsAffected));
            }

            await transaction.CommitAsync(cancellationToken);
            return new Dictionary<string, object?> { ["results"] = results };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without an explicit rollback; the transaction and
            // connection are still disposed by their using declarations as the method unwinds.
            throw;
        }
        catch
        {
            // Rollback is called without the token so it is not cut short by a token that may
            // already be cancelled.
            await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task<Dictionary<string, object?>> CopyFromAsync(string connectionString, string table, IReadOnlyList<IReadOnlyList<object?>> rows, PostgresCopyOptions? options = null, CancellationToken cancellationToken = default)
    {
        var dataSource = GetDataSource(connectionString);
        // The table name and optional schema come from the converter, while column names are
        // quoted locally by BuildColumnList.
        var qualifiedTable = PostgresScriptValueConverter.BuildQualifiedTable(table, options?.Schema);
        var columnList = BuildColumnList(options?.Columns);
        await using var connection = await dataSource.OpenConnectionAsync(cancellationToken);
        var copyCommand = $"COPY {qualifiedTable} {columnList} FROM STDIN (FORMAT text)";
        // Text COPY expects one line per row with values separated by tabs; each value's escaping
        // and NULL marker come from ToCopyText.
        var writer = await connection.BeginTextImportAsync(copyCommand, cancellationToken);
        var cancelled = false;
        try
        {
            var rowCount = 0;
            foreach (var row in rows)
            {
                var values = row.Select(PostgresScriptValueConverter.ToCopyText);
                await writer.WriteLineAsync(string.Join("\t", values));
                rowCount++;
            }
            // The count covers lines written to the writer; the rows only reach the table once the
            // writer is disposed in the finally block, and an error raised there still surfaces to
            // the caller.
            return new Dictionary<string, object?> { ["rowsCopied"] = (double)rowCount };
        }
        catch
        {
            // Cancelling ends the COPY without committing it, so the writer is not flushed into it
            // again below.
            cancelled = true;
            await writer.CancelAsync();
            throw;
        }
        finally
        {
            if (!cancelled)
                await writer.DisposeAsync();
        }
    }

    /// <summary>
    /// Reads the entire COPY output into memory as one object array per line before returning.
    /// </summary>
    public async Task<List<object?[]>> CopyToAsync(string connectionString, string queryOrTable, PostgresCopyOptions? options = null, CancellationToken cancellationToken = default)
    {
        var dataSource = GetDataSource(connectionString);
        var copyCommand = BuildCopyToCommand(queryOrTable, options?.Schema);
        await using var connection = await dataSource.OpenConnectionAsync(cancellationToken);
        // The caller owns this reader until it is disposed; it must be disposed before the
        // connection, which the finally block ensures because the connection's using declaration
        // ends later.
        var reader = await connection.BeginTextExportAsync(copyCommand, cancellationToken);
        try
        {
            var rows = new List<object?[]>();
            string? line;
            while ((line = await reader.ReadLineAsync(cancellationToken)) != null)
            {
                // Splitting fields and decoding escapes and NULL markers is left to ParseCopyLine.
                rows.Add(PostgresScriptValueConverter.ParseCopyLine(line));
            }
            return rows;
        }
        finally
        {
            await reader.DisposeAsync();
        }
    }

    /// <summary>
    /// The connection stays open and belongs to the returned session; the caller must dispose that
    /// session to release it.
    /// </summary>
    public async Task<IPostgresTransactionSession> BeginTransactionAsync(string connectionString, CancellationToken cancellationToken = default)
    {
        var dataSource = GetDataSource(connectionString);
        var connection = await dataSource.OpenConnectionAsync(cancellationToken);
        try
        {
            var transaction = await connection.BeginTransactionAsync(cancellationToken);
            return new PostgresTransactionSession(connection, transaction);
        }
        catch
        {
            // If the transaction cannot be started, the session never takes ownership, so the
            // connection is disposed here to avoid leaking it.
            await connection.DisposeAsync();
            throw;
        }
    }

    public void ClearCache(string? connectionString = null)
    {
        if (connectionString != null)
        {
            // Only a data source that was actually cached is disposed; an unknown string is
            // ignored.
            if (_dataSourceCache.TryRemove(connectionString, out var dataSource))
            {
                dataSource.Dispose();
            }
        }
        else
        {
            // With no argument every cached data source is disposed before the map is cleared;
            // later calls build fresh ones on demand through GetDataSource.
            foreach (var kvp in _dataSourceCache)
                kvp.Value.Dispose();
            _dataSourceCache.Clear();
        }
    }

    private NpgsqlDataSource GetDataSource(string connectionString)
    {
        // If the factory throws, GetOrAdd stores nothing, so a later call with the same string
        // tries again.
        return _dataSourceCache.GetOrAdd(connectionString, value =>
        {
            try
            {
                return NpgsqlDataSource.Create(value);
            }
            catch (Exception ex)
            {
                // Npgsql rejects malformed connection strings here; the message is wrapped so
                // callers see the data source failure along with the original cause.
                throw new InvalidOperationException("Failed to create PostgreSQL data source: " + ex.Message, ex);
            }
        });
    }

    /// <summary>
    /// Builds one dictionary per row using column names as keys; because the indexer assigns, a
    /// repeated name keeps the last value, so SELECT 1 AS a, 2 AS a gives { a: 2 }.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> ReadRowsAsync(NpgsqlDataReader reader, CancellationToken cancellationToken = default)
    {
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var row = new Dictionary<string, object?>();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i);
                // SQL NULL is checked first so MapValue only ever receives real values.
                object? value = reader.IsDBNull(i) ? null : PostgresScriptValueConverter.MapValue(reader.GetValue(i));
                row[name] = value;
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Attaches both the connection and the transaction, so the command runs inside that open
    /// transaction.
    /// </summary>
    private static NpgsqlCommand CreateTransactionCommand(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql)
    {
        return new NpgsqlCommand(sql, connection, transaction);
    }

    /// <summary>
    /// Parameters are added unnamed, which Npgsql binds by position: the first value fills $1, the
    /// second $2; a null list binds nothing.
    /// </summary>
    private static void BindParameters(NpgsqlCommand cmd, IReadOnlyList<object?>? parameters)
    {
        if (parameters == null) return;
        foreach (var p in parameters)
        {
            cmd.Parameters.Add(new NpgsqlParameter
            {
                Value = PostgresScriptValueConverter.NormalizeParameterValue(p)
            });
        }
    }

    private static Dictionary<string, object?> RowsAffected(int rowsAffected)
        => new() { ["rowsAffected"] = (double)rowsAffected };

    private static string BuildColumnList(string[]? columns)
    {
        if (columns == null || columns.Length == 0)
            return "";
        // Each name is wrapped in double quotes with inner quotes doubled, so a"b becomes "a""b";
        // the result looks like ("id", "name").
        var quoted = columns.Select(col => $"\"{col.Replace("\"", "\"\"")}\"");
        return $"({string.Join(", ", quoted)})";
    }

    private static string BuildCopyToCommand(string queryOrTable, string? schema)
    {
        var trimmed = queryOrTable.Trim();
        // Only text starting with "(" or, ignoring case, SELECT is treated as a query; anything
        // else is taken as a table name.
        if (trimmed.StartsWith("(") || trimmed.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
        {
            // COPY needs a query in parentheses, so "select id from t" becomes "COPY (select id
            // from t) TO STDOUT (FORMAT text)", while "(select 1)" is used as written.
            var selectSql = trimmed.StartsWith("(") ? trimmed : $"({trimmed})";
            return $"COPY {selectSql} TO STDOUT (FORMAT text)";
        }
        var qualifiedTable = PostgresScriptValueConverter.BuildQualifiedTable(queryOrTable, schema);
        return $"COPY {qualifiedTable} TO STDOUT (FORMAT text)";
    }

    /// <summary>
    /// Wraps one open connection and transaction; the caller runs statements, then commits or rolls
    /// back, and must dispose it, which closes the connection.
    /// </summary>
    private sealed class PostgresTransactionSession : IPostgresTransactionSession
    {
        private readonly NpgsqlConnection _connection;
        private readonly NpgsqlTransaction _transaction;
        /// <summary>
        /// Set only after a commit or rollback succeeds, so a failed commit leaves it false and
        /// disposal still tries a rollback.
        /// </summary>
        private bool _completed;

        public PostgresTransactionSession(NpgsqlConnection connection, NpgsqlTransaction transaction)
        {
            _connection = connection;
            _transaction = transaction;
        }

        public async Task<List<Dictionary<string, object?>>> QueryAsync(string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default)
        {
            await using var cmd = CreateTransactionCommand(_connection, _transaction, sql);
            BindParameters(cmd, parameters);
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            return await ReadRowsAsync(reader, cancellationToken);
        }

        public async Task<Dictionary<string, object?>?> QueryOneAsync(string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default)
        {
            var rows = await QueryAsync(sql, parameters, cancellationToken);
            return rows.Count > 0 ? rows[0] : null;
        }

        public async Task<Dictionary<string, object?>> ExecuteAsync(string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default)
        {
            await using var cmd = CreateTransactionCommand(_connection, _transaction, sql);
            BindParameters(cmd, parameters);
            var rowsAffected = await cmd.ExecuteNonQueryAsync(cancellationToken);
            return RowsAffected(rowsAffected);
        }

        public async Task<object?> ScalarAsync(string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default)
        {
            await using var cmd = CreateTransactionCommand(_connection, _transaction, sql);
            BindParameters(cmd, parameters);
            var result = await cmd.ExecuteScalarAsync(cancellationToken);
            return result is null or DBNull ? null : PostgresScriptValueConverter.MapValue(result);
        }

        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            // A second commit or rollback after completion is a no-op rather than an error.
            if (_completed) return;
            await _transaction.CommitAsync(cancellationToken);
            _completed = true;
        }

        public async Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            if (_completed) return;
            await _transaction.RollbackAsync(cancellationToken);
            _completed = true;
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // Disposing without an earlier commit rolls back, so abandoned sessions never
                // commit their changes.
                if (!_completed)
                    await RollbackAsync();
            }
            finally
            {
                // Runs even if the rollback throws, so the transaction and then the connection are
                // always released, in that order.
                await _transaction.DisposeAsync();
                await _connection.DisposeAsync();
            }
        }
    }
}
