/*
 * Exercises the Postgres script service against a live server, with one freshly named table per
 * test. xUnit builds a new instance for each test, so InitializeAsync creates the table named by
 * _table and DisposeAsync drops it before disposing the provider. Each test goes through the
 * service resolved from the desktop registration and checks what scripts get back. Counts and
 * numbers arrive as doubles and COPY exports arrive as text. Transactions and batches either keep
 * their writes whole or leave the table unchanged.
 */
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talletix.Scripting;
using Talletix.Scripting.Contracts;
using Xunit;

namespace Talletix.Tests.Integrations;

public sealed class PostgresIntegrationTests : IAsyncLifetime
{
    private readonly ServiceProvider _services = IntegrationServers.DesktopServices();
    private readonly string _cs = IntegrationServers.Postgres;
    /// <summary>
    /// A new name for each instance keeps every test's rows apart from every other test's.
    /// </summary>
    private readonly string _table = IntegrationServers.Unique("items_");
    private IPostgresScriptService Pg => _services.GetRequiredService<IPostgresScriptService>();

    public async Task InitializeAsync()
    {
        var builder = new NpgsqlConnectionStringBuilder(_cs);
        // The host and port from the connection string go to Require before any SQL runs.
        IntegrationServers.Require("PostgreSQL", builder.Host!, builder.Port);
        await Pg.ExecuteAsync(_cs, $"CREATE TABLE {_table} (id int PRIMARY KEY, name text NOT NULL, price numeric)");
    }

    public async Task DisposeAsync()
    {
        await Pg.ExecuteAsync(_cs, $"DROP TABLE IF EXISTS {_table}");
        await _services.DisposeAsync();
    }

    [Fact]
    public async Task Execute_ReportsRowsAffected_AndQueryReturnsRowsWithScriptNumbers()
    {
        // Five parameters fill two rows, and the second row's price is a literal NULL, so two rows
        // are affected.
        var inserted = await Pg.ExecuteAsync(_cs, $"INSERT INTO {_table} VALUES ($1, $2, $3), ($4, $5, NULL)", new object?[] { 1, "pen", 2.5m, 2, "ink" });
        // The id filter is the double 1.0, the form script numbers take, and it is compared
        // against the int column.
        var rows = await Pg.QueryAsync(_cs, $"SELECT id, name, price FROM {_table} WHERE id >= $1 ORDER BY id", new object?[] { 1.0 });

        Assert.Equal(2.0, inserted["rowsAffected"]);
        // Both the int id and the numeric price come back as doubles (1 gives 1.0 and 2.5m gives
        // 2.5), while text stays a string.
        Assert.Equal(new object?[] { 1.0, "pen", 2.5 }, rows[0].Values);
        Assert.Null(rows[1]["price"]);
    }

    [Fact]
    public async Task CopyFrom_ThenCopyTo_RoundTripsTabsNewlinesAndNulls()
    {
        var copied = Pg.CopyFrom(new PostgresCopyFromRequest
        {
            TableName = _table,
            ColumnsJson = Pg.SerializeCopyColumns(new[] { "id", "name", "price" }),
            RowsJson = Pg.SerializeCopyRows(new List<IReadOnlyList<object?>> { new object?[] { 1.0, "a\tb", null }, new object?[] { 2.0, "c\nd", 4.0 } })
        }, _cs);
        var exported = await Pg.CopyToAsync(_cs, $"SELECT id, name, price FROM {_table} ORDER BY id");

        Assert.Equal(2.0, copied["rowsCopied"]);
        // COPY output keeps every value as a string, so id 1 reads "1" and price 4.0 reads "4".
        // The tab, the newline and the null come back unchanged.
        Assert.Equal(new object?[] { "1", "a\tb", null }, exported[0]);
        Assert.Equal(new object?[] { "2", "c\nd", "4" }, exported[1]);
    }

    [Fact]
    public async Task Transaction_CommitKeepsWrites_DisposeWithoutCommitRollsBack()
    {
        await using (var tx = await Pg.BeginTransactionAsync(_cs))
        {
            await tx.ExecuteAsync($"INSERT INTO {_table} VALUES (1, 'kept', NULL)");
            await tx.CommitAsync();
        }
        await using (var tx = await Pg.BeginTransactionAsync(_cs))
        {
            await tx.ExecuteAsync($"INSERT INTO {_table} VALUES (2, 'dropped', NULL)");
            // Inside the open transaction its own uncommitted insert is visible, so the count is
            // 2.
            Assert.Equal(2.0, await tx.ScalarAsync($"SELECT count(*) FROM {_table}"));
        }

        // Disposing the second transaction without CommitAsync discards row 2 and leaves only the
        // committed row.
        Assert.Equal(1.0, await Pg.ScalarAsync(_cs, $"SELECT count(*) FROM {_table}"));
    }

    [Fact]
    public async Task ExecuteBatch_FailingStatementRollsBackTheWholeBatch()
    {
        var request = new PostgresExecuteBatchRequest
        {
            StatementsJson = Pg.SerializeStatements(new[]
            {
                new PostgresStatement($"INSERT INTO {_table} VALUES ($1, $2, NULL)", new object?[] { 1.0, "first" }),
                new PostgresStatement($"INSERT INTO {_table} VALUES ($1, NULL, NULL)", new object?[] { 2.0 }),
            })
        };

        // The second statement puts NULL into the NOT NULL name column, so the batch throws. The
        // count of 0 shows the first insert was undone as well.
        Assert.Throws<PostgresException>(() => Pg.ExecuteBatch(request, _cs));
        Assert.Equal(0.0, await Pg.ScalarAsync(_cs, $"SELECT count(*) FROM {_table}"));
    }

    [Fact]
    public void ListIndexes_ReadsColumnsFromTheDefinition_AndRequiresATable()
    {
        var indexes = Pg.ListIndexes(new PostgresListIndexesRequest { TableName = _table }, _cs);

        // The table's only index is the primary key declared by CREATE TABLE.
        var primary = Assert.Single(indexes);
        Assert.Equal(new[] { "id" }, primary["columns"]);
        Assert.Equal(true, primary["isPrimary"]);
        // A request with no TableName throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Pg.ListIndexes(new PostgresListIndexesRequest(), _cs));
    }
}
