using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Talletix.Services;

namespace Talletix.Data;

/// <summary>
/// Runs, row reading and the shared helpers of the workflow ledger.
/// </summary>
public partial class WorkflowLedgerRepository
{
    /// <summary>
    /// Page size used when a caller passes zero or a negative take.
    /// </summary>
    private const int DefaultPageTake = 250;

    /// <summary>
    /// Synchronized locks the repository instance, so all such members run one at a time. The lock
    /// is reentrant, so the nested GetRun call does not block.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowRun StartRun(string workflowName, WorkflowRunOptions? options = null)
    {
        var name = Require(workflowName, nameof(workflowName));
        var id = NewId();
        using var cmd = _db.CreateCommand(@"
            INSERT INTO workflow_runs (id, workflow_name, status, source, started_at, metadata_json)
            VALUES (@id, @workflowName, 'running', @source, @startedAt, @metadataJson)");
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@workflowName", name);
        cmd.Parameters.AddWithValue("@source", DbValue(TrimToNull(options?.Source)));
        cmd.Parameters.AddWithValue("@startedAt", NowIso());
        cmd.Parameters.AddWithValue("@metadataJson", DbValue(options?.MetadataJson));
        cmd.ExecuteNonQuery();
        // The row was inserted under this same lock, so reading it back finds it and returns the
        // stored values.
        var run = GetRun(id)!;
        PublishRunChanged(run);
        return run;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowRun? GetRun(string runId)
    {
        using var cmd = _db.CreateCommand("SELECT * FROM workflow_runs WHERE id = @id");
        cmd.Parameters.AddWithValue("@id", Require(runId, nameof(runId)));
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadRun(reader) : null;
    }

    /// <summary>
    /// Newest runs first; blank filters are ignored.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public IReadOnlyList<WorkflowRun> ListRuns(string? workflowName = null, string? status = null, int skip = 0, int take = 100)
    {
        var name = TrimToNull(workflowName);
        var runStatus = TrimToNull(status);
        var conditions = new List<string>();
        if (name != null) conditions.Add("workflow_name = @workflowName");
        if (runStatus != null) conditions.Add("status = @status");
        var sql = "SELECT * FROM workflow_runs";
        if (conditions.Count > 0)
            sql += " WHERE " + string.Join(" AND ", conditions);
        // rowid breaks ties between runs started in the same tick, which keeps pages stable across
        // calls.
        sql += " ORDER BY started_at DESC, rowid DESC LIMIT @take OFFSET @skip";

        using var cmd = _db.CreateCommand(sql);
        if (name != null) cmd.Parameters.AddWithValue("@workflowName", name);
        if (runStatus != null) cmd.Parameters.AddWithValue("@status", runStatus);
        // A negative take becomes 0 and returns no rows; a negative skip becomes 0.
        cmd.Parameters.AddWithValue("@take", ClampTake(take));
        cmd.Parameters.AddWithValue("@skip", Math.Max(0, skip));
        var runs = new List<WorkflowRun>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            runs.Add(ReadRun(reader));
        return runs;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowRun FinishRun(string runId, string? metadataJson = null)
        => CloseRun(runId, "completed", null, metadataJson);

    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowRun FailRun(string runId, string? error, string? metadataJson = null)
        => CloseRun(runId, "failed", TrimToNull(error) ?? "Workflow run failed.", metadataJson);

    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowRun CancelRun(string runId, string? reason = null, string? metadataJson = null)
        => CloseRun(runId, "cancelled", TrimToNull(reason), metadataJson);

    /// <summary>
    /// Only a running run can be closed; a finished one keeps its first outcome. Metadata left null
    /// keeps the stored metadata.
    /// </summary>
    private WorkflowRun CloseRun(string runId, string status, string? error, string? metadataJson)
    {
        // The status check and the update both run under the caller's instance lock, so two closes
        // through this repository cannot both see "running".
        var run = GetRun(runId) ?? throw new KeyNotFoundException($"Workflow run '{runId?.Trim()}' was not found.");
        if (!string.Equals(run.Status, "running", StringComparison.Ordinal))
            throw new InvalidOperationException($"Workflow run '{run.Id}' is already {run.Status}.");

        using var cmd = _db.CreateCommand(@"
            UPDATE workflow_runs
            SET status = @status,
                finished_at = @finishedAt,
                last_error = @lastError,
                metadata_json = COALESCE(@metadataJson, metadata_json)
            WHERE id = @id");
        cmd.Parameters.AddWithValue("@id", run.Id);
        cmd.Parameters.AddWithValue("@status", status);
        cmd.Parameters.AddWithValue("@finishedAt", NowIso());
        cmd.Parameters.AddWithValue("@lastError", DbValue(error));
        cmd.Parameters.AddWithValue("@metadataJson", DbValue(metadataJson));
        cmd.ExecuteNonQuery();
        var updated = GetRun(run.Id)!;
        PublishRunChanged(updated);
        return updated;
    }

    /// <summary>
    /// Columns are found by name, so the column order of SELECT * does not matter.
    /// </summary>
    private static WorkflowRun ReadRun(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")),
        WorkflowName = reader.GetString(reader.GetOrdinal("workflow_name")),
        Status = reader.GetString(reader.GetOrdinal("status")),
        Source = GetNullableString(reader, "source"),
        StartedAt = ParseDate(reader.GetString(reader.GetOrdinal("started_at"))),
        FinishedAt = GetNullableDate(reader, "finished_at"),
        LastError = GetNullableString(reader, "last_error"),
        MetadataJson = GetNullableString(reader, "metadata_json")
    };

    private static WorkflowItem ReadItem(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")),
        WorkflowName = reader.GetString(reader.GetOrdinal("workflow_name")),
        ItemKey = reader.GetString(reader.GetOrdinal("item_key")),
        ItemType = GetNullableString(reader, "item_type"),
        RunId = GetNullableString(reader, "run_id"),
        Stage = reader.GetString(reader.GetOrdinal("stage")),
        State = reader.GetString(reader.GetOrdinal("state")),
        Priority = reader.GetInt32(reader.GetOrdinal("priority")),
        AttemptCount = reader.GetInt32(reader.GetOrdinal("attempt_count")),
        MaxAttempts = reader.IsDBNull(reader.GetOrdinal("max_attempts")) ? null : reader.GetInt32(reader.GetOrdinal("max_attempts")),
        NextRetryAt = GetNullableDate(reader, "next_retry_at"),
        LeaseOwner = GetNullableString(reader, "lease_owner"),
        LeaseExpiresAt = GetNullableDate(reader, "lease_expires_at"),
        LastError = GetNullableString(reader, "last_error"),
        LastErrorType = GetNullableString(reader, "last_error_type"),
        CreatedAt = ParseDate(reader.GetString(reader.GetOrdinal("created_at"))),
        UpdatedAt = ParseDate(reader.GetString(reader.GetOrdinal("updated_at"))),
        MetadataJson = GetNullableString(reader, "metadata_json")
    };

    private static WorkflowEvent ReadEvent(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")),
        RunId = GetNullableString(reader, "run_id"),
        ItemId = GetNullableString(reader, "item_id"),
        EventType = reader.GetString(reader.GetOrdinal("event_type")),
        Stage = GetNullableString(reader, "stage"),
        State = GetNullableString(reader, "state"),
        Message = GetNullableString(reader, "message"),
        Error = GetNullableString(reader, "error"),
        IdempotencyKey = GetNullableString(reader, "idempotency_key"),
        CreatedAt = ParseDate(reader.GetString(reader.GetOrdinal("created_at"))),
        MetadataJson = GetNullableString(reader, "metadata_json")
    };

    private static WorkflowArtifact ReadArtifact(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")),
        ItemId = reader.GetString(reader.GetOrdinal("item_id")),
        EventId = GetNullableString(reader, "event_id"),
        ArtifactKind = reader.GetString(reader.GetOrdinal("artifact_kind")),
        ArtifactRef = reader.GetString(reader.GetOrdinal("artifact_ref")),
        Role = GetNullableString(reader, "role"),
        CreatedAt = ParseDate(reader.GetString(reader.GetOrdinal("created_at"))),
        MetadataJson = GetNullableString(reader, "metadata_json")
    };

    private static IReadOnlyList<WorkflowItem> ReadItems(SqliteCommand cmd) => ReadAll(cmd, ReadItem);

    private static IReadOnlyList<WorkflowEvent> ReadEvents(SqliteCommand cmd) => ReadAll(cmd, ReadEvent);

    private static IReadOnlyList<WorkflowArtifact> ReadArtifacts(SqliteCommand cmd) => ReadAll(cmd, ReadArtifact);

    private static IReadOnlyList<T> ReadAll<T>(SqliteCommand cmd, Func<SqliteDataReader, T> read)
    {
        var rows = new List<T>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            rows.Add(read(reader));
        return rows;
    }

    /// <summary>
    /// Each non-null filter binds a parameter, so the SQL text must contain the matching
    /// placeholder exactly when that filter is set.
    /// </summary>
    private static void BindItemQuery(
        SqliteCommand cmd,
        string? workflowName,
        string? runId,
        string? stage,
        string? state,
        DateTime? retryReadyAt = null)
    {
        if (workflowName != null) cmd.Parameters.AddWithValue("@workflowName", workflowName);
        if (runId != null) cmd.Parameters.AddWithValue("@runId", runId);
        if (stage != null) cmd.Parameters.AddWithValue("@stage", stage);
        if (state != null) cmd.Parameters.AddWithValue("@state", state);
        // Bound as the same fixed-width UTC text as the stored times, so the text comparison
        // orders correctly.
        if (retryReadyAt.HasValue) cmd.Parameters.AddWithValue("@retryReadyAt", ToIso(retryReadyAt.Value));
    }

    private static void BindItemPageParameters(SqliteCommand cmd, string? workflowName, string? runId, WorkflowItemPageQuery query)
    {
        BindItemQuery(cmd, workflowName, runId, TrimToNull(query.Stage), TrimToNull(query.State));
        var searchText = TrimToNull(query.SearchText);
        if (searchText != null)
            cmd.Parameters.AddWithValue("@search", ContainsPattern(searchText));
    }

    private static void BindModuleProgressParameters(
        SqliteCommand cmd,
        string? workflowName,
        string? runId,
        IReadOnlyList<string> moduleNames)
    {
        BindItemQuery(cmd, workflowName, runId, null, null);
        // The indexed names must line up with the SQL built from the same list. @moduleNameN
        // matches exactly, and @moduleSearchN matches the name anywhere.
        for (var index = 0; index < moduleNames.Count; index++)
        {
            cmd.Parameters.AddWithValue($"@moduleName{index}", moduleNames[index]);
            cmd.Parameters.AddWithValue($"@moduleSearch{index}", ContainsPattern(moduleNames[index]));
        }
    }

    /// <summary>
    /// The same columns the item page search covers, matched against a LIKE pattern expression.
    /// </summary>
    private static string BuildSearchCondition(string itemAlias, string searchPatternSql)
    {
        var columns = new[]
        {
            "item_key", "id", "workflow_name", "IFNULL(item_type, '')", "stage", "state", "IFNULL(last_error, '')",
            "IFNULL(last_error_type, '')", "IFNULL(lease_owner, '')", "IFNULL(metadata_json, '')"
        };
        // For IFNULL columns the alias goes inside the call: with alias "i", "IFNULL(item_type,
        // '')" becomes "IFNULL(i.item_type, '')". Without IFNULL, a NULL column would make the
        // LIKE NULL, and that row would never match. The escape character is a single backslash,
        // the same one ContainsPattern uses.
        return "(" + string.Join(" OR ", columns.Select(column =>
            (column.StartsWith("IFNULL(", StringComparison.Ordinal)
                ? $"IFNULL({itemAlias}.{column["IFNULL(".Length..]}"
                : $"{itemAlias}.{column}") + $" LIKE {searchPatternSql} ESCAPE '\\'")) + ")";
    }

    /// <summary>
    /// An item counts as a problem through its state or through any recorded error text.
    /// </summary>
    private static string ProblemItemSqlConditionFor(string itemAlias)
        => $"({itemAlias}.state IN ('failed', 'retry_ready', 'dead') OR {itemAlias}.last_error IS NOT NULL OR {itemAlias}.last_error_type IS NOT NULL)";

    /// <summary>
    /// Escapes LIKE wildcards so the text matches literally anywhere in a column.
    /// </summary>
    private static string ContainsPattern(string text)
        => "%" + text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

    private void ExecuteNonQuery(string sql)
    {
        using var cmd = _db.CreateCommand(sql);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Whitespace-only text is treated like null.
    /// </summary>
    private static string? TrimToNull(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private static string Require(string? value, string name)
        => TrimToNull(value) ?? throw new ArgumentException($"{name} is required.", name);

    /// <summary>
    /// Allows 0, which returns an empty page; ClampPageTake treats 0 as a request for the default
    /// instead.
    /// </summary>
    private static int ClampTake(int take) => Math.Clamp(take, 0, MaxTake);

    /// <summary>
    /// For example, 0 or -5 gives 250, and anything above MaxTake gives MaxTake.
    /// </summary>
    private static int ClampPageTake(int take) => take <= 0 ? DefaultPageTake : Math.Min(take, MaxTake);

    /// <summary>
    /// 32 hex digits with no hyphens.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    private static string NowIso() => ToIso(DateTime.UtcNow);

    /// <summary>
    /// Fixed-width UTC text, so stored times compare correctly as strings.
    /// </summary>
    private static string ToIso(DateTime value)
    {
        // Unspecified is taken as UTC and not shifted, the same rule TaskLogRepository uses.
        var utc = value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : value.ToUniversalTime();
        // Always seven fractional digits with a Z, so 09:05:03.5 is written as 09:05:03.5000000Z.
        // Equal width makes string order match time order.
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Text without a zone is assumed to be UTC, and the result has Kind Utc.
    /// </summary>
    private static DateTime ParseDate(string value)
        => DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static string? GetNullableString(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    private static DateTime? GetNullableDate(SqliteDataReader reader, string column)
    {
        var value = GetNullableString(reader, column);
        return value is null ? null : ParseDate(value);
    }

    /// <summary>
    /// Null is sent as DBNull so the column gets SQL NULL.
    /// </summary>
    private static object DbValue(string? value) => value is null ? DBNull.Value : value;

    private static object DbValue(int? value) => value.HasValue ? value.Value : DBNull.Value;

    private static object DbValue(DateTime? value) => value.HasValue ? ToIso(value.Value) : DBNull.Value;

    private void PublishRunChanged(WorkflowRun run)
    {
        // With no event sink configured, nothing is published.
        _operationalEvents?.Publish(new WorkflowRunChangedEvent(DateTimeOffset.UtcNow, run.WorkflowName, run.Id, run.Status));
        // Only a failed run raises an attention change; completed and cancelled runs do not.
        if (run.Status == "failed")
            _operationalEvents?.Publish(new WorkflowAttentionChangedEvent(DateTimeOffset.UtcNow, run.WorkflowName, run.Id));
    }

    /// <summary>
    /// Items entering a state the overview lists as needing attention also raise an attention change.
    /// </summary>
    private void PublishItemChanged(WorkflowItem item)
    {
        _operationalEvents?.Publish(new WorkflowItemChangedEvent(
            DateTimeOffset.UtcNow, item.WorkflowName, item.RunId, item.Id, item.ItemKey, item.Stage, item.State));
        if (item.State is "dead" or "failed" or "retry_ready")
            _operationalEvents?.Publish(new WorkflowAttentionChangedEvent(DateTimeOffset.UtcNow, item.WorkflowName, item.RunId));
    }

    private void PublishEventAdded(WorkflowItem item, WorkflowEvent evt)
        => _operationalEvents?.Publish(new WorkflowEventAddedEvent(
            DateTimeOffset.UtcNow, item.WorkflowName, evt.RunId ?? item.RunId, item.Id, evt.Id, evt.EventType));

    private void PublishArtifactAdded(WorkflowItem item, WorkflowArtifact? artifact)
    {
        // When there is no artifact, nothing is published.
        if (artifact is null)
            return;
        _operationalEvents?.Publish(new WorkflowArtifactAddedEvent(
            DateTimeOffset.UtcNow, item.WorkflowName, item.RunId, item.Id, artifact.Id, artifact.ArtifactKind));
    }

    private void PublishLedgerChanged(string? workflowName, string reason)
        => _operationalEvents?.Publish(new WorkflowLedgerChangedEvent(DateTimeOffset.UtcNow, workflowName, reason));

    private sealed record WorkflowBulkTargets(
        int Requested,
        IReadOnlyList<WorkflowItem> Items,
        IReadOnlyList<WorkflowBulkMutationError> Errors);

    private sealed class WorkflowTransitionNodeBuilder(string stage, string state)
    {
        public string Stage { get; } = stage;
        public string State { get; } = state;
        public int CurrentItemCount { get; set; }
        public int EventCount { get; set; }
        public int ErrorCount { get; set; }
        public string SchemaStatus { get; private set; } = WorkflowTransitionSchemaStatus.Unknown;

        /// <summary>
        /// A status replaces the current one only when SchemaStatusPriority ranks it higher.
        /// </summary>
        public void MarkSchemaStatus(string schemaStatus)
        {
            // The comparison is strictly greater, so on a tie the status already set stays.
            if (SchemaStatusPriority(schemaStatus) > SchemaStatusPriority(SchemaStatus))
                SchemaStatus = schemaStatus;
        }
    }

    private sealed class WorkflowTransitionEdgeBuilder(string fromStage, string fromState, string toStage, string toState)
    {
        public string FromStage { get; } = fromStage;
        public string FromState { get; } = fromState;
        public string ToStage { get; } = toStage;
        public string ToState { get; } = toState;
        public int Count { get; set; }
        public int ErrorCount { get; set; }
        public int RetryCount { get; set; }
        public int DeadLetterCount { get; set; }
        public DateTime? LastSeenAt { get; set; }
        public string? SampleItemId { get; set; }
        /// <summary>
        /// Edges start as Observed, while nodes start as Unknown.
        /// </summary>
        public string SchemaStatus { get; set; } = WorkflowTransitionSchemaStatus.Observed;
    }

    /// <summary>
    /// Counts each item once per queue, by the item's current state; events arrive newest first, so
    /// the first item seen is the sample.
    /// </summary>
    private sealed class WorkflowFlowQueueEvidenceBuilder(string queueName)
    {
        private readonly HashSet<string> _itemIds = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _countsByState = new(StringComparer.Ordinal);
        private int _problemCount;
        private DateTime? _lastSeenAt;
        private string? _sampleItemId;

        public void Add(WorkflowFlowEvidenceEvent evt)
        {
            // Keeps the latest time whatever order the events arrive in.
            if (!_lastSeenAt.HasValue || evt.CreatedAt > _lastSeenAt.Value)
                _lastSeenAt = evt.CreatedAt;
            // The sample is taken from the first event, before duplicates are dropped.
            _sampleItemId ??= evt.ItemId;
            // Later events for an item only move the last-seen time. Counts use the first event,
            // which is the newest and therefore the item's current state.
            if (!_itemIds.Add(evt.ItemId))
                return;
            _countsByState[evt.State] = _countsByState.GetValueOrDefault(evt.State) + 1;
            if (IsProblemFlowEvidenceItem(evt.State, evt.LastError))
                _problemCount++;
        }

        /// <summary>
        /// The item count is the number of distinct items, not the number of events.
        /// </summary>
        public WorkflowFlowQueueEvidence ToEvidence()
            => new(queueName, _itemIds.Count, _countsByState, _problemCount, _lastSeenAt, _sampleItemId);
    }
}
