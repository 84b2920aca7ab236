/*
 * Implements the flow-evidence, transition-graph and item-write parts of the SQLite workflow
 * ledger. GetFlowEvidence counts matching items by state and groups recent event metadata under
 * the queue names found in that metadata. The transition-graph helpers read items and their
 * stage-bearing events, key nodes by stage and state, and overlay a schema from the transition
 * validator that marks each edge allowed, unexpected or schema-only. The item methods upsert,
 * update and claim rows in workflow_items, validate the transition first, re-read the stored row
 * and then publish a change notification. Public methods are Synchronized, so calls on one
 * instance take its lock in turn.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

/// <summary>
/// SQLite-backed implementation of the durable workflow ledger contracts.
/// </summary>
public partial class WorkflowLedgerRepository : IWorkflowLedgerRepository, IDisposable
{
    /// <summary>
    /// Builds a per-run or per-workflow summary: item totals by state, plus per-queue evidence
    /// built from up to take of the newest events that carry metadata. Blank filters become null,
    /// which leaves that dimension unfiltered.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowFlowLedgerEvidence GetFlowEvidence(WorkflowFlowEvidenceQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        var workflowName = TrimToNull(query.WorkflowName);
        var runId = TrimToNull(query.RunId);
        var take = ClampTake(query.Take);
        // A non-positive take skips both queries and returns a zero total with empty maps. The
        // maps use the same comparers as the filled result: ordinal for states, case-insensitive
        // for queue names.
        if (take <= 0)
        {
            return new WorkflowFlowLedgerEvidence(
                workflowName,
                runId,
                0,
                new Dictionary<string, int>(StringComparer.Ordinal),
                new Dictionary<string, WorkflowFlowQueueEvidence>(StringComparer.OrdinalIgnoreCase));
        }

        // State counts cover every matching item and are not cut by take, so the total can exceed
        // the number of events examined below.
        var itemCountsByState = CountFlowItemsByState(workflowName, runId);
        var queues = new Dictionary<string, WorkflowFlowQueueEvidenceBuilder>(StringComparer.OrdinalIgnoreCase);
        foreach (var evidenceEvent in ReadFlowEvidenceEvents(workflowName, runId, take))
        {
            // Events whose metadata yields no queue name are dropped without error. This covers a
            // non-object root, a missing or non-string queueName, and malformed JSON.
            var queueName = TryReadQueueName(evidenceEvent.MetadataJson);
            if (queueName is null)
            {
                continue;
            }

            // The map ignores case, so "Inbox" and "inbox" share one builder, keyed by the
            // spelling seen first. Because events arrive newest first, that spelling comes from
            // the newest event.
            if (!queues.TryGetValue(queueName, out var builder))
            {
                builder = new WorkflowFlowQueueEvidenceBuilder(queueName);
                queues[queueName] = builder;
            }

            builder.Add(evidenceEvent);
        }

        // The result keeps a case-insensitive comparer, so callers can look up a queue under any
        // casing.
        var queueEvidence = queues
            .OrderBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static pair => pair.Key, static pair => pair.Value.ToEvidence(), StringComparer.OrdinalIgnoreCase);
        return new WorkflowFlowLedgerEvidence(
            workflowName,
            runId,
            itemCountsByState.Values.Sum(),
            itemCountsByState,
            queueEvidence);
    }

    /// <summary>
    /// Groups all matching items by state. Only fixed clause text is joined into the SQL, and
    /// filter values are always bound as parameters.
    /// </summary>
    private IReadOnlyDictionary<string, int> CountFlowItemsByState(string? workflowName, string? runId)
    {
        var clauses = new List<string>();
        if (workflowName is not null)
        {
            clauses.Add("workflow_name = @workflowName");
        }

        if (runId is not null)
        {
            clauses.Add("run_id = @runId");
        }

        var sql = "SELECT state, COUNT(*) FROM workflow_items";
        if (clauses.Count > 0)
        {
            sql += " WHERE " + string.Join(" AND ", clauses);
        }

        // GROUP BY makes each state appear once, so the assignment below never overwrites an
        // earlier count.
        sql += " GROUP BY state ORDER BY state";

        using var cmd = _db.CreateCommand(sql);
        if (workflowName is not null)
        {
            cmd.Parameters.AddWithValue("@workflowName", workflowName);
        }

        if (runId is not null)
        {
            cmd.Parameters.AddWithValue("@runId", runId);
        }

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // SQLite returns COUNT(*) as a 64-bit integer, and Convert.ToInt32 throws an
            // OverflowException if a count exceeds int.MaxValue.
            counts[reader.GetString(0)] = Convert.ToInt32(reader.GetValue(1));
        }

        return counts;
    }

    /// <summary>
    /// Reads up to take events, newest first, joined to their items. The workflow and run filters
    /// apply to the item's columns, not the event's, and the limit counts events, not items.
    /// </summary>
    private IReadOnlyList<WorkflowFlowEvidenceEvent> ReadFlowEvidenceEvents(string? workflowName, string? runId, int take)
    {
        // The metadata clause is always present, so WHERE is never empty here, unlike the other
        // builders that add it only when a filter exists.
        var clauses = new List<string>
        {
            "e.metadata_json IS NOT NULL"
        };

        if (workflowName is not null)
        {
            clauses.Add("i.workflow_name = @workflowName");
        }

        if (runId is not null)
        {
            clauses.Add("i.run_id = @runId");
        }

        var sql = @"
            SELECT
                i.id AS item_id,
                i.state,
                i.last_error,
                e.created_at,
                e.metadata_json
            FROM workflow_events e
            INNER JOIN workflow_items i ON i.id = e.item_id
            WHERE " + string.Join(" AND ", clauses) + @"
            ORDER BY e.created_at DESC, e.rowid DESC
            LIMIT @take";

        using var cmd = _db.CreateCommand(sql);
        if (workflowName is not null)
        {
            cmd.Parameters.AddWithValue("@workflowName", workflowName);
        }

        if (runId is not null)
        {
            cmd.Parameters.AddWithValue("@runId", runId);
        }

        cmd.Parameters.AddWithValue("@take", take);

        var events = new List<WorkflowFlowEvidenceEvent>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            events.Add(new WorkflowFlowEvidenceEvent(
                reader.GetString(reader.GetOrdinal("item_id")),
                reader.GetString(reader.GetOrdinal("state")),
                GetNullableString(reader, "last_error"),
                ParseDate(reader.GetString(reader.GetOrdinal("created_at"))),
                reader.GetString(reader.GetOrdinal("metadata_json"))));
        }

        return events;
    }

    /// <summary>
    /// Returns the queueName string from a JSON object, passed through TrimToNull, and null
    /// otherwise. For example, {"queueName": 5} and ["x"] both give null. Only JsonException is
    /// caught, so malformed metadata yields null instead of failing the whole evidence request.
    /// </summary>
    private static string? TryReadQueueName(string metadataJson)
    {
        try
        {
            using var document = JsonDocument.Parse(metadataJson);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("queueName", out var queueName)
                   && queueName.ValueKind == JsonValueKind.String
                ? TrimToNull(queueName.GetString())
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Flags an item as a problem when it has a non-blank last error or its state is exactly dead,
    /// failed or cancelled. The state match is case-sensitive, so "Failed" with no error is not
    /// flagged.
    /// </summary>
    private static bool IsProblemFlowEvidenceItem(string state, string? lastError)
    {
        return !string.IsNullOrWhiteSpace(lastError) ||
               state is "dead" or "failed" or "cancelled";
    }

    /// <summary>
    /// An explicit workflow name wins. Without one, the name comes from the run's record, and the
    /// result is null when neither filter is given or the run is not found.
    /// </summary>
    private string? ResolveTransitionGraphWorkflowName(string? workflowName, string? runId)
    {
        if (workflowName is not null)
        {
            return workflowName;
        }

        return runId is null ? null : GetRun(runId)?.WorkflowName;
    }

    /// <summary>
    /// Mutates the caller's node and edge maps in place and returns a summary status. Each early
    /// exit reports zero counts. "no_schema" covers both a validator that is not a schema provider
    /// and a provider with no schema for this workflow. The invalid-schema check comes before
    /// TryGetSchema, so a broken schema is reported as such.
    /// </summary>
    private WorkflowTransitionSchemaOverlay ApplyTransitionGraphSchemaOverlay(
        string? workflowName,
        Dictionary<string, WorkflowTransitionNodeBuilder> nodes,
        Dictionary<string, WorkflowTransitionEdgeBuilder> edges)
    {
        if (workflowName is null)
        {
            return new WorkflowTransitionSchemaOverlay(
                "no_workflow_selected",
                "Select one workflow to compare observed transitions with a workflow schema.",
                0,
                0,
                0);
        }

        if (_transitionValidator is not IWorkflowLedgerSchemaProvider schemaProvider)
        {
            return new WorkflowTransitionSchemaOverlay(
                "no_schema",
                $"Workflow '{workflowName}' has no ledger schema.",
                0,
                0,
                0);
        }

        if (schemaProvider.TryGetInvalidSchemaError(workflowName, out var error))
        {
            return new WorkflowTransitionSchemaOverlay(
                "invalid_schema",
                $"Workflow '{workflowName}' schema is invalid: {error}",
                0,
                0,
                0);
        }

        if (!schemaProvider.TryGetSchema(workflowName, out var schema))
        {
            return new WorkflowTransitionSchemaOverlay(
                "no_schema",
                $"Workflow '{workflowName}' has no ledger schema.",
                0,
                0,
                0);
        }

        // The counts sum each edge's observed Count, not the number of distinct edges. Two allowed
        // edges seen 3 and 2 times give allowedCount 5.
        int allowedCount = 0;
        int unexpectedCount = 0;
        foreach (var edge in edges.Values)
        {
            // Both end nodes of an edge get the same status as the edge itself.
            if (schema.AllowsTransition(edge.FromStage, edge.FromState, edge.ToStage, edge.ToState))
            {
                edge.SchemaStatus = "allowed";
                allowedCount += edge.Count;
                MarkTransitionNodeStatus(nodes, edge.FromStage, edge.FromState, "allowed");
                MarkTransitionNodeStatus(nodes, edge.ToStage, edge.ToState, "allowed");
            }
            else
            {
                edge.SchemaStatus = "unexpected";
                unexpectedCount += edge.Count;
                MarkTransitionNodeStatus(nodes, edge.FromStage, edge.FromState, "unexpected");
                MarkTransitionNodeStatus(nodes, edge.ToStage, edge.ToState, "unexpected");
            }
        }

        // Runs after scoring, so the schema-only edges it adds are never judged allowed or
        // unexpected. schemaOnlyCount counts distinct schema transitions, not occurrences.
        int schemaOnlyCount = 0;
        // Only concrete transitions are added. The null-forgiving operators below rely on concrete
        // transitions having both stages and states set.
        foreach (var transition in schema.NormalizedTransitions.Where(static transition => transition.IsConcrete))
        {
            // This key has to match the one used for observed edges. If it did not, an observed
            // transition would be counted again as schema-only.
            var edgeKey = NodeId(transition.FromStage, transition.FromState) + "\u001F" +
                          NodeId(transition.ToStage, transition.ToState);
            if (edges.ContainsKey(edgeKey))
            {
                continue;
            }

            schemaOnlyCount++;
            GetOrAddTransitionNode(nodes, transition.FromStage!, transition.FromState!).MarkSchemaStatus("schema_only");
            GetOrAddTransitionNode(nodes, transition.ToStage!, transition.ToState!).MarkSchemaStatus("schema_only");
            edges[edgeKey] = new WorkflowTransitionEdgeBuilder(
                transition.FromStage!,
                transition.FromState!,
                transition.ToStage!,
                transition.ToState!)
            {
                SchemaStatus = "schema_only"
            };
        }

        // The summary text depends only on unexpectedCount. Schema-only transitions never change
        // the message.
        return new WorkflowTransitionSchemaOverlay(
            "active_schema",
            unexpectedCount > 0
                ? $"{unexpectedCount} observed transition(s) do not match the workflow schema."
                : "Observed transitions match the workflow schema.",
            allowedCount,
            unexpectedCount,
            schemaOnlyCount);
    }

    /// <summary>
    /// Creates the node if it is absent, so a status can be recorded for a stage and state pair
    /// before any other data exists for it.
    /// </summary>
    private static void MarkTransitionNodeStatus(
        Dictionary<string, WorkflowTransitionNodeBuilder> nodes,
        string stage,
        string state,
        string schemaStatus)
    {
        GetOrAddTransitionNode(nodes, stage, state).MarkSchemaStatus(schemaStatus);
    }

    /// <summary>
    /// Returns up to take of the most recently updated matching items. rowid orders items that
    /// share an updated_at value.
    /// </summary>
    private IReadOnlyList<WorkflowTransitionGraphItem> ReadTransitionGraphItems(
        string? workflowName,
        string? runId,
        int take)
    {
        var clauses = new List<string>();
        if (workflowName is not null)
        {
            clauses.Add("workflow_name = @workflowName");
        }

        if (runId is not null)
        {
            clauses.Add("run_id = @runId");
        }

        var sql = "SELECT id, stage, state FROM workflow_items";
        if (clauses.Count > 0)
        {
            sql += " WHERE " + string.Join(" AND ", clauses);
        }

        sql += " ORDER BY updated_at DESC, rowid DESC LIMIT @take";

        using var cmd = _db.CreateCommand(sql);
        if (workflowName is not null)
        {
            cmd.Parameters.AddWithValue("@workflowName", workflowName);
        }

        if (runId is not null)
        {
            cmd.Parameters.AddWithValue("@runId", runId);
        }

        cmd.Parameters.AddWithValue("@take", take);

        var items = new List<WorkflowTransitionGraphItem>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new WorkflowTransitionGraphItem(
                reader.GetString(reader.GetOrdinal("id")),
                reader.GetString(reader.GetOrdinal("stage")),
                reader.GetString(reader.GetOrdinal("state"))));
        }

        return items;
    }

    /// <summary>
    /// The graph_items CTE repeats the filter, ordering and limit of ReadTransitionGraphItems, so
    /// the events returned belong to that same item set. Events without a stage or state are
    /// excluded. Rows come grouped by item and in time order, with rowid as the tie-break, so
    /// consecutive rows for one item trace its path.
    /// </summary>
    private IReadOnlyList<WorkflowTransitionGraphEvent> ReadTransitionGraphEvents(
        string? workflowName,
        string? runId,
        int take)
    {
        var clauses = new List<string>();
        if (workflowName is not null)
        {
            clauses.Add("workflow_name = @workflowName");
        }

        if (runId is not null)
        {
            clauses.Add("run_id = @runId");
        }

        var graphItemFilter = clauses.Count > 0 ? "WHERE " + string.Join(" AND ", clauses) : "";
        var sql = @"
            WITH graph_items AS (
                SELECT id
                FROM workflow_items
                " + graphItemFilter + @"
                ORDER BY updated_at DESC, rowid DESC
                LIMIT @take
            )
            SELECT e.item_id, e.event_type, e.stage, e.state, e.error, e.created_at, e.rowid
            FROM workflow_events e
            WHERE e.item_id IN (SELECT id FROM graph_items)
              AND e.stage IS NOT NULL
              AND e.state IS NOT NULL
            ORDER BY e.item_id ASC, e.created_at ASC, e.rowid ASC";

        using var cmd = _db.CreateCommand(sql);
        if (workflowName is not null)
        {
            cmd.Parameters.AddWithValue("@workflowName", workflowName);
        }

        if (runId is not null)
        {
            cmd.Parameters.AddWithValue("@runId", runId);
        }

        cmd.Parameters.AddWithValue("@take", take);

        var events = new List<WorkflowTransitionGraphEvent>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            events.Add(new WorkflowTransitionGraphEvent(
                reader.GetString(reader.GetOrdinal("item_id")),
                reader.GetString(reader.GetOrdinal("event_type")),
                reader.GetString(reader.GetOrdinal("stage")),
                reader.GetString(reader.GetOrdinal("state")),
                GetNullableString(reader, "error"),
                ParseDate(reader.GetString(reader.GetOrdinal("created_at")))));
        }

        return events;
    }

    /// <summary>
    /// Guarantees one builder per stage and state pair, so repeated sightings update the same node.
    /// </summary>
    private static WorkflowTransitionNodeBuilder GetOrAddTransitionNode(
        Dictionary<string, WorkflowTransitionNodeBuilder> nodes,
        string stage,
        string state)
    {
        var id = NodeId(stage, state);
        if (!nodes.TryGetValue(id, out var node))
        {
            node = new WorkflowTransitionNodeBuilder(stage, state);
            nodes[id] = node;
        }

        return node;
    }

    /// <summary>
    /// The U+001F unit separator keeps pairs apart: ("a","bc") and ("ab","c") give different ids,
    /// provided the names do not themselves contain that character.
    /// </summary>
    private static string NodeId(string stage, string state)
    {
        return stage + "\u001F" + state;
    }

    /// <summary>
    /// Uses case-insensitive substring tests, so event types such as "item_failed" or "Cancelled"
    /// count as problems, as does any event that carries a non-blank error.
    /// </summary>
    private static bool IsProblemTransitionEvent(string eventType, string? error)
    {
        return !string.IsNullOrWhiteSpace(error) ||
               eventType.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
               eventType.Contains("dead", StringComparison.OrdinalIgnoreCase) ||
               eventType.Contains("cancel", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Substring match, so for example "retry_scheduled" counts as a retry.
    /// </summary>
    private static bool IsRetryTransitionEvent(string eventType)
    {
        return eventType.Contains("retry", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also a substring test, so any event type containing "dead" in any casing matches.
    /// </summary>
    private static bool IsDeadLetterTransitionEvent(string eventType)
    {
        return eventType.Contains("dead", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ranks statuses from unexpected (4) down to schema_only (1). Any other value, including
    /// null-like or misspelled statuses, ranks 0.
    /// </summary>
    private static int SchemaStatusPriority(string schemaStatus)
    {
        return schemaStatus switch
        {
            "unexpected" => 4,
            "allowed" => 3,
            "observed" => 2,
            "schema_only" => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Creates or updates the item identified by workflow name and item key. Whether a row already
    /// exists decides between creation and transition validation. Both run before the write, so a
    /// rejected change leaves the table untouched.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowItem UpsertItem(WorkflowItemUpsert input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var workflowName = Require(input.WorkflowName, nameof(input.WorkflowName));
        var itemKey = Require(input.ItemKey, nameof(input.ItemKey));
        var stage = Require(input.Stage, nameof(input.Stage));
        var state = Require(input.State, nameof(input.State));
        var itemType = TrimToNull(input.ItemType);
        var runId = TrimToNull(input.RunId);
        // A fresh id is generated on every call but is only stored on insert. The conflict update
        // leaves id and created_at unchanged.
        var id = NewId();
        var now = NowIso();

        // GetItem is also Synchronized. The lock is re-entrant, so this nested call does not
        // block.
        var existing = GetItem(workflowName, itemKey);
        if (existing is null)
        {
            ValidateCreation(workflowName, itemKey, stage, state);
        }
        else
        {
            ValidateTransition(existing, stage, state, "upsert");
        }

        // SQLite accepts this conflict target only when a unique index or constraint covers
        // workflow_name and item_key. On update, lease, attempt and error columns are left as they
        // were.
        using var cmd = _db.CreateCommand(@"
            INSERT INTO workflow_items (
                id, workflow_name, item_key, item_type, run_id, stage, state, priority, max_attempts,
                next_retry_at, created_at, updated_at, metadata_json
            )
            VALUES (
                @id, @workflowName, @itemKey, @itemType, @runId, @stage, @state, @priority, @maxAttempts,
                @nextRetryAt, @createdAt, @updatedAt, @metadataJson
            )
            ON CONFLICT(workflow_name, item_key) DO UPDATE SET
                item_type = excluded.item_type,
                run_id = excluded.run_id,
                stage = excluded.stage,
                state = excluded.state,
                priority = excluded.priority,
                max_attempts = excluded.max_attempts,
                next_retry_at = excluded.next_retry_at,
                updated_at = excluded.updated_at,
                metadata_json = excluded.metadata_json");

        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@workflowName", workflowName);
        cmd.Parameters.AddWithValue("@itemKey", itemKey);
        cmd.Parameters.AddWithValue("@itemType", DbValue(itemType));
        cmd.Parameters.AddWithValue("@runId", DbValue(runId));
        cmd.Parameters.AddWithValue("@stage", stage);
        cmd.Parameters.AddWithValue("@state", state);
        cmd.Parameters.AddWithValue("@priority", input.Priority);
        cmd.Parameters.AddWithValue("@maxAttempts", DbValue(input.MaxAttempts));
        cmd.Parameters.AddWithValue("@nextRetryAt", DbValue(input.NextRetryAt));
        cmd.Parameters.AddWithValue("@createdAt", now);
        cmd.Parameters.AddWithValue("@updatedAt", now);
        cmd.Parameters.AddWithValue("@metadataJson", DbValue(input.MetadataJson));
        cmd.ExecuteNonQuery();

        // Re-reads the row by its natural key so the returned item carries database values, such
        // as the kept id on update.
        var item = GetItem(workflowName, itemKey)!;
        PublishItemChanged(item);
        return item;
    }

    /// <summary>
    /// Both arguments go through Require before binding. A missing row returns null.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowItem? GetItem(string workflowName, string itemKey)
    {
        using var cmd = _db.CreateCommand(@"
            SELECT * FROM workflow_items
            WHERE workflow_name = @workflowName AND item_key = @itemKey");
        cmd.Parameters.AddWithValue("@workflowName", Require(workflowName, nameof(workflowName)));
        cmd.Parameters.AddWithValue("@itemKey", Require(itemKey, nameof(itemKey)));

        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadItem(reader) : null;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowItem? GetItemById(string itemId)
    {
        // The id is the generated row id, not the caller's item key.
        using var cmd = _db.CreateCommand("SELECT * FROM workflow_items WHERE id = @id");
        cmd.Parameters.AddWithValue("@id", Require(itemId, nameof(itemId)));

        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadItem(reader) : null;
    }

    /// <summary>
    /// Overwrites an existing item's state. A blank stage keeps the current stage and a null
    /// priority keeps the current priority. Retry time, lease, error and metadata are always
    /// written from the update, so a caller that wants to keep a lease or metadata must pass it
    /// again. Unlike the claim paths, no event row is recorded.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowItem SetItemState(string itemId, WorkflowStateUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);

        var existing = GetRequiredItem(itemId);

        var state = Require(update.State, nameof(update.State));
        var stage = TrimToNull(update.Stage) ?? existing.Stage;
        var now = NowIso();
        ValidateTransition(existing, stage, state, "set state");

        using var cmd = _db.CreateCommand(@"
            UPDATE workflow_items
            SET stage = @stage,
                state = @state,
                priority = @priority,
                next_retry_at = @nextRetryAt,
                lease_owner = @leaseOwner,
                lease_expires_at = @leaseExpiresAt,
                last_error = @lastError,
                last_error_type = @lastErrorType,
                updated_at = @updatedAt,
                metadata_json = @metadataJson
            WHERE id = @id");

        cmd.Parameters.AddWithValue("@id", existing.Id);
        cmd.Parameters.AddWithValue("@stage", stage);
        cmd.Parameters.AddWithValue("@state", state);
        cmd.Parameters.AddWithValue("@priority", update.Priority ?? existing.Priority);
        cmd.Parameters.AddWithValue("@nextRetryAt", DbValue(update.NextRetryAt));
        cmd.Parameters.AddWithValue("@leaseOwner", DbValue(TrimToNull(update.LeaseOwner)));
        cmd.Parameters.AddWithValue("@leaseExpiresAt", DbValue(update.LeaseExpiresAt));
        cmd.Parameters.AddWithValue("@lastError", DbValue(update.LastError));
        cmd.Parameters.AddWithValue("@lastErrorType", DbValue(TrimToNull(update.LastErrorType)));
        cmd.Parameters.AddWithValue("@updatedAt", now);
        cmd.Parameters.AddWithValue("@metadataJson", DbValue(update.MetadataJson));
        cmd.ExecuteNonQuery();

        var item = GetItemById(existing.Id)!;
        PublishItemChanged(item);
        return item;
    }

    /// <summary>
    /// Leases one specific item to an owner and moves it to running. Argument and transition checks
    /// run before the transaction, so a rejected claim opens none. Every path in this body either
    /// returns the claimed item or throws.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowItem? ClaimItem(string itemId, WorkflowClaimOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var existing = GetRequiredItem(itemId);

        var leaseOwner = Require(options.LeaseOwner, nameof(options.LeaseOwner));
        if (options.LeaseDuration <= TimeSpan.Zero)
        {
            throw new ArgumentException("Lease duration must be positive.", nameof(options));
        }

        ValidateTransition(existing, existing.Stage, "running", "claim");

        // NowUtc lets the caller fix the clock. ToUniversalTime treats an Unspecified-kind value
        // as local time. The expiry is now plus the duration: 10:00 UTC with 5 minutes gives
        // 10:05.
        var now = (options.NowUtc ?? DateTime.UtcNow).ToUniversalTime();
        var leaseExpiresAt = now.Add(options.LeaseDuration);

        // BEGIN IMMEDIATE takes SQLite's write lock at the start. The update, the re-read and the
        // claimed event then commit together, and any failure rolls all three back before the
        // exception is rethrown.
        ExecuteNonQuery("BEGIN IMMEDIATE");
        try
        {
            using var cmd = _db.CreateCommand(@"
                UPDATE workflow_items
                SET state = 'running',
                    lease_owner = @leaseOwner,
                    lease_expires_at = @leaseExpiresAt,
                    attempt_count = attempt_count + 1,
                    updated_at = @updatedAt
                WHERE id = @id");
            cmd.Parameters.AddWithValue("@id", existing.Id);
            cmd.Parameters.AddWithValue("@leaseOwner", leaseOwner);
            cmd.Parameters.AddWithValue("@leaseExpiresAt", ToIso(leaseExpiresAt));
            cmd.Parameters.AddWithValue("@updatedAt", ToIso(now));
            cmd.ExecuteNonQuery();

            var item = GetItemById(existing.Id)!;
            InsertEvent(item.Id, item.RunId, "claimed", item.Stage, item.State, null, null, null, null);

            ExecuteNonQuery("COMMIT");
            // Notification happens only after COMMIT, so listeners never see a claim that could
            // still roll back.
            PublishItemChanged(item);
            return item;
        }
        catch
        {
            ExecuteNonQuery("ROLLBACK");
            throw;
        }
    }

    /// <summary>
    /// Claims up to take candidates in one immediate transaction. Selecting and updating under the
    /// same write lock stops another connection from claiming the same rows in between. Every item
    /// claimed in one call shares the same lease expiry and updated_at.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public IReadOnlyList<WorkflowItem> ClaimNext(WorkflowItemQuery query, WorkflowClaimOptions options)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(options);

        var leaseOwner = Require(options.LeaseOwner, nameof(options.LeaseOwner));
        if (options.LeaseDuration <= TimeSpan.Zero)
        {
            throw new ArgumentException("Lease duration must be positive.", nameof(options));
        }

        var now = (options.NowUtc ?? DateTime.UtcNow).ToUniversalTime();
        var leaseExpiresAt = now.Add(options.LeaseDuration);
        var take = ClampTake(options.Take);

        var claimed = new List<WorkflowItem>();

        ExecuteNonQuery("BEGIN IMMEDIATE");
        try
        {
            // With no candidates, the transaction commits nothing and an empty list is returned.
            var candidates = SelectClaimCandidates(query, now, take);
            foreach (var item in candidates)
            {
                // A transition rejected for any single candidate throws, and the rollback then
                // undoes every claim made earlier in the batch.
                ValidateTransition(item, item.Stage, "running", "claim");

                using var cmd = _db.CreateCommand(@"
                    UPDATE workflow_items
                    SET state = 'running',
                        lease_owner = @leaseOwner,
                        lease_expires_at = @leaseExpiresAt,
                        attempt_count = attempt_count + 1,
                        updated_at = @updatedAt
                    WHERE id = @id");
                cmd.Parameters.AddWithValue("@id", item.Id);
                cmd.Parameters.AddWithValue("@leaseOwner", leaseOwner);
                cmd.Parameters.AddWithValue("@leaseExpiresAt", ToIso(leaseExpiresAt));
                cmd.Parameters.AddWithValue("@updatedAt", ToIso(now));
                cmd.ExecuteNonQuery();

                var claimedItem = GetItemById(item.Id)!;
                InsertEvent(claimedItem.Id, claimedItem.RunId, "claimed", claimedItem.Stage, claimedItem.State,
                    null, null, null, null);
                claimed.Add(claimedItem);
            }

            ExecuteNonQuery("COMMIT");
        }
        catch
        {
            ExecuteNonQuery("ROLLBACK");
            throw;
        }

        // Notifications go out after COMMIT, one per claimed item, in the order the candidates
        // were returned.
        foreach (var item in claimed)
        {
            PublishItemChanged(item);
        }

        return claimed;
    }
}
