namespace Talletix.Scripting.Contracts;

/// <summary>
/// Request objects of the synchronous script API (Janet). The connection string travels beside
/// the request, already resolved from ConnectionName.
/// </summary>
public class PostgresConnectionRequest
{
    public string? ConnectionName { get; init; }
}

public sealed class PostgresListTablesRequest : PostgresConnectionRequest
{
    public string? SchemaName { get; init; }
}

public sealed class PostgresDescribeTableRequest : PostgresConnectionRequest
{
    public string TableName { get; init; } = "";
    public string? SchemaName { get; init; }
}

public sealed class PostgresListIndexesRequest : PostgresConnectionRequest
{
    public string? SchemaName { get; init; }
    public string? TableName { get; init; }
}

public sealed class PostgresListConstraintsRequest : PostgresConnectionRequest
{
    public string? SchemaName { get; init; }
    public string? TableName { get; init; }
}

public sealed class PostgresExecuteBatchRequest : PostgresConnectionRequest
{
    /// <summary>
    /// JSON array of {"sql": ..., "parameters": [...]}, as SerializeStatements writes it.
    /// </summary>
    public string StatementsJson { get; init; } = "[]";
}

public sealed class PostgresCopyFromRequest : PostgresConnectionRequest
{
    public string TableName { get; init; } = "";
    public string? ColumnsJson { get; init; }
    public string RowsJson { get; init; } = "[]";
    public string? Schema { get; init; }
    /// <summary>
    /// Columns from the options table; they win over ColumnsJson.
    /// </summary>
    public string[]? Columns { get; init; }
}

public sealed class PostgresCopyToRequest : PostgresConnectionRequest
{
    /// <summary>
    /// A table name, or a query starting with SELECT or "(".
    /// </summary>
    public string TableName { get; init; } = "";
    public string? Schema { get; init; }
    public string[]? Columns { get; init; }
}
