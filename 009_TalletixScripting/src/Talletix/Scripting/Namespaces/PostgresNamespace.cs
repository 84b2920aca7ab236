/*
 * Maps each script call onto an IPostgresScriptService method. Each call follows the same order:
 * the Service getter applies the origin policy and the service check, then
 * PostgresConnectionResolver turns the connection name into a connection string, then the service
 * runs with ctx.CancellationToken. Success wraps the outcome as a two-element list. Query-style
 * calls pass the connection name, SQL and parameters as separate arguments. Catalog, batch and
 * COPY calls instead build request objects that carry the name, while the connection string still
 * travels alongside. executeBatch and copyFrom turn loose script tables into typed statements and
 * rows before the service serializes them.
 */
using System.ComponentModel;
using Talletix.Scripting.Contracts;

namespace Talletix.Scripting.Namespaces;

/// <summary>
/// g.postgres: PostgreSQL over the host's IPostgresScriptService, through a connection saved in the
/// secret store and named first in every call. Each call returns [result, null], as Janet's does;
/// failures are thrown.
/// </summary>
[ScriptNamespace("postgres", "PostgreSQL through a saved connection named first; every call returns [result, null].")]
public sealed class PostgresNamespace(ScriptContext ctx)
{
    /// <summary>The service, once the access policy allows it: MCP-origin scripts may not use g.postgres.</summary>
    private IPostgresScriptService Service
    {
        // Evaluated on every access, so the checks run per call.
        get
        {
            // The origin check comes first, so an MCP-origin script is refused even when no
            // service is attached.
            if (ctx.Origin == ScriptTaskOrigin.Mcp)
                throw new UnauthorizedAccessException("Access denied: MCP-origin scripts cannot use g.postgres");
            return ctx.Postgres ?? throw new InvalidOperationException("g.postgres requires a PostgreSQL script service.");
        }
    }

    /// <summary>
    /// The saved connection is resolved anew for each call. Because C# evaluates the Service
    /// receiver before its arguments, resolution happens only after the access checks pass.
    /// </summary>
    private string ConnectionString(string connection) => PostgresConnectionResolver.ResolveConnectionString(ctx, connection);

    /// <summary>
    /// The second slot is always null, since errors are thrown instead of being returned in it.
    /// </summary>
    private static List<object?> Success(object? result) => [result, null];

    /// <summary>
    /// A null parameters list is passed on unchanged to the service.
    /// </summary>
    [Description("Runs a query with $1, $2, ... bound to parameters; returns [rows, null], each row keyed by column name.")]
    public List<object?> query(string connection, string sql, List<object?>? parameters = null) =>
        Success(Service.Query(connection, sql, parameters, ConnectionString(connection), ctx.CancellationToken));

    [Description("Runs a query; returns [first row or null, null].")]
    public List<object?> queryOne(string connection, string sql, List<object?>? parameters = null) =>
        Success(Service.QueryOne(connection, sql, parameters, ConnectionString(connection), ctx.CancellationToken));

    [Description("Runs a statement; returns [{rowsAffected}, null].")]
    public List<object?> execute(string connection, string sql, List<object?>? parameters = null) =>
        Success(Service.Execute(connection, sql, parameters, ConnectionString(connection), ctx.CancellationToken));

    [Description("Runs a query; returns [first column of the first row, null].")]
    public List<object?> scalar(string connection, string sql, List<object?>? parameters = null) =>
        Success(Service.Scalar(connection, sql, parameters, ConnectionString(connection), ctx.CancellationToken));

    /// <summary>
    /// The catalog calls wrap the name in a request object. The query calls pass it as a plain
    /// argument.
    /// </summary>
    [Description("Returns [database names, null].")]
    public List<object?> listDatabases(string connection) =>
        Success(Service.ListDatabases(new PostgresConnectionRequest { ConnectionName = connection }, ConnectionString(connection), ctx.CancellationToken));

    [Description("Returns [schema names, null], without the system schemas.")]
    public List<object?> listSchemas(string connection) =>
        Success(Service.ListSchemas(new PostgresConnectionRequest { ConnectionName = connection }, ConnectionString(connection), ctx.CancellationToken));

    [Description("Returns [tables of the schema (default public), null].")]
    public List<object?> listTables(string connection, string schema = "public") =>
        Success(Service.ListTables(new PostgresListTablesRequest { ConnectionName = connection, SchemaName = schema },
            ConnectionString(connection), ctx.CancellationToken));

    [Description("Returns [the table's columns, null].")]
    public List<object?> describeTable(string connection, string table, string schema = "public") =>
        Success(Service.DescribeTable(new PostgresDescribeTableRequest { ConnectionName = connection, TableName = table, SchemaName = schema },
            ConnectionString(connection), ctx.CancellationToken));

    /// <summary>
    /// table defaults to null and is sent as is. The service decides what a missing table means.
    /// </summary>
    [Description("Returns [the table's indexes, null]; the table is required.")]
    public List<object?> listIndexes(string connection, string schema = "public", string? table = null) =>
        Success(Service.ListIndexes(new PostgresListIndexesRequest { ConnectionName = connection, SchemaName = schema, TableName = table },
            ConnectionString(connection), ctx.CancellationToken));

    [Description("Returns [the table's constraints, null]; the table is required.")]
    public List<object?> listConstraints(string connection, string schema = "public", string? table = null) =>
        Success(Service.ListConstraints(new PostgresListConstraintsRequest { ConnectionName = connection, SchemaName = schema, TableName = table },
            ConnectionString(connection), ctx.CancellationToken));

    /// <summary>Statements are objects with sql and optional params; others, and those without sql, are skipped.</summary>
    [Description("Runs statements ({sql, params}) in one transaction; returns [{results: [{rowsAffected}...]}, null].")]
    public List<object?> executeBatch(string connection, List<object?> statements)
    {
        // Read once so the policy check runs a single time and the same instance both serializes
        // and executes the batch.
        var service = Service;
        // Non-table entries and tables whose sql is not a non-empty string are dropped. params is
        // kept only when it is a list, and is null otherwise. For example, [{sql:"DELETE FROM t"},
        // "x", {sql:""}] yields one statement. An input with nothing usable still sends an empty
        // batch.
        var batch = statements.OfType<Dictionary<string, object?>>()
            .Where(s => s.GetValueOrDefault("sql") is string { Length: > 0 })
            .Select(s => new PostgresStatement((string)s["sql"]!, s.GetValueOrDefault("params") as List<object?>))
            .ToList();
        // The statements cross to the service as JSON made by its own serializer, not as objects.
        return Success(service.ExecuteBatch(new PostgresExecuteBatchRequest
        {
            ConnectionName = connection,
            StatementsJson = service.SerializeStatements(batch)
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    /// <summary>Rows that are not arrays are skipped; options.columns, when given, win over columns.</summary>
    [Description("Copies rows (arrays in column order) into the table through COPY; options may hold schema and columns. Returns [{rowsCopied}, null].")]
    public List<object?> copyFrom(string connection, string table, List<string>? columns = null, List<object?>? rows = null, Dictionary<string, object?>? options = null)
    {
        // A null rows list throws ArgumentNullException. Rows that are not lists are silently
        // dropped, so [[1,"a"], "bad"] copies one row.
        var service = Service;
        var copyRows = (rows ?? throw new ArgumentNullException(nameof(rows))).OfType<List<object?>>().ToList();
        // Converted before the request is built, so options problems don't reach the service.
        var copyOptions = CopyOptions(options);
        return Success(service.CopyFrom(new PostgresCopyFromRequest
        {
            ConnectionName = connection,
            TableName = table,
            ColumnsJson = service.SerializeCopyColumns(columns),
            RowsJson = service.SerializeCopyRows(copyRows),
            Schema = copyOptions?.Schema,
            Columns = copyOptions?.Columns
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    /// <summary>The third argument is not read (as in Janet); options come fourth.</summary>
    [Description("Exports the table through COPY; options (4th argument, the 3rd is unused) may hold schema. Returns [rows as arrays of text, null].")]
    public List<object?> copyTo(string connection, string table, object? unused = null, Dictionary<string, object?>? options = null)
    {
        // The third argument is never read, and only options shape the request.
        var service = Service;
        var copyOptions = CopyOptions(options);
        return Success(service.CopyTo(new PostgresCopyToRequest
        {
            ConnectionName = connection,
            TableName = table,
            Schema = copyOptions?.Schema,
            Columns = copyOptions?.Columns
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    /// <summary>schema when a string; columns stringified with empty names dropped, and none left means not given.</summary>
    private static PostgresCopyOptions? CopyOptions(Dictionary<string, object?>? options)
    {
        // Without options the request gets null Schema and Columns.
        if (options == null) return null;
        // Each column becomes its ToString() text, with null and empty names removed. For example,
        // ["id", null, "", 5] becomes ["id", "5"].
        var columns = (options.GetValueOrDefault("columns") as List<object?>)?
            .Select(c => c?.ToString()).Where(c => !string.IsNullOrEmpty(c)).Cast<string>().ToArray();
        // A schema that is not a string becomes null. A column list left empty, such as ["",
        // null], also becomes null.
        return new PostgresCopyOptions(options.GetValueOrDefault("schema") as string, columns is { Length: > 0 } ? columns : null);
    }
}
