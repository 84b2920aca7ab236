/*
 * Stores captured results as rows of one SQLite table and reads them back as CapturedResult
 * objects. The constructor creates the table and its indexes, and every public call runs its SQL
 * inside _db.ExecuteLocked. Upsert rewrites a whole row on each call. Query and GetSummary both
 * use BuildFilter, so one query object narrows the page, the filtered count and every summary
 * count in the same way. Timestamps pass through Format on the way in and Parse on the way out, so
 * created_at and updated_at compare and sort correctly as text.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

/// <summary>
/// Captured results of a workspace in SQLite (captured-results.db). An upsert matches an existing
/// row by result id, else by idempotency key; CreatedAt of an existing row is kept.
/// </summary>
public sealed class CapturedResultRepository : ICapturedResultRepository
{
    /// <summary>
    /// Parameter names for the text columns, matched by position to the values array built in
    /// Upsert. A new text column must go here, into that array at the same position, into the table
    /// and into the VALUES list.
    /// </summary>
    private static readonly string[] TextColumns =
    [
        "idempotency_key", "status", "source_kind", "task_id", "tool_name", "script_path", "queue_name",
        "queue_item_key", "workflow_name", "run_id", "ledger_item_id", "stage", "state", "payload_json",
        "payload_ref", "error_json", "source_metadata_json"
    ];

    private readonly SqliteDatabase _db;

    public CapturedResultRepository(string dbPath)
    {
        _db = new SqliteDatabase(dbPath);
        // IF NOT EXISTS makes this a no-op when the file already holds the table, so opening an
        // existing database keeps its rows. The indexes serve task_id lookups and the created_at
        // ordering.
        using var command = _db.CreateCommand("""
            CREATE TABLE IF NOT EXISTS captured_results (
                result_id TEXT PRIMARY KEY, idempotency_key TEXT UNIQUE, created_at TEXT NOT NULL, updated_at TEXT NOT NULL,
                status TEXT, source_kind TEXT, task_id TEXT, tool_name TEXT, script_path TEXT, queue_name TEXT,
                queue_item_key TEXT, workflow_name TEXT, run_id TEXT, ledger_item_id TEXT, stage TEXT, state TEXT,
                attempt INTEGER, payload_json TEXT, payload_too_large INTEGER NOT NULL, payload_bytes INTEGER NOT NULL,
                payload_ref TEXT, error_json TEXT, source_metadata_json TEXT);
            CREATE INDEX IF NOT EXISTS ix_captured_results_task ON captured_results(task_id);
            CREATE INDEX IF NOT EXISTS ix_captured_results_created ON captured_results(created_at);
            """);
        command.ExecuteNonQuery();
    }

    public CapturedResultSaveResult Upsert(CapturedResultUpsert input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return _db.ExecuteLocked(() =>
        {
            // A non-empty result id is tried first, and the idempotency key only when that finds
            // nothing. A retried capture that carries only the key therefore lands on the row it
            // wrote before.
            var existing = (input.ResultId is { Length: > 0 } id ? GetOne("result_id", id) : null)
                ?? (input.IdempotencyKey is { Length: > 0 } key ? GetOne("idempotency_key", key) : null);
            var now = DateTime.UtcNow;
            // A matched row keeps its stored id even when the input names another one. Otherwise
            // the input id is used, or a new 32-hex-digit GUID when none is given.
            var resultId = existing?.ResultId ?? (string.IsNullOrWhiteSpace(input.ResultId) ? Guid.NewGuid().ToString("N") : input.ResultId);
            // The VALUES list has no column names, so its order must follow the CREATE TABLE
            // column order. Every column is rewritten from the input; only created_at is carried
            // over from an existing row.
            using var command = _db.CreateCommand("""
                INSERT OR REPLACE INTO captured_results VALUES (
                    @result_id, @idempotency_key, @created_at, @updated_at, @status, @source_kind, @task_id, @tool_name,
                    @script_path, @queue_name, @queue_item_key, @workflow_name, @run_id, @ledger_item_id, @stage, @state,
                    @attempt, @payload_json, @payload_too_large, @payload_bytes, @payload_ref, @error_json, @source_metadata_json)
                """);
            var values = new object?[]
            {
                input.IdempotencyKey, input.Status, input.SourceKind, input.TaskId, input.ToolName, input.ScriptPath,
                input.QueueName, input.QueueItemKey, input.WorkflowName, input.RunId, input.LedgerItemId, input.Stage,
                input.State, input.PayloadJson, input.PayloadRef, input.ErrorJson, input.SourceMetadataJson
            };
            // Null inputs are sent as DBNull.Value so the column is stored as SQL NULL.
            for (var i = 0; i < TextColumns.Length; i++)
                command.Parameters.AddWithValue("@" + TextColumns[i], values[i] ?? DBNull.Value);
            command.Parameters.AddWithValue("@result_id", resultId);
            // created_at prefers the stored value, then the caller's, then now. updated_at ignores
            // the stored value and is the caller's or now.
            command.Parameters.AddWithValue("@created_at", Format(existing?.CreatedAt ?? input.CreatedAt ?? now));
            command.Parameters.AddWithValue("@updated_at", Format(input.UpdatedAt ?? now));
            command.Parameters.AddWithValue("@attempt", (object?)input.Attempt ?? DBNull.Value);
            command.Parameters.AddWithValue("@payload_too_large", input.PayloadTooLarge ? 1 : 0);
            // A positive PayloadBytes is stored as given; otherwise the UTF-8 size of PayloadJson
            // is measured. For example, PayloadBytes 0 with PayloadJson {"a":"é"} stores 10,
            // because é takes two bytes. With no JSON, the given value is kept, including 0.
            command.Parameters.AddWithValue("@payload_bytes",
                input.PayloadBytes > 0 || input.PayloadJson is null ? input.PayloadBytes : Encoding.UTF8.GetByteCount(input.PayloadJson));
            command.ExecuteNonQuery();
            // The second value is true only when no row was matched, that is, when a new row was
            // inserted.
            return new CapturedResultSaveResult(resultId, existing is null);
        });
    }

    public CapturedResult? GetById(string resultId) => _db.ExecuteLocked(() => GetOne("result_id", resultId));

    /// <summary>
    /// The newest result of the task when it produced several.
    /// </summary>
    public CapturedResult? GetByTaskId(string taskId) => _db.ExecuteLocked(() => GetOne("task_id", taskId));

    public CapturedResultPage Query(CapturedResultQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        return _db.ExecuteLocked(() =>
        {
            var (where, parameters) = BuildFilter(query);
            // total counts every row regardless of the filter, while filtered counts only matching
            // rows; both are taken before paging.
            var total = Scalar("SELECT COUNT(*) FROM captured_results", []);
            var filtered = Scalar("SELECT COUNT(*) FROM captured_results" + where, parameters);
            // A negative skip or take is raised to 0. Take 0 gives LIMIT 0 and so an empty page.
            var skip = Math.Max(0, query.Skip);
            var take = Math.Max(0, query.Take);
            // result_id breaks ties between equal created_at values, so pages keep a fixed order
            // across calls.
            var items = Read("SELECT * FROM captured_results" + where + " ORDER BY created_at DESC, result_id LIMIT @take OFFSET @skip",
                [.. parameters, ("@take", take), ("@skip", skip)]);
            // HasMore compares the end of this page with the filtered count. With filtered 25,
            // skip 10 and take 10, ten items come back and 20 < 25 gives true; at skip 20 five
            // come back and 25 < 25 gives false.
            return new CapturedResultPage(items, total, filtered, skip, take, skip + items.Count < filtered);
        });
    }

    public CapturedResultSummary GetSummary(CapturedResultQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        return _db.ExecuteLocked(() =>
        {
            var (where, parameters) = BuildFilter(query);
            var byStatus = CountBy("status", where, parameters);
            // CountBy lowercases its keys and uses a case-insensitive dictionary, so stored
            // "Completed" and "completed" are counted together. A status with no rows counts 0.
            int StatusCount(string status) => byStatus.TryGetValue(status, out var count) ? count : 0;
            // The too-large count appends its condition to the shared filter: it opens a WHERE
            // when the filter is empty and adds AND otherwise.
            return new CapturedResultSummary(
                Scalar("SELECT COUNT(*) FROM captured_results" + where, parameters),
                StatusCount("completed"),
                StatusCount("failed"),
                StatusCount("cancelled"),
                Scalar("SELECT COUNT(*) FROM captured_results" + (where.Length == 0 ? " WHERE" : where + " AND") + " payload_too_large = 1", parameters),
                byStatus,
                CountBy("source_kind", where, parameters),
                CountBy("queue_name", where, parameters));
        });
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Turns the non-empty query fields into AND-joined conditions with matching parameters. An
    /// empty query yields an empty WHERE string and no parameters, which callers append unchanged.
    /// </summary>
    private static (string Where, (string Name, object Value)[] Parameters) BuildFilter(CapturedResultQuery query)
    {
        var conditions = new List<string>();
        var parameters = new List<(string, object)>();
        // A blank value adds no condition. Other values are trimmed and compared
        // case-insensitively, with the column name reused as the parameter name.
        void Equal(string column, string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            conditions.Add($"{column} = @{column} COLLATE NOCASE");
            parameters.Add(("@" + column, value.Trim()));
        }
        // Range takes its own parameter name because created_at and updated_at each appear in two
        // bounds. The after bound is inclusive and the before bound exclusive.
        void Range(string name, string column, string op, DateTime? value)
        {
            if (value is null)
                return;
            conditions.Add($"{column} {op} @{name}");
            parameters.Add(("@" + name, Format(value.Value)));
        }
        Equal("source_kind", query.SourceKind);
        Equal("status", query.Status);
        Equal("task_id", query.TaskId);
        Equal("tool_name", query.ToolName);
        Equal("script_path", query.ScriptPath);
        Equal("queue_name", query.QueueName);
        Equal("queue_item_key", query.QueueItemKey);
        Equal("workflow_name", query.WorkflowName);
        Equal("run_id", query.RunId);
        Equal("ledger_item_id", query.LedgerItemId);
        Equal("stage", query.Stage);
        Equal("state", query.State);
        Range("created_after", "created_at", ">=", query.CreatedAfter);
        Range("created_before", "created_at", "<", query.CreatedBefore);
        Range("updated_after", "updated_at", ">=", query.UpdatedAfter);
        Range("updated_before", "updated_at", "<", query.UpdatedBefore);
        return (conditions.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", conditions), parameters.ToArray());
    }

    private Dictionary<string, int> CountBy(string column, string where, (string Name, object Value)[] parameters)
    {
        // NULL values are grouped under the empty-string key, so rows lacking the column still
        // appear in the counts.
        using var command = Command($"SELECT lower(COALESCE({column}, '')), COUNT(*) FROM captured_results{where} GROUP BY 1", parameters);
        using var reader = command.ExecuteReader();
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
            counts[reader.GetString(0)] = reader.GetInt32(1);
        return counts;
    }

    /// <summary>
    /// Several rows can match a non-unique column such as task_id; the newest by created_at is
    /// returned, and null when none match.
    /// </summary>
    private CapturedResult? GetOne(string column, string value) =>
        Read($"SELECT * FROM captured_results WHERE {column} = @value ORDER BY created_at DESC LIMIT 1", [("@value", value)])
            .FirstOrDefault();

    private int Scalar(string sql, (string Name, object Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps each row to a CapturedResult by column name, so the mapping does not depend on column
    /// order.
    /// </summary>
    private List<CapturedResult> Read(string sql, (string Name, object Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        using var reader = command.ExecuteReader();
        var results = new List<CapturedResult>();
        while (reader.Read())
        {
            // The as cast turns a DBNull column into null.
            string? Text(string column) => reader[column] as string;
            // SQLite returns INTEGER values as long, so attempt is tested as long before being
            // narrowed to int, and a NULL attempt stays null.
            results.Add(new CapturedResult
            {
                ResultId = reader.GetString(reader.GetOrdinal("result_id")),
                IdempotencyKey = Text("idempotency_key"),
                CreatedAt = Parse(reader.GetString(reader.GetOrdinal("created_at"))),
                UpdatedAt = Parse(reader.GetString(reader.GetOrdinal("updated_at"))),
                Status = Text("status"),
                SourceKind = Text("source_kind"),
                TaskId = Text("task_id"),
                ToolName = Text("tool_name"),
                ScriptPath = Text("script_path"),
                QueueName = Text("queue_name"),
                QueueItemKey = Text("queue_item_key"),
                WorkflowName = Text("workflow_name"),
                RunId = Text("run_id"),
                LedgerItemId = Text("ledger_item_id"),
                Stage = Text("stage"),
                State = Text("state"),
                Attempt = reader["attempt"] is long attempt ? (int)attempt : null,
                PayloadJson = Text("payload_json"),
                PayloadTooLarge = reader.GetInt32(reader.GetOrdinal("payload_too_large")) != 0,
                PayloadBytes = reader.GetInt32(reader.GetOrdinal("payload_bytes")),
                PayloadRef = Text("payload_ref"),
                ErrorJson = Text("error_json"),
                SourceMetadataJson = Text("source_metadata_json")
            });
        }
        return results;
    }

    /// <summary>
    /// Adds each name and value as given; callers include the leading @ in the names.
    /// </summary>
    private SqliteCommand Command(string sql, (string Name, object Value)[] parameters)
    {
        var command = _db.CreateCommand(sql);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command;
    }

    /// <summary>Round-trip UTC text sorts in time order.</summary>
    private static string Format(DateTime value) =>
        (value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime())
            .ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the UTC kind carried by the trailing Z that Format writes.
    /// </summary>
    private static DateTime Parse(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
