/*
 * Lets scripts use PostgreSQL through async members that an implementation supplies, and through
 * synchronous default members for engines that cannot await. The synchronous members either take
 * SQL and parameters directly, or take a request object: they turn its JSON text into statements,
 * rows or column lists, check that a table name is present, and block on the matching async
 * member. The Serialize members write the JSON text those request objects carry, in the shapes
 * ExecuteBatch and CopyFrom read back.
 */
using System.Text.Json;
using Talletix.Scripting.Contracts;

namespace Talletix.Scripting;

/// <summary>
/// PostgreSQL for scripts. The async members take the connection string; the synchronous,
/// request-object members below serve engines without async calls (Janet) and forward to them.
/// Rows come back as dictionaries keyed by column name, numbers as double.
/// </summary>
public interface IPostgresScriptService
{
    /// <summary>
    /// An implementation must provide these members. Each synchronous database member below blocks
    /// on one of them with GetAwaiter().GetResult(), which rethrows the task's exception unwrapped.
    /// </summary>
    Task<List<Dictionary<string, object?>>> QueryAsync(string connectionString, string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object?>?> QueryOneAsync(string connectionString, string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object?>> ExecuteAsync(string connectionString, string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default);
    Task<object?> ScalarAsync(string connectionString, string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default);
    Task<string[]> ListDatabasesAsync(string connectionString, CancellationToken cancellationToken = default);
    Task<string[]> ListSchemasAsync(string connectionString, bool includeSystem = false, CancellationToken cancellationToken = default);
    Task<List<Dictionary<string, object?>>> ListTablesAsync(string connectionString, string? schema = null, CancellationToken cancellationToken = default);
    Task<List<Dictionary<string, object?>>> DescribeTableAsync(string connectionString, string table, string? schema = null, CancellationToken cancellationToken = default);
    Task<List<Dictionary<string, object?>>> ListIndexesAsync(string connectionString, string table, string? schema = null, CancellationToken cancellationToken = default);
    Task<List<Dictionary<string, object?>>> ListConstraintsAsync(string connectionString, string table, string? schema = null, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object?>> ExecuteBatchAsync(string connectionString, IReadOnlyList<PostgresStatement> statements, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object?>> CopyFromAsync(string connectionString, string table, IReadOnlyList<IReadOnlyList<object?>> rows, PostgresCopyOptions? options = null, CancellationToken cancellationToken = default);
    Task<List<object?[]>> CopyToAsync(string connectionString, string queryOrTable, PostgresCopyOptions? options = null, CancellationToken cancellationToken = default);
    Task<IPostgresTransactionSession> BeginTransactionAsync(string connectionString, CancellationToken cancellationToken = default);
    void ClearCache(string? connectionString = null);

    // Synchronous request API. connectionName only names the connection; connectionString is
    // what is used.
    List<Dictionary<string, object?>> Query(string connectionName, string sql, IReadOnlyList<object?>? parameters, string connectionString, CancellationToken cancellationToken = default)
        => QueryAsync(connectionString, sql, parameters, cancellationToken).GetAwaiter().GetResult();
    /// <summary>
    /// Passes on a null result from QueryOneAsync, as its return type allows.
    /// </summary>
    Dictionary<string, object?>? QueryOne(string connectionName, string sql, IReadOnlyList<object?>? parameters, string connectionString, CancellationToken cancellationToken = default)
        => QueryOneAsync(connectionString, sql, parameters, cancellationToken).GetAwaiter().GetResult();
    Dictionary<string, object?> Execute(string connectionName, string sql, IReadOnlyList<object?>? parameters, string connectionString, CancellationToken cancellationToken = default)
        => ExecuteAsync(connectionString, sql, parameters, cancellationToken).GetAwaiter().GetResult();
    object? Scalar(string connectionName, string sql, IReadOnlyList<object?>? parameters, string connectionString, CancellationToken cancellationToken = default)
        => ScalarAsync(connectionString, sql, parameters, cancellationToken).GetAwaiter().GetResult();
    string[] ListDatabases(PostgresConnectionRequest request, string connectionString, CancellationToken cancellationToken = default)
        => ListDatabasesAsync(connectionString, cancellationToken).GetAwaiter().GetResult();
    /// <summary>
    /// Always passes includeSystem false, so a request cannot ask for system schemas.
    /// </summary>
    string[] ListSchemas(PostgresConnectionRequest request, string connectionString, CancellationToken cancellationToken = default)
        => ListSchemasAsync(connectionString, false, cancellationToken).GetAwaiter().GetResult();
    List<Dictionary<string, object?>> ListTables(PostgresListTablesRequest request, string connectionString, CancellationToken cancellationToken = default)
        => ListTablesAsync(connectionString, request.SchemaName, cancellationToken).GetAwaiter().GetResult();
    /// <summary>
    /// RequireTable runs before the async call, so a missing, empty or whitespace TableName throws
    /// ArgumentException without touching the database. SchemaName may stay null; the same holds
    /// for ListIndexes and ListConstraints.
    /// </summary>
    List<Dictionary<string, object?>> DescribeTable(PostgresDescribeTableRequest request, string connectionString, CancellationToken cancellationToken = default)
        => DescribeTableAsync(connectionString, RequireTable(request.TableName), request.SchemaName, cancellationToken).GetAwaiter().GetResult();
    List<Dictionary<string, object?>> ListIndexes(PostgresListIndexesRequest request, string connectionString, CancellationToken cancellationToken = default)
        => ListIndexesAsync(connectionString, RequireTable(request.TableName), request.SchemaName, cancellationToken).GetAwaiter().GetResult();
    List<Dictionary<string, object?>> ListConstraints(PostgresListConstraintsRequest request, string connectionString, CancellationToken cancellationToken = default)
        => ListConstraintsAsync(connectionString, RequireTable(request.TableName), request.SchemaName, cancellationToken).GetAwaiter().GetResult();

    Dictionary<string, object?> ExecuteBatch(PostgresExecuteBatchRequest request, string connectionString, CancellationToken cancellationToken = default)
    {
        // Each array item needs a string "sql" property; GetProperty throws when it is missing.
        // "parameters" is used only when it is an array, with each item converted by
        // PostgresScriptValueConverter.FromJson. A missing or null entry gives null parameters, so
        // [{"sql":"select 1","parameters":null}] yields one statement with no parameter list.
        var statements = JsonSerializer.Deserialize<List<JsonElement>>(request.StatementsJson)!
            .Select(s => new PostgresStatement(
                s.GetProperty("sql").GetString()!,
                s.TryGetProperty("parameters", out var p) && p.ValueKind == JsonValueKind.Array
                    ? p.EnumerateArray().Select(PostgresScriptValueConverter.FromJson).ToList()
                    : null))
            .ToList();
        // The whole list is built first, so malformed JSON in any item fails the call before any
        // statement is sent.
        return ExecuteBatchAsync(connectionString, statements, cancellationToken).GetAwaiter().GetResult();
    }

    Dictionary<string, object?> CopyFrom(PostgresCopyFromRequest request, string connectionString, CancellationToken cancellationToken = default)
    {
        // RowsJson must be an array of arrays, and each cell goes through FromJson. Rows are
        // parsed before the table check, so bad row JSON throws JsonException even when TableName
        // is also blank.
        var rows = JsonSerializer.Deserialize<List<List<JsonElement>>>(request.RowsJson)!
            .Select(r => (IReadOnlyList<object?>)r.Select(PostgresScriptValueConverter.FromJson).ToList())
            .ToList();
        // Columns wins whenever it is not null, even as an empty array; only null falls back to
        // ColumnsJson. With Columns ["id"] and ColumnsJson ["id","name"], only id is passed.
        var columns = request.Columns
            ?? (request.ColumnsJson is null ? null : JsonSerializer.Deserialize<string[]>(request.ColumnsJson));
        return CopyFromAsync(connectionString, RequireTable(request.TableName), rows, new PostgresCopyOptions(request.Schema, columns), cancellationToken)
            .GetAwaiter().GetResult();
    }

    /// <summary>
    /// RequireTable only checks for blank text, so a query such as "SELECT id FROM t" passes
    /// unchanged as queryOrTable.
    /// </summary>
    List<object?[]> CopyTo(PostgresCopyToRequest request, string connectionString, CancellationToken cancellationToken = default)
        => CopyToAsync(connectionString, RequireTable(request.TableName), new PostgresCopyOptions(request.Schema, request.Columns), cancellationToken)
            .GetAwaiter().GetResult();

    /// <summary>
    /// The lower-case names sql and parameters are the ones ExecuteBatch reads, so the output
    /// round-trips. A statement with null Parameters is written as "parameters":null and read back
    /// as null.
    /// </summary>
    string SerializeStatements(IReadOnlyList<PostgresStatement> statements)
        => JsonSerializer.Serialize(statements.Select(s => new { sql = s.Sql, parameters = s.Parameters }));

    /// <summary>
    /// Null or no columns give null, which copies every column.
    /// </summary>
    string? SerializeCopyColumns(IEnumerable<string>? columns)
        => columns is null || !columns.Any() ? null : JsonSerializer.Serialize(columns);

    /// <summary>
    /// Writes the array-of-arrays shape that CopyFrom reads from RowsJson, for example
    /// [[1,"a"],[2,"b"]] for two rows.
    /// </summary>
    string SerializeCopyRows(IReadOnlyList<IReadOnlyList<object?>> rows) => JsonSerializer.Serialize(rows);

    /// <summary>
    /// Any other name is returned unchanged, without trimming or quoting.
    /// </summary>
    private static string RequireTable(string? table)
        => string.IsNullOrWhiteSpace(table) ? throw new ArgumentException("A table name is required.") : table;
}
