/*
 * Stores browser navigation history entries in a SQLite table and reads them back. The constructor
 * creates the table and its indexes before any other method can run, so every later query can
 * assume they exist. Each public method builds its SQL, passes the work as a delegate to
 * _db.ExecuteLocked, and returns that delegate's result. Timestamps are written as round-trip "o"
 * strings, and ReadEntry turns each row back into a NavigationEntry.
 */
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

/// <summary>
/// Repository implementation for navigation history entries using SQLite.
/// </summary>
public class NavigationHistoryRepository : INavigationHistoryRepository
{
    private readonly SqliteDatabase _db;

    /// <summary>
    /// Initializes a new instance of <see cref="NavigationHistoryRepository"/>.
    /// </summary>
    /// <param name="db">The SQLite database instance.</param>
    public NavigationHistoryRepository(SqliteDatabase db)
    {
        // The database must be assigned before CreateTable runs, because CreateTable reaches it
        // through this field.
        _db = db;
        CreateTable();
    }

    private void CreateTable()
    {
        _db.ExecuteLocked(() =>
        {
            // IF NOT EXISTS lets this schema run on every construction without failing once the
            // table is already there.
            using var c = _db.CreateCommand(@"
                CREATE TABLE IF NOT EXISTS navigation_history (
                    Id TEXT PRIMARY KEY,
                    Url TEXT NOT NULL,
                    Title TEXT NOT NULL DEFAULT '',
                    TabId TEXT NOT NULL DEFAULT '',
                    TabName TEXT NOT NULL DEFAULT '',
                    Timestamp TEXT NOT NULL,
                    HttpStatusCode INTEGER NOT NULL DEFAULT 0,
                    NavigationType INTEGER NOT NULL DEFAULT 0,
                    Referrer TEXT,
                    DurationMs INTEGER NOT NULL DEFAULT 0
                )");
            c.ExecuteNonQuery();

            // These indexes cover the columns that Search and GetByTab filter or sort on: Url,
            // Timestamp and TabId.
            using var c2 = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_nav_url ON navigation_history(Url)");
            c2.ExecuteNonQuery();

            using var c3 = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_nav_timestamp ON navigation_history(Timestamp)");
            c3.ExecuteNonQuery();

            using var c4 = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_nav_tabid ON navigation_history(TabId)");
            c4.ExecuteNonQuery();
        });
    }

    /// <inheritdoc />
    public void Insert(NavigationEntry entry)
    {
        _db.ExecuteLocked(() =>
        {
            using var c = _db.CreateCommand(@"
                INSERT INTO navigation_history (Id, Url, Title, TabId, TabName, Timestamp, HttpStatusCode, NavigationType, Referrer, DurationMs)
                VALUES (@Id, @Url, @Title, @TabId, @TabName, @Timestamp, @HttpStatusCode, @NavigationType, @Referrer, @DurationMs)");
            // The Id is the primary key, so inserting a duplicate Id makes SQLite throw a
            // constraint error instead of overwriting the row.
            c.Parameters.AddWithValue("@Id", entry.Id);
            c.Parameters.AddWithValue("@Url", entry.Url);
            c.Parameters.AddWithValue("@Title", entry.Title);
            c.Parameters.AddWithValue("@TabId", entry.TabId);
            c.Parameters.AddWithValue("@TabName", entry.TabName);
            // The "o" format makes sortable text, but SQLite compares these strings as text, so
            // filters and ordering are chronological only when stored values share the same
            // DateTimeKind form (Z, an offset, or neither).
            c.Parameters.AddWithValue("@Timestamp", entry.Timestamp.ToString("o"));
            c.Parameters.AddWithValue("@HttpStatusCode", entry.HttpStatusCode);
            c.Parameters.AddWithValue("@NavigationType", (int)entry.NavigationType);
            // A null Referrer must be sent as DBNull.Value, because a plain null parameter value
            // is not accepted; ReadEntry maps it back to null.
            c.Parameters.AddWithValue("@Referrer", (object?)entry.Referrer ?? DBNull.Value);
            c.Parameters.AddWithValue("@DurationMs", entry.DurationMs);
            c.ExecuteNonQuery();
        });
    }

    /// <inheritdoc />
    public IEnumerable<NavigationEntry> Search(string? query, string? tabId, DateTime? from, DateTime? to, int skip, int take, string? sortBy = null, bool ascending = false)
    {
        return _db.ExecuteLocked(() =>
        {
            var conditions = new List<string>();
            var sql = "SELECT * FROM navigation_history";

            // Each filter adds one condition, joined with AND. For example, query "foo" and tabId
            // "t1" with no dates gives "WHERE (Url LIKE @Query OR Title LIKE @Query) AND TabId =
            // @TabId".
            if (!string.IsNullOrWhiteSpace(query))
            {
                conditions.Add("(Url LIKE @Query OR Title LIKE @Query)");
            }

            if (!string.IsNullOrEmpty(tabId))
            {
                conditions.Add("TabId = @TabId");
            }

            if (from.HasValue)
            {
                conditions.Add("Timestamp >= @From");
            }

            if (to.HasValue)
            {
                conditions.Add("Timestamp <= @To");
            }

            if (conditions.Count > 0)
            {
                sql += " WHERE " + string.Join(" AND ", conditions);
            }

            // Only these fixed column names go into the SQL text; any other sortBy, including
            // null, falls back to Timestamp. The default sort is newest first.
            var orderColumn = sortBy switch
            {
                "url" => "Url",
                "status" => "HttpStatusCode",
                _ => "Timestamp",
            };
            var orderDir = ascending ? "ASC" : "DESC";
            sql += $" ORDER BY {orderColumn} {orderDir}";
            sql += " LIMIT @Take OFFSET @Skip";

            using var c = _db.CreateCommand(sql);

            // These checks must match the condition checks above exactly. If one diverged, a
            // placeholder would have no value bound, or a value would be bound with no
            // placeholder.
            if (!string.IsNullOrWhiteSpace(query))
            {
                // Wrapping the query in % matches it anywhere in Url or Title; SQLite's LIKE
                // ignores ASCII case.
                c.Parameters.AddWithValue("@Query", $"%{query}%");
            }

            if (!string.IsNullOrEmpty(tabId))
            {
                c.Parameters.AddWithValue("@TabId", tabId);
            }

            if (from.HasValue)
            {
                c.Parameters.AddWithValue("@From", from.Value.ToString("o"));
            }

            if (to.HasValue)
            {
                c.Parameters.AddWithValue("@To", to.Value.ToString("o"));
            }

            c.Parameters.AddWithValue("@Take", take);
            c.Parameters.AddWithValue("@Skip", skip);

            // The list is filled completely inside the delegate, so the reader and command are
            // disposed before the rows leave ExecuteLocked.
            var results = new List<NavigationEntry>();
            using var reader = c.ExecuteReader();
            while (reader.Read())
            {
                results.Add(ReadEntry(reader));
            }

            return results;
        });
    }

    /// <inheritdoc />
    public IEnumerable<NavigationEntry> GetByTab(string tabId, int skip, int take)
    {
        return _db.ExecuteLocked(() =>
        {
            using var c = _db.CreateCommand(@"
                SELECT * FROM navigation_history
                WHERE TabId = @TabId
                ORDER BY Timestamp DESC
                LIMIT @Take OFFSET @Skip");
            c.Parameters.AddWithValue("@TabId", tabId);
            c.Parameters.AddWithValue("@Take", take);
            c.Parameters.AddWithValue("@Skip", skip);

            var results = new List<NavigationEntry>();
            using var reader = c.ExecuteReader();
            while (reader.Read())
            {
                results.Add(ReadEntry(reader));
            }

            return results;
        });
    }

    /// <inheritdoc />
    public int DeleteOlderThan(DateTime cutoff)
    {
        return _db.ExecuteLocked(() =>
        {
            // The comparison is strictly less-than, so an entry stamped exactly at the cutoff is
            // kept; the return value is the number of deleted rows.
            using var c = _db.CreateCommand("DELETE FROM navigation_history WHERE Timestamp < @Cutoff");
            c.Parameters.AddWithValue("@Cutoff", cutoff.ToString("o"));
            return c.ExecuteNonQuery();
        });
    }

    /// <inheritdoc />
    public int Clear()
    {
        return _db.ExecuteLocked(() =>
        {
            using var c = _db.CreateCommand("DELETE FROM navigation_history");
            return c.ExecuteNonQuery();
        });
    }

    /// <inheritdoc />
    public int Count()
    {
        return _db.ExecuteLocked(() =>
        {
            using var c = _db.CreateCommand("SELECT COUNT(*) FROM navigation_history");
            // SQLite returns COUNT(*) as a 64-bit integer, and Convert.ToInt32 narrows it to the
            // int this method returns.
            return Convert.ToInt32(c.ExecuteScalar());
        });
    }

    /// <summary>
    /// Columns are looked up by name, so the positions returned by SELECT * don't matter.
    /// DateTime.Parse with no styles converts a stored Z or offset value to local time, so the Kind
    /// read back can differ from what Insert received.
    /// </summary>
    private static NavigationEntry ReadEntry(SqliteDataReader reader)
    {
        return new NavigationEntry
        {
            Id = reader.GetString(reader.GetOrdinal("Id")),
            Url = reader.GetString(reader.GetOrdinal("Url")),
            Title = reader.GetString(reader.GetOrdinal("Title")),
            TabId = reader.GetString(reader.GetOrdinal("TabId")),
            TabName = reader.GetString(reader.GetOrdinal("TabName")),
            Timestamp = DateTime.Parse(reader.GetString(reader.GetOrdinal("Timestamp"))),
            HttpStatusCode = reader.GetInt32(reader.GetOrdinal("HttpStatusCode")),
            NavigationType = (NavigationType)reader.GetInt32(reader.GetOrdinal("NavigationType")),
            Referrer = reader.IsDBNull(reader.GetOrdinal("Referrer")) ? null : reader.GetString(reader.GetOrdinal("Referrer")),
            DurationMs = reader.GetInt64(reader.GetOrdinal("DurationMs")),
        };
    }
}
