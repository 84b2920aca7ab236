/*
 * Sets up the SQLite workflow ledger schema and handles database ownership and disposal. It
 * appends and reads per-item events and artifacts, picks and runs bulk mutations, and builds a
 * stage/state transition graph from stored items and events. Both constructors store their
 * dependencies and then call Initialize, so every table and index exists before any other method
 * runs a query. Methods marked Synchronized lock on the repository instance, and the private
 * helpers they call run under that same lock. For bulk work, ResolveBulkTargets collects the items
 * and not-found errors first, and ExecuteBulkMutation then applies the mutation to each item and
 * merges per-item failures into the same error list.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Talletix.Services;

namespace Talletix.Data;

public partial class WorkflowLedgerRepository : IWorkflowLedgerRepository, IDisposable
{
    /// <summary>
    /// Picks the items for a bulk mutation, either from an explicit id list or from a query, never
    /// both, and caps the result at the clamped MaxItems.
    /// </summary>
    private WorkflowBulkTargets ResolveBulkTargets(WorkflowBulkMutationRequest request)
    {
        // Ids are passed through TrimToNull. Entries that come back null are dropped, and
        // duplicates are removed by exact ordinal comparison, so "a" and "A" stay separate.
        var ids = request.ItemIds?
            .Select(TrimToNull)
            .Where(id => id != null)
            .Select(id => id!)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // A list that is empty after filtering counts as no ids, so a list of only blank ids with
        // a null query is rejected below.
        var hasIds = ids != null && ids.Count > 0;
        var hasQuery = request.Query != null;
        // Supplying both ids and a query throws, and so does supplying neither.
        if (hasIds == hasQuery)
        {
            throw new ArgumentException("Specify either itemIds or query, but not both.", nameof(request));
        }

        // MaxItems goes through ClampTake, and any result of zero or less is rejected instead of
        // giving an empty batch.
        var maxItems = ClampTake(request.MaxItems);
        if (maxItems <= 0)
        {
            throw new ArgumentException("MaxItems must be positive.", nameof(request));
        }

        var items = new List<WorkflowItem>();
        var errors = new List<WorkflowBulkMutationError>();
        var requested = 0;

        if (hasIds)
        {
            // In id mode, Requested counts every distinct id, even those past the cap. With 5 ids
            // and MaxItems 3, Requested is 5, at most 3 ids are looked up, and the last 2 appear
            // in neither Items nor Errors.
            requested = ids!.Count;
            foreach (var id in ids.Take(maxItems))
            {
                // Each id is looked up on its own. A missing item becomes an error entry with no
                // key or workflow name, because there is no row to take them from.
                var item = GetItemById(id);
                if (item == null)
                {
                    errors.Add(new WorkflowBulkMutationError(id, null, null, $"Workflow item '{id}' was not found."));
                    continue;
                }

                items.Add(item);
            }

            return new WorkflowBulkTargets(requested, items, errors);
        }

        var query = request.Query!;
        // The query's own Take can narrow the batch but never widen it past MaxItems. Take 50 with
        // MaxItems 20 gives 20, and Take 0 or less falls back to 20.
        var queryTake = query.Take > 0
            ? Math.Min(ClampTake(query.Take), maxItems)
            : maxItems;
        var queried = QueryItems(query with
        {
            Take = queryTake,
        });
        // In query mode, Requested is the number of rows the capped query returned, and no errors
        // are ever produced here.
        requested = queried.Count;
        items.AddRange(queried);
        return new WorkflowBulkTargets(requested, items, errors);
    }

    /// <summary>
    /// Runs the mutation on each target item in order and returns counts plus the updated items and
    /// all errors.
    /// </summary>
    private static WorkflowBulkMutationResult ExecuteBulkMutation(
        WorkflowBulkTargets targets,
        Func<WorkflowItem, WorkflowItem> mutate)
    {
        var updated = new List<WorkflowItem>();
        // The not-found errors from target resolution are copied first, so they come before any
        // mutation failures in the result.
        var errors = targets.Errors.ToList();
        foreach (var item in targets.Items)
        {
            // Only ArgumentException, KeyNotFoundException and InvalidOperationException become
            // per-item errors carrying the item's id, key and workflow name. Any other exception
            // leaves the loop, and no result is returned.
            try
            {
                updated.Add(mutate(item));
            }
            catch (Exception ex) when (
                ex is ArgumentException or KeyNotFoundException or InvalidOperationException)
            {
                errors.Add(new WorkflowBulkMutationError(item.Id, item.ItemKey, item.WorkflowName, ex.Message));
            }
        }

        // Requested, targeted, updated and error counts can all differ. For example, 5 ids with 1
        // missing and 1 mutation failure give 5, 4, 3 and 2.
        return new WorkflowBulkMutationResult(
            targets.Requested,
            targets.Items.Count,
            updated.Count,
            errors.Count,
            updated,
            errors);
    }

    /// <summary>
    /// Uses a database supplied by the caller and does not set _ownsDatabase, so Dispose leaves
    /// this database open. Initialize runs against it at once.
    /// </summary>
    public WorkflowLedgerRepository(
        SqliteDatabase db,
        IWorkflowLedgerTransitionValidator? transitionValidator = null,
        IOperationalEventBus? operationalEvents = null)
    {
        _db = db;
        _transitionValidator = transitionValidator;
        _operationalEvents = operationalEvents;
        Initialize();
    }

    public WorkflowLedgerRepository(
        string dbPath,
        IWorkflowLedgerTransitionValidator? transitionValidator = null,
        IOperationalEventBus? operationalEvents = null)
        : this(new SqliteDatabase(dbPath), transitionValidator, operationalEvents)
    {
        // The chained constructor has already run Initialize on the new database. Marking
        // ownership here makes Dispose close the database this constructor created.
        _ownsDatabase = true;
    }

    /// <summary>
    /// Creates the schema idempotently with IF NOT EXISTS, so it can run on every startup against
    /// an existing file.
    /// </summary>
    private void Initialize()
    {
        using (var pragma = _db.CreateCommand("PRAGMA foreign_keys = ON"))
        {
            pragma.ExecuteNonQuery();
        }

        using (var create = _db.CreateCommand(@"
            CREATE TABLE IF NOT EXISTS workflow_ledger_schema (
                version INTEGER NOT NULL
            )"))
        {
            create.ExecuteNonQuery();
        }

        // Inserts version 1 only when the table is empty, so repeated startups leave a single
        // version row.
        using (var ensureVersion = _db.CreateCommand("INSERT INTO workflow_ledger_schema (version) SELECT 1 WHERE NOT EXISTS (SELECT 1 FROM workflow_ledger_schema)"))
        {
            ensureVersion.ExecuteNonQuery();
        }

        // The tables are created runs, items, events, artifacts, so each comes after the tables
        // its foreign keys point to.
        using var runsCreate = _db.CreateCommand(@"
            CREATE TABLE IF NOT EXISTS workflow_runs (
                id TEXT PRIMARY KEY,
                workflow_name TEXT NOT NULL,
                status TEXT NOT NULL,
                source TEXT,
                started_at TEXT NOT NULL,
                finished_at TEXT,
                last_error TEXT,
                metadata_json TEXT
            )");
        runsCreate.ExecuteNonQuery();

        // UNIQUE(workflow_name, item_key) allows one item per key within a workflow. Deleting a
        // run clears run_id on its items instead of deleting them.
        using var itemsCreate = _db.CreateCommand(@"
            CREATE TABLE IF NOT EXISTS workflow_items (
                id TEXT PRIMARY KEY,
                workflow_name TEXT NOT NULL,
                item_key TEXT NOT NULL,
                item_type TEXT,
                run_id TEXT,
                stage TEXT NOT NULL,
                state TEXT NOT NULL,
                priority INTEGER NOT NULL DEFAULT 0,
                attempt_count INTEGER NOT NULL DEFAULT 0,
                max_attempts INTEGER,
                next_retry_at TEXT,
                lease_owner TEXT,
                lease_expires_at TEXT,
                last_error TEXT,
                last_error_type TEXT,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                metadata_json TEXT,
                UNIQUE(workflow_name, item_key),
                FOREIGN KEY(run_id) REFERENCES workflow_runs(id) ON DELETE SET NULL
            )");
        itemsCreate.ExecuteNonQuery();

        // Events are deleted with their item. SQLite treats NULLs as distinct in UNIQUE
        // constraints, so events without an idempotency key never conflict with each other.
        using var eventsCreate = _db.CreateCommand(@"
            CREATE TABLE IF NOT EXISTS workflow_events (
                id TEXT PRIMARY KEY,
                run_id TEXT,
                item_id TEXT,
                event_type TEXT NOT NULL,
                stage TEXT,
                state TEXT,
                message TEXT,
                error TEXT,
                idempotency_key TEXT,
                created_at TEXT NOT NULL,
                metadata_json TEXT,
                FOREIGN KEY(run_id) REFERENCES workflow_runs(id) ON DELETE SET NULL,
                FOREIGN KEY(item_id) REFERENCES workflow_items(id) ON DELETE CASCADE,
                UNIQUE(item_id, idempotency_key)
            )");
        eventsCreate.ExecuteNonQuery();

        // The UNIQUE triple matches the lookup in GetArtifactByIdentity, so the table and
        // AttachArtifact deduplicate on the same identity.
        using var artifactsCreate = _db.CreateCommand(@"
            CREATE TABLE IF NOT EXISTS workflow_artifacts (
                id TEXT PRIMARY KEY,
                item_id TEXT NOT NULL,
                event_id TEXT,
                artifact_kind TEXT NOT NULL,
                artifact_ref TEXT NOT NULL,
                role TEXT,
                created_at TEXT NOT NULL,
                metadata_json TEXT,
                FOREIGN KEY(item_id) REFERENCES workflow_items(id) ON DELETE CASCADE,
                FOREIGN KEY(event_id) REFERENCES workflow_events(id) ON DELETE SET NULL,
                UNIQUE(item_id, artifact_kind, artifact_ref)
            )");
        artifactsCreate.ExecuteNonQuery();

        // The indexes cover run listing by name and status, item filtering by stage, state and
        // retry time, lease lookups, and time-ordered event and artifact reads per item or run.
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_workflow_runs_name_status_started ON workflow_runs(workflow_name, status, started_at)");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_workflow_items_workflow_stage_state_retry ON workflow_items(workflow_name, stage, state, next_retry_at)");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_workflow_items_run ON workflow_items(run_id)");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_workflow_items_lease ON workflow_items(lease_owner, lease_expires_at)");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_workflow_events_item_created ON workflow_events(item_id, created_at)");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_workflow_events_run_created ON workflow_events(run_id, created_at)");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_workflow_artifacts_item ON workflow_artifacts(item_id)");
    }

    /// <summary>
    /// Returns a policy only when the current validator also implements
    /// IWorkflowLedgerSchemaProvider and has a schema for this name. Otherwise it returns null,
    /// including when no validator is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowRunCompletionPolicy? GetRunCompletionPolicy(string? workflowName)
    {
        if (_transitionValidator is not IWorkflowLedgerSchemaProvider schemaProvider
            || !schemaProvider.TryGetSchema(workflowName, out var schema))
        {
            return null;
        }

        return schema.GetRunCompletionPolicy();
    }

    /// <summary>
    /// Swaps the validator under the instance lock, so synchronized methods see either the old or
    /// the new one, never a half-set state. Passing null removes it, and calling after Dispose
    /// throws.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void ReloadTransitionValidator(IWorkflowLedgerTransitionValidator? transitionValidator)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _transitionValidator = transitionValidator;
    }

    /// <summary>
    /// Safe to call more than once; later calls return at once. This method is not synchronized,
    /// and it disposes the database only when this instance created it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        if (_ownsDatabase)
        {
            _db.Dispose();
        }

        _disposed = true;
    }

    /// <summary>
    /// Adds an event to an existing item. A trimmed, non-empty idempotency key makes retries return
    /// the stored event instead of adding a duplicate.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowEvent AppendEvent(string itemId, WorkflowEventAppend input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var item = GetRequiredItem(itemId);
        var eventType = Require(input.EventType, nameof(input.EventType));
        var idempotencyKey = TrimToNull(input.IdempotencyKey);
        // On a replay the existing event is published again before it is returned, so subscribers
        // can see the same event more than once.
        if (idempotencyKey != null)
        {
            var existing = GetEventByIdempotencyKey(item.Id, idempotencyKey);
            if (existing != null)
            {
                PublishEventAdded(item, existing);
                return existing;
            }
        }

        // An explicit run id wins, and a blank one falls back to the item's current run, which may
        // itself be null.
        var createdEvent = InsertEvent(
            item.Id,
            TrimToNull(input.RunId) ?? item.RunId,
            eventType,
            TrimToNull(input.Stage),
            TrimToNull(input.State),
            input.Message,
            input.Error,
            idempotencyKey,
            input.MetadataJson);

        PublishEventAdded(item, createdEvent);

        return createdEvent;
    }

    /// <summary>
    /// Pages through an item's events oldest first. The rowid tiebreak keeps events with identical
    /// timestamps in insertion order across pages, and a negative skip is treated as 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public IReadOnlyList<WorkflowEvent> GetEventsForItem(string itemId, int skip = 0, int take = 200)
    {
        using var cmd = _db.CreateCommand(@"
            SELECT * FROM workflow_events
            WHERE item_id = @itemId
            ORDER BY created_at ASC, rowid ASC
            LIMIT @take OFFSET @skip");
        cmd.Parameters.AddWithValue("@itemId", Require(itemId, nameof(itemId)));
        cmd.Parameters.AddWithValue("@take", ClampTake(take));
        cmd.Parameters.AddWithValue("@skip", Math.Max(0, skip));
        return ReadEvents(cmd);
    }

    /// <summary>
    /// Attaching the same kind and ref twice returns the first artifact. Unlike AppendEvent, that
    /// path publishes nothing, and only a new insert raises the added notification.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowArtifact AttachArtifact(string itemId, WorkflowArtifactAttach input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var item = GetRequiredItem(itemId);
        var artifactKind = Require(input.ArtifactKind, nameof(input.ArtifactKind));
        var artifactRef = Require(input.ArtifactRef, nameof(input.ArtifactRef));
        var existing = GetArtifactByIdentity(item.Id, artifactKind, artifactRef);
        if (existing != null)
        {
            return existing;
        }

        var id = NewId();
        using var cmd = _db.CreateCommand(@"
            INSERT INTO workflow_artifacts (
                id, item_id, event_id, artifact_kind, artifact_ref, role, created_at, metadata_json
            )
            VALUES (
                @id, @itemId, @eventId, @artifactKind, @artifactRef, @role, @createdAt, @metadataJson
            )");
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@itemId", item.Id);
        // With foreign keys on, a non-null event id must name an existing event or the insert
        // fails.
        cmd.Parameters.AddWithValue("@eventId", DbValue(TrimToNull(input.EventId)));
        cmd.Parameters.AddWithValue("@artifactKind", artifactKind);
        cmd.Parameters.AddWithValue("@artifactRef", artifactRef);
        cmd.Parameters.AddWithValue("@role", DbValue(TrimToNull(input.Role)));
        cmd.Parameters.AddWithValue("@createdAt", NowIso());
        cmd.Parameters.AddWithValue("@metadataJson", DbValue(input.MetadataJson));
        cmd.ExecuteNonQuery();
        // The row is read back so the returned artifact shows the stored id and timestamp.
        var artifact = GetArtifactById(id);
        PublishArtifactAdded(item, artifact);
        return artifact;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public IReadOnlyList<WorkflowArtifact> GetArtifactsForItem(string itemId)
    {
        using var cmd = _db.CreateCommand(@"
            SELECT * FROM workflow_artifacts
            WHERE item_id = @itemId
            ORDER BY created_at ASC, rowid ASC");
        cmd.Parameters.AddWithValue("@itemId", Require(itemId, nameof(itemId)));
        return ReadArtifacts(cmd);
    }

    /// <summary>
    /// Inserts one event row with a fresh id and timestamp and reads it back. Run, stage and state
    /// are trimmed to null, while message, error and metadata are stored exactly as given.
    /// </summary>
    private WorkflowEvent InsertEvent(
        string itemId,
        string? runId,
        string eventType,
        string? stage,
        string? state,
        string? message = null,
        string? error = null,
        string? idempotencyKey = null,
        string? metadataJson = null)
    {
        var id = NewId();
        using var cmd = _db.CreateCommand(@"
            INSERT INTO workflow_events (
                id, run_id, item_id, event_type, stage, state, message, error, idempotency_key, created_at, metadata_json
            )
            VALUES (
                @id, @runId, @itemId, @eventType, @stage, @state, @message, @error, @idempotencyKey, @createdAt, @metadataJson
            )");
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@runId", DbValue(TrimToNull(runId)));
        cmd.Parameters.AddWithValue("@itemId", itemId);
        cmd.Parameters.AddWithValue("@eventType", eventType);
        cmd.Parameters.AddWithValue("@stage", DbValue(TrimToNull(stage)));
        cmd.Parameters.AddWithValue("@state", DbValue(TrimToNull(state)));
        cmd.Parameters.AddWithValue("@message", DbValue(message));
        cmd.Parameters.AddWithValue("@error", DbValue(error));
        cmd.Parameters.AddWithValue("@idempotencyKey", DbValue(idempotencyKey));
        cmd.Parameters.AddWithValue("@createdAt", NowIso());
        cmd.Parameters.AddWithValue("@metadataJson", DbValue(metadataJson));
        cmd.ExecuteNonQuery();
        // The non-null assertion relies on the row inserted just above being readable by id on the
        // same database.
        return GetEventById(id)!;
    }

    private WorkflowEvent? GetEventById(string id)
    {
        using var cmd = _db.CreateCommand("SELECT * FROM workflow_events WHERE id = @id");
        cmd.Parameters.AddWithValue("@id", id);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadEvent(reader) : null;
    }

    /// <summary>
    /// Both arguments go through Require before the lookup. The UNIQUE(item_id, idempotency_key)
    /// constraint allows at most one matching row.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowEvent? GetEventByIdempotencyKey(string itemId, string idempotencyKey)
    {
        using var cmd = _db.CreateCommand("SELECT * FROM workflow_events WHERE item_id = @itemId AND idempotency_key = @idempotencyKey");
        cmd.Parameters.AddWithValue("@itemId", Require(itemId, nameof(itemId)));
        cmd.Parameters.AddWithValue("@idempotencyKey", Require(idempotencyKey, nameof(idempotencyKey)));
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadEvent(reader) : null;
    }

    private WorkflowArtifact? GetArtifactByIdentity(string itemId, string artifactKind, string artifactRef)
    {
        using var cmd = _db.CreateCommand(@"
            SELECT * FROM workflow_artifacts
            WHERE item_id = @itemId AND artifact_kind = @artifactKind AND artifact_ref = @artifactRef");
        cmd.Parameters.AddWithValue("@itemId", itemId);
        cmd.Parameters.AddWithValue("@artifactKind", artifactKind);
        cmd.Parameters.AddWithValue("@artifactRef", artifactRef);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadArtifact(reader) : null;
    }

    private WorkflowArtifact? GetArtifactById(string id)
    {
        using var cmd = _db.CreateCommand("SELECT * FROM workflow_artifacts WHERE id = @id");
        cmd.Parameters.AddWithValue("@id", id);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadArtifact(reader) : null;
    }

    /// <summary>
    /// Builds a graph whose nodes are stage/state pairs and whose edges are observed changes
    /// between consecutive events of the same item, then overlays the workflow schema.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowTransitionGraph GetTransitionGraph(WorkflowTransitionGraphQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        var workflowName = TrimToNull(query.WorkflowName);
        var runId = TrimToNull(query.RunId);
        var take = ClampTake(query.Take);
        // A take that clamps to zero or less returns an empty graph with status "unknown" and no
        // schema lookup.
        if (take <= 0)
        {
            return new WorkflowTransitionGraph(
                0,
                0,
                Array.Empty<WorkflowTransitionNode>(),
                Array.Empty<WorkflowTransitionEdge>(),
                "unknown",
                null,
                0,
                0,
                0);
        }

        var nodes = new Dictionary<string, WorkflowTransitionNodeBuilder>(StringComparer.Ordinal);
        var edges = new Dictionary<string, WorkflowTransitionEdgeBuilder>(StringComparer.Ordinal);
        var itemsScanned = 0;

        // First pass: each item adds one to the current-item count of the node for its present
        // stage and state.
        foreach (var item in ReadTransitionGraphItems(workflowName, runId, take))
        {
            itemsScanned++;
            var currentNode = GetOrAddTransitionNode(nodes, item.Stage, item.State);
            currentNode.CurrentItemCount++;
            currentNode.MarkSchemaStatus("observed");
        }

        // Second pass: events are grouped per item, and within a group consecutive events in
        // returned order form edges. Events of different items never link.
        foreach (var group in ReadTransitionGraphEvents(workflowName, runId, take).GroupBy(evt => evt.ItemId, StringComparer.Ordinal))
        {
            WorkflowTransitionGraphEvent? previous = null;
            foreach (var evt in group)
            {
                var node = GetOrAddTransitionNode(nodes, evt.Stage, evt.State);
                node.EventCount++;
                node.MarkSchemaStatus("observed");
                if (IsProblemTransitionEvent(evt.EventType, evt.Error))
                {
                    node.ErrorCount++;
                }

                // An edge is recorded only when stage or state changes. Events A/queued, A/queued,
                // B/running count three events on their nodes but make one A/queued to B/running
                // edge.
                if (previous != null
                    && (!string.Equals(previous.Stage, evt.Stage, StringComparison.Ordinal)
                        || !string.Equals(previous.State, evt.State, StringComparison.Ordinal)))
                {
                    // The unit separator character joins the two node ids, so the edge key cannot
                    // be confused with either id alone.
                    var edgeKey = NodeId(previous.Stage, previous.State) + "\u001F" + NodeId(evt.Stage, evt.State);
                    if (!edges.TryGetValue(edgeKey, out var edge))
                    {
                        edge = new WorkflowTransitionEdgeBuilder(
                            previous.Stage,
                            previous.State,
                            evt.Stage,
                            evt.State);
                        edges[edgeKey] = edge;
                    }

                    edge.Count++;
                    // The sample item is the first one seen on this edge, and LastSeenAt keeps the
                    // latest event time.
                    edge.SampleItemId ??= evt.ItemId;
                    if (!edge.LastSeenAt.HasValue || evt.CreatedAt > edge.LastSeenAt.Value)
                    {
                        edge.LastSeenAt = evt.CreatedAt;
                    }

                    // Error, retry and dead-letter counts on an edge come from the event that
                    // arrives at the new node, not from the one it leaves.
                    if (IsProblemTransitionEvent(evt.EventType, evt.Error))
                    {
                        edge.ErrorCount++;
                    }

                    if (IsRetryTransitionEvent(evt.EventType))
                    {
                        edge.RetryCount++;
                    }

                    if (IsDeadLetterTransitionEvent(evt.EventType))
                    {
                        edge.DeadLetterCount++;
                    }
                }

                previous = evt;
            }
        }

        // The overlay resolves the workflow name from the filter or the run, compares observed
        // nodes and edges with the schema, and may mark or add entries. Its status and counts are
        // copied into the result.
        var schemaOverlay = ApplyTransitionGraphSchemaOverlay(
            ResolveTransitionGraphWorkflowName(workflowName, runId),
            nodes,
            edges);

        // Nodes are sorted by stage, then state, using ordinal order, so output is stable across
        // calls.
        var resultNodes = nodes.Values
            .OrderBy(node => node.Stage, StringComparer.Ordinal)
            .ThenBy(node => node.State, StringComparer.Ordinal)
            .Select(node => new WorkflowTransitionNode(
                NodeId(node.Stage, node.State),
                node.Stage,
                node.State,
                node.CurrentItemCount,
                node.EventCount,
                node.ErrorCount,
                node.SchemaStatus))
            .ToList();
        // Edges are sorted busiest first. At equal counts, observed edges come before schema-only
        // ones, then by from-stage and to-stage.
        var resultEdges = edges.Values
            .OrderByDescending(edge => edge.Count)
            .ThenBy(edge => edge.SchemaStatus == "schema_only" ? 1 : 0)
            .ThenBy(edge => edge.FromStage, StringComparer.Ordinal)
            .ThenBy(edge => edge.ToStage, StringComparer.Ordinal)
            .Select(edge => new WorkflowTransitionEdge(
                NodeId(edge.FromStage, edge.FromState),
                NodeId(edge.ToStage, edge.ToState),
                edge.FromStage,
                edge.FromState,
                edge.ToStage,
                edge.ToState,
                edge.Count,
                edge.ErrorCount,
                edge.RetryCount,
                edge.DeadLetterCount,
                edge.LastSeenAt,
                edge.SampleItemId,
                edge.SchemaStatus))
            .ToList();

        // The total transition count is the sum of edge counts after the overlay, not the number
        // of events scanned.
        return new WorkflowTransitionGraph(
            itemsScanned,
            resultEdges.Sum(edge => edge.Count),
            resultNodes,
            resultEdges,
            schemaOverlay.Status,
            schemaOverlay.Message,
            schemaOverlay.AllowedTransitionCount,
            schemaOverlay.UnexpectedTransitionCount,
            schemaOverlay.SchemaOnlyTransitionCount);
    }
}
