namespace Talletix.Scripting;

/// <summary>
/// One statement of a batch; Parameters bind by position to $1, $2, ...
/// </summary>
public sealed record PostgresStatement(string Sql, IReadOnlyList<object?>? Parameters = null);

/// <summary>
/// COPY settings: the table's schema, and the columns in row order (null means every column).
/// </summary>
public sealed record PostgresCopyOptions(string? Schema = null, string[]? Columns = null);

/// <summary>
/// A transaction on one connection, open until committed, rolled back or disposed (which rolls
/// back).
/// </summary>
public interface IPostgresTransactionSession : IAsyncDisposable
{
    Task<List<Dictionary<string, object?>>> QueryAsync(string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object?>?> QueryOneAsync(string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object?>> ExecuteAsync(string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default);
    Task<object?> ScalarAsync(string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default);
    Task CommitAsync(CancellationToken cancellationToken = default);
    Task RollbackAsync(CancellationToken cancellationToken = default);
}
