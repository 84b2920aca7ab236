/*
 * Stores audit records of tool calls in a SQLite table named mcp_audit and reads them back as
 * McpAuditEntry objects. The constructor creates the table, its indexes and any added columns
 * before any other call runs. Filtered reads go through one of Search, Count or CountBy. Each of
 * these builds its WHERE clause with AppendConditions and binds values with BindQueryParameters,
 * and those two methods must stay in step. ReadEntry maps a row back to an entry and tolerates
 * columns that a result set does not contain.
 */
using System.Data.Common;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

/// <summary>
/// SQLite-backed implementation of <see cref="IMcpAuditRepository"/>.
/// </summary>
public class McpAuditRepository : IMcpAuditRepository
{
    /// <summary>
    /// Shared database wrapper; every method here issues its SQL from inside _db.ExecuteLocked.
    /// </summary>
    private readonly AuditSqliteDatabase _db;

    /// <summary>
    /// Runs the schema setup at once, so the table and its columns exist before Insert or any query
    /// is called.
    /// </summary>
    public McpAuditRepository(AuditSqliteDatabase db)
    {
        _db = db;
        CreateTable();
    }

    /// <summary>
    /// Idempotent setup: CREATE TABLE and CREATE INDEX use IF NOT EXISTS, and columns missing from
    /// an existing table are added, so repeated construction against the same file is harmless.
    /// </summary>
    private void CreateTable()
    {
        _db.ExecuteLocked(() =>
        {
            using var cmd = _db.CreateCommand(@"
                CREATE TABLE IF NOT EXISTS mcp_audit (
                    Id TEXT PRIMARY KEY,
                    Timestamp TEXT NOT NULL,
                    ToolName TEXT NOT NULL DEFAULT '',
                    Parameters TEXT NOT NULL DEFAULT '',
                    Result TEXT NOT NULL DEFAULT '',
                    IsError INTEGER NOT NULL DEFAULT 0,
                    IsDenied INTEGER NOT NULL DEFAULT 0,
                    IsDomainBlocked INTEGER NOT NULL DEFAULT 0,
                    ErrorMessage TEXT,
                    DurationMs INTEGER NOT NULL DEFAULT 0,
                    SessionId TEXT NOT NULL DEFAULT '',
                    ClientInfo TEXT,
                    ConnectionId TEXT
                )");
            cmd.ExecuteNonQuery();

            // Indexes on the columns the filters and sort use (Timestamp, ToolName, SessionId,
            // IsError, ConnectionId).
            using var timestampIndex = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_audit_timestamp ON mcp_audit(Timestamp)");
            timestampIndex.ExecuteNonQuery();

            using var toolNameIndex = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_audit_toolname ON mcp_audit(ToolName)");
            toolNameIndex.ExecuteNonQuery();

            using var sessionIdIndex = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_audit_sessionid ON mcp_audit(SessionId)");
            sessionIdIndex.ExecuteNonQuery();

            using var isErrorIndex = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_audit_iserror ON mcp_audit(IsError)");
            isErrorIndex.ExecuteNonQuery();

            using var connIndex = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_audit_connectionid ON mcp_audit(ConnectionId)");
            connIndex.ExecuteNonQuery();

            // These columns are outside the CREATE TABLE statement, so a table created without
            // them gains them here; only Source is NOT NULL and needs its '' default for existing
            // rows.
            AddColumnIfMissing("TaskId", "TEXT");
            AddColumnIfMissing("Source", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfMissing("RemoteOpsMethod", "TEXT");
            AddColumnIfMissing("RemoteOpsDomain", "TEXT");
            AddColumnIfMissing("RemoteOpsKind", "TEXT");
            AddColumnIfMissing("RemoteOpsRisk", "TEXT");
            AddColumnIfMissing("RemoteOpsEffectsJson", "TEXT");
            AddColumnIfMissing("HostMode", "TEXT");
            AddColumnIfMissing("NodeId", "TEXT");
            AddColumnIfMissing("NodeName", "TEXT");
            AddColumnIfMissing("WorkspaceName", "TEXT");
            AddColumnIfMissing("WorkspacePath", "TEXT");
            AddColumnIfMissing("ActiveWorkflowName", "TEXT");

            // These indexes must come after AddColumnIfMissing, because an index on a column that
            // does not yet exist would fail.
            using var taskIndex = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_audit_taskid ON mcp_audit(TaskId)");
            taskIndex.ExecuteNonQuery();

            using var sourceIndex = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_audit_source ON mcp_audit(Source)");
            sourceIndex.ExecuteNonQuery();

            using var methodIndex = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_audit_remoteops_method ON mcp_audit(RemoteOpsMethod)");
            methodIndex.ExecuteNonQuery();

            using var domainIndex = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_audit_remoteops_domain ON mcp_audit(RemoteOpsDomain)");
            domainIndex.ExecuteNonQuery();

            using var kindIndex = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_audit_remoteops_kind ON mcp_audit(RemoteOpsKind)");
            kindIndex.ExecuteNonQuery();

            using var riskIndex = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_audit_remoteops_risk ON mcp_audit(RemoteOpsRisk)");
            riskIndex.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Any exception from the ALTER TABLE is swallowed, not only the duplicate-column case, so a
    /// failure here leaves the column absent without notice. The name and definition are spliced
    /// into the SQL text, and every caller passes literals.
    /// </summary>
    private void AddColumnIfMissing(string name, string definition)
    {
        try
        {
            using var cmd = _db.CreateCommand($"ALTER TABLE mcp_audit ADD COLUMN {name} {definition}");
            cmd.ExecuteNonQuery();
        }
        catch
        {
            // Column already exists.
        }
    }

    /// <summary>
    /// Writes all 26 columns in one statement; the column list, the VALUES list and the bound
    /// parameters must name the same set.
    /// </summary>
    public void Insert(McpAuditEntry entry)
    {
        _db.ExecuteLocked(() =>
        {
            using var cmd = _db.CreateCommand(@"
                INSERT INTO mcp_audit (
                    Id, Timestamp, ToolName, Parameters, Result, IsError, IsDenied, IsDomainBlocked, ErrorMessage, DurationMs,
                    SessionId, ClientInfo, ConnectionId, TaskId, Source, RemoteOpsMethod, RemoteOpsDomain, RemoteOpsKind,
                    RemoteOpsRisk, RemoteOpsEffectsJson, HostMode, NodeId, NodeName, WorkspaceName, WorkspacePath, ActiveWorkflowName)
                VALUES (
                    @Id, @Timestamp, @ToolName, @Parameters, @Result, @IsError, @IsDenied, @IsDomainBlocked, @ErrorMessage, @DurationMs,
                    @SessionId, @ClientInfo, @ConnectionId, @TaskId, @Source, @RemoteOpsMethod, @RemoteOpsDomain, @RemoteOpsKind,
                    @RemoteOpsRisk, @RemoteOpsEffectsJson, @HostMode, @NodeId, @NodeName, @WorkspaceName, @WorkspacePath, @ActiveWorkflowName)");
            cmd.Parameters.AddWithValue("@Id", entry.Id);
            // Stored as round-trip "o" text, so the Timestamp range filters, the ordering and
            // DeleteOlderThan all compare these strings as text.
            cmd.Parameters.AddWithValue("@Timestamp", entry.Timestamp.ToString("o"));
            cmd.Parameters.AddWithValue("@ToolName", entry.ToolName);
            cmd.Parameters.AddWithValue("@Parameters", entry.Parameters);
            cmd.Parameters.AddWithValue("@Result", entry.Result);
            // Booleans are stored as 0/1 integers; ReadEntry turns any nonzero value back into
            // true.
            cmd.Parameters.AddWithValue("@IsError", entry.IsError ? 1 : 0);
            cmd.Parameters.AddWithValue("@IsDenied", entry.IsDenied ? 1 : 0);
            cmd.Parameters.AddWithValue("@IsDomainBlocked", entry.IsDomainBlocked ? 1 : 0);
            // Nullable fields become DBNull.Value so the column holds SQL NULL; fields passed
            // without this (ToolName, Parameters, Result, SessionId, Source) feed NOT NULL
            // columns.
            cmd.Parameters.AddWithValue("@ErrorMessage", entry.ErrorMessage ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@DurationMs", entry.DurationMs);
            cmd.Parameters.AddWithValue("@SessionId", entry.SessionId);
            cmd.Parameters.AddWithValue("@ClientInfo", entry.ClientInfo ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@ConnectionId", entry.ConnectionId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@TaskId", entry.TaskId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@Source", entry.Source);
            cmd.Parameters.AddWithValue("@RemoteOpsMethod", entry.RemoteOpsMethod ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@RemoteOpsDomain", entry.RemoteOpsDomain ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@RemoteOpsKind", entry.RemoteOpsKind ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@RemoteOpsRisk", entry.RemoteOpsRisk ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@RemoteOpsEffectsJson", entry.RemoteOpsEffectsJson ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@HostMode", entry.HostMode ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@NodeId", entry.NodeId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@NodeName", entry.NodeName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@WorkspaceName", entry.WorkspaceName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@WorkspacePath", entry.WorkspacePath ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@ActiveWorkflowName", entry.ActiveWorkflowName ?? (object)DBNull.Value);
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Older signature that wraps the query-object overload; toolName becomes Method, so it matches
    /// RemoteOpsMethod exactly or ToolName as a substring, and every other filter is left unset.
    /// </summary>
    public IEnumerable<McpAuditEntry> Search(
        string toolName,
        string query,
        bool? errorsOnly,
        string sessionId,
        DateTime? from,
        DateTime? to,
        int skip,
        int take)
    {
        return Search(new McpAuditQuery(
            Source: null,
            Method: toolName,
            Domain: null,
            Kind: null,
            Risk: null,
            Effect: null,
            Effects: null,
            ErrorsOnly: errorsOnly,
            DeniedOnly: null,
            DomainBlockedOnly: null,
            SessionId: sessionId,
            TaskId: null,
            From: from,
            To: to,
            Query: query), skip, take);
    }

    /// <summary>
    /// Returns one page of entries, newest first, matching every condition in the query; skip and
    /// take become OFFSET and LIMIT.
    /// </summary>
    public IEnumerable<McpAuditEntry> Search(McpAuditQuery query, int skip, int take)
    {
        return _db.ExecuteLocked(() =>
        {
            var conditions = new List<string>();
            var sql = "SELECT * FROM mcp_audit";

            // With no filters set, conditions stays empty and no WHERE is added, so the page is
            // drawn from the whole table.
            AppendConditions(query, conditions);

            if (conditions.Count > 0)
                sql += " WHERE " + string.Join(" AND ", conditions);

            // Example: skip 20, take 10 returns the 21st to 30th newest matching rows.
            sql += " ORDER BY Timestamp DESC LIMIT @Take OFFSET @Skip";

            using var cmd = _db.CreateCommand(sql);
            BindQueryParameters(cmd, query);
            cmd.Parameters.AddWithValue("@Take", take);
            cmd.Parameters.AddWithValue("@Skip", skip);

            var results = new List<McpAuditEntry>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                results.Add(ReadEntry(reader));
            return results;
        });
    }

    /// <summary>
    /// Uses the same filter logic as Search without paging, which gives the total that a pager
    /// would show beside a Search page.
    /// </summary>
    public int Count(McpAuditQuery query)
    {
        return _db.ExecuteLocked(() =>
        {
            var conditions = new List<string>();
            var sql = "SELECT COUNT(*) FROM mcp_audit";

            AppendConditions(query, conditions);

            if (conditions.Count > 0)
                sql += " WHERE " + string.Join(" AND ", conditions);

            using var cmd = _db.CreateCommand(sql);
            BindQueryParameters(cmd, query);
            return Convert.ToInt32(cmd.ExecuteScalar());
        });
    }

    /// <summary>
    /// Groups matching rows by one RemoteOps column and returns at most take (value, count) pairs,
    /// largest count first, with ties broken by the value in ascending order.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, int>> CountBy(McpAuditQuery query, string field, int take)
    {
        return _db.ExecuteLocked(() =>
        {
            // Only these four keys map to a column; any other field value throws before SQL is
            // built, which keeps the column name spliced into the SQL limited to this list.
            var column = field switch
            {
                "method" => "RemoteOpsMethod",
                "domain" => "RemoteOpsDomain",
                "kind" => "RemoteOpsKind",
                "risk" => "RemoteOpsRisk",
                _ => throw new ArgumentException($"Unsupported audit grouping field '{field}'.", nameof(field)),
            };
            var conditions = new List<string>();
            var sql = @"
                SELECT COALESCE(" + column + @", '') AS AuditKey, COUNT(*) AS AuditCount
                FROM mcp_audit";

            AppendConditions(query, conditions);

            if (conditions.Count > 0)
                sql += " WHERE " + string.Join(" AND ", conditions);

            // COALESCE folds NULL into '', so rows lacking the value form one group keyed by the
            // empty string. Example: three rows with risk "high" and two with NULL give ("high",
            // 3), ("", 2).
            sql += " GROUP BY COALESCE(" + column + ", '') ORDER BY AuditCount DESC, AuditKey ASC LIMIT @Take";

            using var cmd = _db.CreateCommand(sql);
            BindQueryParameters(cmd, query);
            cmd.Parameters.AddWithValue("@Take", take);

            var results = new List<KeyValuePair<string, int>>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                results.Add(new KeyValuePair<string, int>(reader.GetString(0), reader.GetInt32(1)));
            return results;
        });
    }

    /// <summary>
    /// Returns the entry with this primary key, or null when no row matches.
    /// </summary>
    public McpAuditEntry GetById(string id)
    {
        return _db.ExecuteLocked(() =>
        {
            using var cmd = _db.CreateCommand("SELECT * FROM mcp_audit WHERE Id = @Id");
            cmd.Parameters.AddWithValue("@Id", id);
            using var reader = cmd.ExecuteReader();
            return reader.Read() ? ReadEntry(reader) : null;
        });
    }

    /// <summary>
    /// Returns the number of deleted rows; the cutoff is formatted with "o" as stored timestamps
    /// are, so the "&lt;" compares the text forms.
    /// </summary>
    public int DeleteOlderThan(DateTime cutoff)
    {
        return _db.ExecuteLocked(() =>
        {
            using var cmd = _db.CreateCommand("DELETE FROM mcp_audit WHERE Timestamp < @Cutoff");
            cmd.Parameters.AddWithValue("@Cutoff", cutoff.ToString("o"));
            return cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Removes every row and returns how many were removed; the table and indexes remain.
    /// </summary>
    public int Clear()
    {
        return _db.ExecuteLocked(() =>
        {
            using var cmd = _db.CreateCommand("DELETE FROM mcp_audit");
            return cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Unfiltered total, equivalent to Count with a query that sets no filter.
    /// </summary>
    public int Count()
    {
        return _db.ExecuteLocked(() =>
        {
            using var cmd = _db.CreateCommand("SELECT COUNT(*) FROM mcp_audit");
            return Convert.ToInt32(cmd.ExecuteScalar());
        });
    }

    /// <summary>
    /// The original columns are read directly and would throw if absent; the added columns go
    /// through SafeGetString, which yields null, or '' for Source, when a column is NULL or not in
    /// the result set.
    /// </summary>
    private static McpAuditEntry ReadEntry(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("Id")),
        Timestamp = DateTime.Parse(reader.GetString(reader.GetOrdinal("Timestamp"))),
        ToolName = reader.GetString(reader.GetOrdinal("ToolName")),
        Parameters = reader.GetString(reader.GetOrdinal("Parameters")),
        Result = reader.GetString(reader.GetOrdinal("Result")),
        IsError = reader.GetInt32(reader.GetOrdinal("IsError")) != 0,
        IsDenied = reader.GetInt32(reader.GetOrdinal("IsDenied")) != 0,
        IsDomainBlocked = reader.GetInt32(reader.GetOrdinal("IsDomainBlocked")) != 0,
        ErrorMessage = reader.IsDBNull(reader.GetOrdinal("ErrorMessage")) ? null : reader.GetString(reader.GetOrdinal("ErrorMessage")),
        DurationMs = reader.GetInt64(reader.GetOrdinal("DurationMs")),
        SessionId = reader.GetString(reader.GetOrdinal("SessionId")),
        ClientInfo = reader.IsDBNull(reader.GetOrdinal("ClientInfo")) ? null : reader.GetString(reader.GetOrdinal("ClientInfo")),
        ConnectionId = reader.IsDBNull(reader.GetOrdinal("ConnectionId")) ? null : reader.GetString(reader.GetOrdinal("ConnectionId")),
        TaskId = SafeGetString(reader, "TaskId"),
        Source = SafeGetString(reader, "Source") ?? string.Empty,
        RemoteOpsMethod = SafeGetString(reader, "RemoteOpsMethod"),
        RemoteOpsDomain = SafeGetString(reader, "RemoteOpsDomain"),
        RemoteOpsKind = SafeGetString(reader, "RemoteOpsKind"),
        RemoteOpsRisk = SafeGetString(reader, "RemoteOpsRisk"),
        RemoteOpsEffectsJson = SafeGetString(reader, "RemoteOpsEffectsJson"),
        HostMode = SafeGetString(reader, "HostMode"),
        NodeId = SafeGetString(reader, "NodeId"),
        NodeName = SafeGetString(reader, "NodeName"),
        WorkspaceName = SafeGetString(reader, "WorkspaceName"),
        WorkspacePath = SafeGetString(reader, "WorkspacePath"),
        ActiveWorkflowName = SafeGetString(reader, "ActiveWorkflowName"),
    };

    /// <summary>
    /// Adds one SQL fragment per active filter; the fragments are joined with AND by the caller.
    /// Each guard here must match the guard in BindQueryParameters, because a placeholder with no
    /// bound value makes the command fail.
    /// </summary>
    private static void AppendConditions(McpAuditQuery query, List<string> conditions)
    {
        if (!string.IsNullOrWhiteSpace(query.Source))
            conditions.Add("Source = @Source");
        // Method matches either column: RemoteOpsMethod exactly, or ToolName as a substring.
        // Example: Method "read" matches a row whose ToolName is "file_read".
        if (!string.IsNullOrWhiteSpace(query.Method))
            conditions.Add("(RemoteOpsMethod = @Method OR ToolName LIKE @ToolName)");
        if (!string.IsNullOrWhiteSpace(query.Domain))
            conditions.Add("RemoteOpsDomain = @Domain");
        if (!string.IsNullOrWhiteSpace(query.Kind))
            conditions.Add("RemoteOpsKind = @Kind");
        if (!string.IsNullOrWhiteSpace(query.Risk))
            conditions.Add("RemoteOpsRisk = @Risk");
        // One effect gives a single LIKE; several give an OR group so that a row carrying any of
        // them matches. Example: "write" and "network" give (… LIKE @Effect0 OR … LIKE @Effect1).
        var effects = GetEffects(query);
        if (effects.Count == 1)
            conditions.Add("RemoteOpsEffectsJson LIKE @Effect0");
        else if (effects.Count > 1)
            conditions.Add("(" + string.Join(" OR ", effects.Select((_, index) => $"RemoteOpsEffectsJson LIKE @Effect{index}")) + ")");
        if (query.ErrorsOnly == true)
            conditions.Add("IsError = 1");
        if (query.DeniedOnly == true)
            conditions.Add("IsDenied = 1");
        if (query.DomainBlockedOnly == true)
            conditions.Add("IsDomainBlocked = 1");
        // Uses IsNullOrEmpty instead of IsNullOrWhiteSpace, so a whitespace-only session id still
        // filters; BindQueryParameters applies the same test.
        if (!string.IsNullOrEmpty(query.SessionId))
            conditions.Add("SessionId = @SessionId");
        if (!string.IsNullOrWhiteSpace(query.TaskId))
            conditions.Add("TaskId = @TaskId");
        // Both bounds are inclusive and compared against the stored "o" text.
        if (query.From.HasValue)
            conditions.Add("Timestamp >= @From");
        if (query.To.HasValue)
            conditions.Add("Timestamp <= @To");
        // Free-text search across several text columns; a NULL column such as ErrorMessage makes
        // its own LIKE unknown, but the other ORed terms can still match.
        if (!string.IsNullOrWhiteSpace(query.Query))
            conditions.Add(@"(
                    Parameters LIKE @Query
                    OR Result LIKE @Query
                    OR ErrorMessage LIKE @Query
                    OR ToolName LIKE @Query
                    OR RemoteOpsMethod LIKE @Query
                    OR RemoteOpsDomain LIKE @Query
                    OR RemoteOpsKind LIKE @Query
                    OR RemoteOpsRisk LIKE @Query
                    OR NodeId LIKE @Query
                    OR NodeName LIKE @Query
                    OR WorkspaceName LIKE @Query
                    OR ActiveWorkflowName LIKE @Query)");
    }

    /// <summary>
    /// Binds a value for each placeholder that AppendConditions emitted, under the same guards and
    /// in the same index order for effects.
    /// </summary>
    private static void BindQueryParameters(SqliteCommand cmd, McpAuditQuery query)
    {
        if (!string.IsNullOrWhiteSpace(query.Source))
            cmd.Parameters.AddWithValue("@Source", query.Source);
        if (!string.IsNullOrWhiteSpace(query.Method))
        {
            cmd.Parameters.AddWithValue("@Method", query.Method);
            // Method is bound twice: as-is for the exact RemoteOpsMethod test and wrapped in % for
            // the ToolName substring test.
            cmd.Parameters.AddWithValue("@ToolName", $"%{query.Method}%");
        }
        if (!string.IsNullOrWhiteSpace(query.Domain))
            cmd.Parameters.AddWithValue("@Domain", query.Domain);
        if (!string.IsNullOrWhiteSpace(query.Kind))
            cmd.Parameters.AddWithValue("@Kind", query.Kind);
        if (!string.IsNullOrWhiteSpace(query.Risk))
            cmd.Parameters.AddWithValue("@Risk", query.Risk);
        var effects = GetEffects(query);
        // Each effect is wrapped as %"value"% so it matches the quoted token inside the stored
        // JSON text; for example, "write" becomes %"write"%.
        for (var index = 0; index < effects.Count; index++)
            cmd.Parameters.AddWithValue($"@Effect{index}", $"%\"{effects[index]}\"%");
        if (!string.IsNullOrEmpty(query.SessionId))
            cmd.Parameters.AddWithValue("@SessionId", query.SessionId);
        if (!string.IsNullOrWhiteSpace(query.TaskId))
            cmd.Parameters.AddWithValue("@TaskId", query.TaskId);
        if (query.From.HasValue)
            cmd.Parameters.AddWithValue("@From", query.From.Value.ToString("o"));
        if (query.To.HasValue)
            cmd.Parameters.AddWithValue("@To", query.To.Value.ToString("o"));
        if (!string.IsNullOrWhiteSpace(query.Query))
            cmd.Parameters.AddWithValue("@Query", $"%{query.Query}%");
    }

    private static IReadOnlyList<string> GetEffects(McpAuditQuery query)
    {
        var effects = new List<string>();
        if (!string.IsNullOrWhiteSpace(query.Effect))
            effects.Add(query.Effect);
        if (query.Effects != null)
        {
            foreach (var effect in query.Effects)
            {
                if (!string.IsNullOrWhiteSpace(effect))
                    effects.Add(effect);
            }
        }
        // Example: Effect "write" with Effects ["write", " ", "network"] yields two effects, so
        // only @Effect0 and @Effect1 are used.
        return effects.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Returns null for a NULL value and also when GetOrdinal throws because the column is not in
    /// the result set.
    /// </summary>
    private static string? SafeGetString(SqliteDataReader reader, string column)
    {
        try
        {
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }
        catch
        {
            // Any exception while reading, not only a missing column, becomes null here.
            return null;
        }
    }
}
